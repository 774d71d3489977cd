/*
 * A WinForms dialog over Properties.Settings.Default: Settings_VisibleChanged copies the settings
 * into the controls each time the dialog becomes visible, and btnSave_Click copies them back and
 * saves. The public methods let the owning code refresh the firmware and offline configuration
 * labels and switch the central option on or off. These methods read the settings when they are
 * called, so they must be called after the settings they show have changed. The Upgrade button
 * writes a setting without calling Save.
 */
using System;
using System.Windows.Forms;

namespace DesktopReader
{
    /// <summary>
    /// The settings dialog. It shows the saved user settings each time it is shown, so an edit
    /// that is not saved is dropped; Save writes them into Properties.Settings.Default and saves
    /// them. Cancel and the close button only hide the dialog, so it can be shown again.
    /// </summary>
    public class Settings : Form
    {
        public Settings()
        {
            InitializeComponent();
        }

        public void Center()
        {
            // StartPosition is Manual, so this position is the one used. Integer division centres
            // it on the primary screen's working area: a 1920-wide area and a 368-wide form give
            // Left = (1920 - 368) / 2 = 776.
            this.Left = (Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2;
            this.Top = (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2;
        }

        /// <summary>
        /// A prox reader only sends the card number to the active window.
        /// </summary>
        public void DisableConnectToCentralOption(bool disable)
        {
            // Only Enabled changes: if the loaded settings checked this radio button, it stays
            // checked while disabled.
            rbConnectToCentral.Enabled = !disable;
        }

        public void LabelReaderVersion_update()
        {
            // ReaderFirmware defaults to "-1", so before any value is stored the label reads
            // "Reader firmware: -1".
            lblReaderVersion.Text = "Reader firmware: " + Properties.Settings.Default.ReaderFirmware;
        }

        public void lblOfflineConfigStatus_Update(string source)
        {
            System.Diagnostics.Debug.WriteLine("[settings] Offline configuration status update " + source);
            // Empty settings show as blanks: a name "A" with no date or status gives "Project: A
            // Date:   Status: ".
            lblOfflineConfigStatus.Text = string.Format("Project: {0}  Date: {1}  Status: {2}",
                Properties.Settings.Default.CodeSegmentName,
                Properties.Settings.Default.CodeSegmentDate,
                Properties.Settings.Default.CodeSegmentStatus);
        }

        private void Settings_VisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged also fires when the dialog is hidden. Returning here keeps a hide
            // from reloading the controls.
            if (!this.Visible)
            {
                return;
            }
            Properties.Settings settings = Properties.Settings.Default;
            txtServerAddress.Text = settings.setServerAddress;
            txtUsername.Text = settings.setUsername;
            txtPassword.Text = settings.setPassword;
            rbSendCardToApp.Checked = settings.setSendCardToApp;
            // Both radio buttons are set from one bool, so exactly one of them is checked after a
            // reload.
            rbConnectToCentral.Checked = !settings.setSendCardToApp;
            chkSendEnter.Checked = settings.setSendEnter;
            chkSendTab.Checked = settings.setSendTab;
            chkShowNotification.Checked = settings.setShowNotification;
            chkLockerLock.Checked = settings.setLockerLock;
            chkCodeSegmentEnabled.Checked = settings.CodeSegmentEnabled;
            lblOfflineConfigStatus_Update("settings shown");
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Properties.Settings settings = Properties.Settings.Default;
            // Only rbSendCardToApp is stored; "connect to central" is saved as this value being
            // false.
            settings.setSendCardToApp = rbSendCardToApp.Checked;
            settings.setSendEnter = chkSendEnter.Checked;
            settings.setSendTab = chkSendTab.Checked;
            settings.setShowNotification = chkShowNotification.Checked;
            settings.setLockerLock = chkLockerLock.Checked;
            settings.CodeSegmentEnabled = chkCodeSegmentEnabled.Checked;
            // The address and user name are trimmed, but the password is stored exactly as typed.
            settings.setServerAddress = txtServerAddress.Text.Trim();
            settings.setUsername = txtUsername.Text.Trim();
            settings.setPassword = txtPassword.Text;
            // Save makes the values persist per user. The next time the dialog is shown, it
            // reloads these saved values.
            settings.Save();
            this.Hide();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void Settings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user becomes a hide. Other reasons, such as the application
            // exiting, still close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// The chosen firmware file goes into setting UpgradeBin, where the reader thread takes it.
        /// </summary>
        private void btnUpgrade_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Reader firmware (*.bin)|*.bin";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // If the dialog is cancelled, UpgradeBin keeps its previous value.
                    Properties.Settings.Default.UpgradeBin = dialog.FileName;
                }
            }
        }

        #region Windows Form Designer generated code

        private System.Windows.Forms.Label lblServerAddress;
        private System.Windows.Forms.TextBox txtServerAddress;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.RadioButton rbSendCardToApp;
        private System.Windows.Forms.RadioButton rbConnectToCentral;
        private System.Windows.Forms.CheckBox chkSendEnter;
        private System.Windows.Forms.CheckBox chkSendTab;
        private System.Windows.Forms.CheckBox chkShowNotification;
        private System.Windows.Forms.CheckBox chkLockerLock;
        private System.Windows.Forms.CheckBox chkCodeSegmentEnabled;
        private System.Windows.Forms.Label lblOfflineConfigStatus;
        private System.Windows.Forms.Label lblReaderVersion;
        private System.Windows.Forms.Button btnUpgrade;
        private System.Windows.Forms.Button btnSave;
        public System.Windows.Forms.Button btnCancel;

        private void InitializeComponent()
        {
            this.lblServerAddress = new System.Windows.Forms.Label();
            this.txtServerAddress = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.rbSendCardToApp = new System.Windows.Forms.RadioButton();
            this.rbConnectToCentral = new System.Windows.Forms.RadioButton();
            this.chkSendEnter = new System.Windows.Forms.CheckBox();
            this.chkSendTab = new System.Windows.Forms.CheckBox();
            this.chkShowNotification = new System.Windows.Forms.CheckBox();
            this.chkLockerLock = new System.Windows.Forms.CheckBox();
            this.chkCodeSegmentEnabled = new System.Windows.Forms.CheckBox();
            this.lblOfflineConfigStatus = new System.Windows.Forms.Label();
            this.lblReaderVersion = new System.Windows.Forms.Label();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblServerAddress
            // 
            this.lblServerAddress.AutoSize = true;
            this.lblServerAddress.Location = new System.Drawing.Point(12, 15);
            this.lblServerAddress.Name = "lblServerAddress";
            this.lblServerAddress.Text = "Server address";
            // 
            // txtServerAddress
            // 
            this.txtServerAddress.Location = new System.Drawing.Point(120, 12);
            this.txtServerAddress.Name = "txtServerAddress";
            this.txtServerAddress.Size = new System.Drawing.Size(220, 20);
            this.txtServerAddress.TabIndex = 0;
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(12, 41);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Text = "User name";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(120, 38);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(220, 20);
            this.txtUsername.TabIndex = 1;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 67);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Password";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(120, 64);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(220, 20);
            this.txtPassword.TabIndex = 2;
            // 
            // rbSendCardToApp
            // 
            this.rbSendCardToApp.AutoSize = true;
            this.rbSendCardToApp.Location = new System.Drawing.Point(12, 96);
            this.rbSendCardToApp.Name = "rbSendCardToApp";
            this.rbSendCardToApp.TabIndex = 3;
            this.rbSendCardToApp.Text = "Send the card number to the active window";
            // 
            // rbConnectToCentral
            // 
            this.rbConnectToCentral.AutoSize = true;
            this.rbConnectToCentral.Location = new System.Drawing.Point(12, 119);
            this.rbConnectToCentral.Name = "rbConnectToCentral";
            this.rbConnectToCentral.TabIndex = 4;
            this.rbConnectToCentral.Text = "Connect to the central";
            // 
            // chkSendEnter
            // 
            this.chkSendEnter.AutoSize = true;
            this.chkSendEnter.Location = new System.Drawing.Point(30, 145);
            this.chkSendEnter.Name = "chkSendEnter";
            this.chkSendEnter.TabIndex = 5;
            this.chkSendEnter.Text = "Send Enter";
            // 
            // chkSendTab
            // 
            this.chkSendTab.AutoSize = true;
            this.chkSendTab.Location = new System.Drawing.Point(150, 145);
            this.chkSendTab.Name = "chkSendTab";
            this.chkSendTab.TabIndex = 6;
            this.chkSendTab.Text = "Send Tab";
            // 
            // chkLockerLock
            // 
            this.chkLockerLock.AutoSize = true;
            this.chkLockerLock.Location = new System.Drawing.Point(30, 168);
            this.chkLockerLock.Name = "chkLockerLock";
            this.chkLockerLock.TabIndex = 7;
            this.chkLockerLock.Text = "Locker lock";
            // 
            // chkShowNotification
            // 
            this.chkShowNotification.AutoSize = true;
            this.chkShowNotification.Location = new System.Drawing.Point(12, 196);
            this.chkShowNotification.Name = "chkShowNotification";
            this.chkShowNotification.TabIndex = 8;
            this.chkShowNotification.Text = "Show notifications";
            // 
            // chkCodeSegmentEnabled
            // 
            this.chkCodeSegmentEnabled.AutoSize = true;
            this.chkCodeSegmentEnabled.Location = new System.Drawing.Point(12, 222);
            this.chkCodeSegmentEnabled.Name = "chkCodeSegmentEnabled";
            this.chkCodeSegmentEnabled.TabIndex = 9;
            this.chkCodeSegmentEnabled.Text = "Offline configuration";
            // 
            // lblOfflineConfigStatus
            // 
            this.lblOfflineConfigStatus.Location = new System.Drawing.Point(30, 245);
            this.lblOfflineConfigStatus.Name = "lblOfflineConfigStatus";
            this.lblOfflineConfigStatus.Size = new System.Drawing.Size(310, 30);
            // 
            // lblReaderVersion
            // 
            this.lblReaderVersion.AutoSize = true;
            this.lblReaderVersion.Location = new System.Drawing.Point(12, 287);
            this.lblReaderVersion.Name = "lblReaderVersion";
            this.lblReaderVersion.Text = "Reader firmware:";
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.Location = new System.Drawing.Point(220, 282);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(120, 23);
            this.btnUpgrade.TabIndex = 10;
            this.btnUpgrade.Text = "Upgrade firmware...";
            this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(184, 320);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 11;
            this.btnSave.Text = "Save";
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(265, 320);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // Settings
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(352, 355);
            this.Controls.Add(this.lblServerAddress);
            this.Controls.Add(this.txtServerAddress);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.rbSendCardToApp);
            this.Controls.Add(this.rbConnectToCentral);
            this.Controls.Add(this.chkSendEnter);
            this.Controls.Add(this.chkSendTab);
            this.Controls.Add(this.chkLockerLock);
            this.Controls.Add(this.chkShowNotification);
            this.Controls.Add(this.chkCodeSegmentEnabled);
            this.Controls.Add(this.lblOfflineConfigStatus);
            this.Controls.Add(this.lblReaderVersion);
            this.Controls.Add(this.btnUpgrade);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Settings_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.Settings_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
