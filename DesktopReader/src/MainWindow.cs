/*
 * Runs a tray form that connects a desk card reader (reader) and a second receiver (erone), polls
 * each on its own background thread, and either types every read ID into the active window or
 * sends it to a central server through central. MainWindow_Load connects both devices and loads
 * the offline code-segment settings. In send-to-app mode it then starts the polling threads at
 * once. Otherwise m_oWorker first finds the central over http or https, logs in, checks the
 * central version and fetches keys, and worker_RunWorkerCompleted starts the threads. The threads
 * pass results to the UI thread through Invoke into ReaderMsg or EroneMsg; in central mode these
 * start m_centralWorker, which runs one card through central and reader. The threads, workers,
 * WndProc and the power handler share the static flags and the readerStatus and eroneStatus codes;
 * the DEBUG define keeps this file's Debug.WriteLine calls compiled.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

using DesktopReaderLibrary;

using NLog;
using NLog.Targets;
using NLog.Config;

using DesktopReader.Properties;

namespace DesktopReader
{
    /// <summary>
    /// The form is built minimized and hidden from the taskbar, so it appears only through the tray
    /// icon, the balloon or the tray menu. It moves itself to the bottom-right corner of the
    /// primary screen's working area whenever it is shown.
    /// </summary>
    public class MainWindow : Form
    {
        public static bool FORCE_DEBUG_LOG = true;
        /// <summary>
        /// Becomes true when central answers Init over either protocol or a session check succeeds.
        /// worker_DoWork, ReaderThread and m_centralWorker_DoWork all read and write it without a
        /// lock. ReaderThread sends its periodic session ping only while it is true, so clearing it
        /// also stops the pings.
        /// </summary>
        private static bool CheckSessionValid = false;
        /// <summary>
        /// Time of the last session ping in ReaderThread. A new ping goes out on the first loop
        /// pass after more than 20 seconds have passed; for example, a ping at t=0 s lets the next
        /// one run on the pass after t=20 s.
        /// </summary>
        private static DateTime LastPing = DateTime.UtcNow;

        /// <summary>
        /// Shared NLog logger. The four helpers below check the level before they format and write,
        /// and they always write to the debug output as well.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private ContextMenu contextMenu1;
        private MenuItem menuItem1;
        private MenuItem menuItemSettings;

        private MenuItem menuItemShowApp;

        /// <summary>
        /// Created in MainWindow_Load. The resume path of OnPowerChange tests it for null because
        /// the power event is subscribed in the constructor, before Load has run.
        /// </summary>
        private Reader reader = null;
        private EroneReceiver erone = null;

        /// <summary>
        /// Set only by the resume path of OnPowerChange. Startup and the polling thread track the
        /// receiver through eroneStatus instead.
        /// </summary>
        private bool eroneConnected = false;

        /// <summary>
        /// Gate for ReaderThread: while it is false, the thread skips device-state checks and card
        /// polling. ReaderMsg and EroneMsg clear it before a card goes to central.
        /// ExitCardOperationWithError, the success paths of m_centralWorker_DoWork and
        /// m_centralWorker_RunWorkerCompleted set it again. ReaderThread and the worker access it
        /// under token.
        /// </summary>
        private static bool mCheckForCard = true;

        /// <summary>
        /// True only after worker_DoWork has passed login and the version check. In central mode,
        /// ReaderMsg and EroneMsg drop cards while it is false, and the personalization path of
        /// ReaderThread requires it.
        /// </summary>
        private bool centralConnected = false;

        /// <summary>
        /// token guards mCheckForCard. reader_token serializes reader use between ReaderThread,
        /// m_centralWorker_DoWork and m_centralWorker_RunWorkerCompleted. central_token wraps the
        /// whole card sequence in m_centralWorker_DoWork.
        /// </summary>
        private static object token = new object();
        private static object reader_token = new object();
        private static object central_token = new object();

        /// <summary>
        /// Loop condition of ReaderThread. It is cleared on suspend and on exit through llExit, and
        /// set again on resume before the thread is restarted.
        /// </summary>
        private static bool running = true;

        /// <summary>
        /// m_oWorker connects and logs in to central (worker_DoWork). m_centralWorker processes one
        /// card at a time (m_centralWorker_DoWork). Both raise their progress and completion events
        /// on the UI thread that created them.
        /// </summary>
        private BackgroundWorker m_oWorker, m_centralWorker;

        /// <summary>
        /// Created on first use in showSettingsDialog and then reused; it stays null until then, so
        /// every reader of it checks for null first.
        /// </summary>
        private Settings settingsForm = null;

        /// <summary>
        /// Key list that central.GetSystemConfig fills in worker_DoWork and in ReaderThread's
        /// session ping. It is handed to the reader through SetKeyList, SendInitialSettings,
        /// CardOperation and ChangePICC.
        /// </summary>
        private OfflineKeys xKeys = new OfflineKeys();

        /// <summary>
        /// Set by Default_SettingChanging when a setting that affects the central link changes. It
        /// is consumed by Default_PropertyChanged, which starts a new m_oWorker run.
        /// </summary>
        private bool reContact = false;

        /// <summary>
        /// Loaded once from the saved settings in MainWindow_Load. ReaderThread reads the
        /// code-segment settings directly rather than this copy.
        /// </summary>
        private CodeSegment xCodeSegment = new CodeSegment();

        private int DisableClassicCards;
        private int DisablePersonalization;

        /// <summary>
        /// Starts true so that balloons show even while the window is visible. Opening the window
        /// from the tray icon or a balloon clears it; after that, balloons appear only while the
        /// window is hidden.
        /// </summary>
        private bool overrideVisibility = true;
        /// <summary>
        /// Text of the last balloon shown. ShowBalloonAndScreenMsg skips the balloon for an
        /// identical consecutive message, but it still adds that message to the list.
        /// </summary>
        private string lastMsg = "";

        /* WINAPI messages, messages for WndProc */
        private const int WM_NCLBUTTONDBLCLK = 0x00A3; // Double-click on non-client area of the form
        /// <summary>
        /// WndProc returns for this message before base.WndProc, so the form's default non-client
        /// hit testing never runs.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;

        private const int WM_DEVICECHANGE = 0x0219; // WM_DEVICECHANGE message (used for reader connect / disconnect)
        private const int DBT_DEVICEARRIVAL = 0x8000; // added
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // removed

        private const int WM_POWERBROADCAST = 0x0218;    // WM_POWERBROADCAST message (used for suspend / resume)
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;  // power mgm event added
        private const int PBT_APMSUSPEND = 0x04; // power mgm event removed

        private static object erone_token = new object();
        /// <summary>
        /// Loop condition of EroneReceiverThread. Only llExit clears it; suspend stops that thread
        /// by aborting it instead.
        /// </summary>
        private static bool EroneThreadRunning = true;

        /// <summary>
        /// Sets up file logging, both workers, the tray menu, the settings-change hooks and the
        /// power hook. Device connections and the m_oWorker handlers are set up later in
        /// MainWindow_Load.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The log file is deleted at each start and archived in sequence once it grows past
            // 1024000 bytes, keeping at most 7 archives. KeepFileOpen false together with
            // ConcurrentWrites reopens the file for each write.
            FileTarget fileTarget = new FileTarget();
            fileTarget.FileName = "c:\\tmp\\usbdesktopreader.log";
            fileTarget.Name = "f";
            fileTarget.DeleteOldFileOnStartup = true;
            fileTarget.ArchiveFileName = "c:\\tmp\\usb-desktop-reader.{#####}.log";
            fileTarget.ArchiveAboveSize = 1024000;
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Sequence;
            fileTarget.MaxArchiveFiles = 7;
            fileTarget.ConcurrentWrites = true;
            fileTarget.KeepFileOpen = false;
            fileTarget.Layout = "${longdate} ${uppercase:${level}} ${message}";

            // Registers the target under the same name "f" and adds a rule for every logger name;
            // Reload applies the changed configuration.
            LogManager.Configuration.AddTarget("f", fileTarget);
            LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Off, fileTarget));
            LogManager.Configuration.Reload();

            Info("----------------------------");
            Info("Starting USB Desktop Reader.");

            llSettings.Text = Translations.Settings;
            llExit.Text = Translations.Quit;

            // Both workers accept cancellation requests and report progress. The progress text
            // each one reports is shown through ShowBalloonAndScreenMsg.
            m_oWorker = new BackgroundWorker();
            m_oWorker.WorkerSupportsCancellation = true;
            m_oWorker.WorkerReportsProgress = true;

            m_centralWorker = new BackgroundWorker();
            m_centralWorker.WorkerSupportsCancellation = true;
            m_centralWorker.WorkerReportsProgress = true;

            // Tray context menu
            contextMenu1 = new ContextMenu();
            menuItem1 = new MenuItem();
            menuItemSettings = new MenuItem();
            menuItemShowApp = new MenuItem();

            contextMenu1.MenuItems.Add(menuItemShowApp);
            contextMenu1.MenuItems.Add(menuItem1);
            contextMenu1.MenuItems.Add("-");
            contextMenu1.MenuItems.Add(menuItemSettings);

            // Setting Index moves the items. Added order is Open, Quit, separator, Settings; Quit
            // to 2 gives Open, separator, Quit, Settings; Settings to 1 gives Open, Settings,
            // separator, Quit, which is the final order.
            menuItem1.Index = 2;
            menuItem1.Text = Translations.Quit;
            menuItem1.Click += new EventHandler(menuItem1_Click);

            menuItemSettings.Index = 1;
            menuItemSettings.Text = Translations.Settings;
            menuItemSettings.Click += new EventHandler(menuItemSettings_Click);

            menuItemShowApp.Index = 0;
            menuItemShowApp.Text = Translations.Open;
            // DefaultItem makes Open the bold default command of the tray menu.
            menuItemShowApp.DefaultItem = true;
            menuItemShowApp.Click += new EventHandler(menuItemShowApp_Click);

            notifyIcon1.ContextMenu = contextMenu1;

            // SettingChanging fires before a value is stored, so old and new values can be
            // compared; PropertyChanged fires after it is stored. reContact carries the decision
            // from the first handler to the second.
            Properties.Settings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);
            Properties.Settings.Default.SettingChanging += new System.Configuration.SettingChangingEventHandler(Default_SettingChanging);

            WindowState = FormWindowState.Minimized;

            // Places the form 10 px from the bottom-right corner of the primary working area.
            // MainWindow_Load repeats this once the form size is final.
            this.Left = (Screen.PrimaryScreen.WorkingArea.Right - this.Width - 10);
            this.Top = (Screen.PrimaryScreen.WorkingArea.Bottom - this.Height - 10);

            lstwMessages.MouseClick += new MouseEventHandler(lstwMessages_MouseClick);

            // Only this handler acts on suspend and resume; WndProc only logs the matching
            // WM_POWERBROADCAST messages.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(OnPowerChange);
        }

        /// <summary>
        /// On suspend it stops both polling threads and disconnects the devices. On resume it
        /// waits, then reconnects the devices, restarts both threads and, when the central settings
        /// are complete, reruns the connection worker.
        /// </summary>
        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    Info("System has resumed from sleep");


                    // The reconnect runs 5000 ms later through EasyTimer, and this handler returns
                    // right after logging the wait. Everything inside the lambda therefore runs
                    // outside the power event.
                    EasyTimer.SetTimeout(() =>
                    {
                        bool readerStatus = false;
                        if (reader != null)
                        {
                            mDebug("Connecting reader");

                            readerStatus = reader.Connect(READER_TYPE_NEXUS);
                        }

                        if (readerStatus)
                        {
                            // A local bool named readerStatus shadows the field here, so this. is
                            // needed to reach the shared status code that ReaderThread reads.
                            this.readerStatus = READER_OK;
                            CheckIfProx();

                            // Initial settings and the prox check run only after a successful
                            // connect; a failed connect leaves the reader marked missing until a
                            // device-arrival message comes in.
                            reader.SendInitialSettings(Properties.Settings.Default.setSendCardToApp, xKeys);
                        }
                        else
                        {
                            this.readerStatus = READER_MISSING;
                            Warn("No reader was detected!");
                        }

                        if (erone != null)
                        {
                            Info("Connecting Erone receiver");
                            eroneConnected = erone.Connect(READER_TYPE_ERONE);
                        }

                        // If the receiver fails to connect, eroneStatus keeps its earlier value;
                        // suspend does not change it.
                        if (eroneConnected == true)
                        {
                            Info("Connecting Erone receiver OK");
                            eroneStatus = READER_OK;
                        }

                        Info("    Starting threads");

                        // running must be true before StartReaderThread, or the new ReaderThread
                        // would leave its loop on the first check.
                        running = true;

                        // Both start methods abort any earlier thread first, so each restart
                        // leaves one thread of each kind.
                        StartReaderThread();
                        StartEroneReceiverThread();

                        if (CheckCentralSettings())
                        {
                            // A busy BackgroundWorker throws InvalidOperationException on
                            // RunWorkerAsync, so a connection attempt already in progress is left
                            // to finish.
                            if (m_oWorker == null || m_oWorker.IsBusy)
                                return;
                            Info("Reconnecting to central (2)");

                            m_oWorker.RunWorkerAsync(new BGTaskStatus());
                        }


                    }, 5000 );

                    mDebug("Checking for reader in 5 seconds ...");
                    break;
                case PowerModes.Suspend:

                    Info("System is going to sleep");

                    mDebug("Shutting down card scanner thread");
                    // Clearing running and then sleeping 250 ms gives ReaderThread, which sleeps
                    // 200 ms per pass, a chance to see the flag and leave its loop before the
                    // threads are aborted.
                    running = false;
                    Thread.Sleep(250);

                    StopReaderThread();
                    StopEroneReceiverThread();

                    mDebug("Disconnecting reader");
                    // The reader is disconnected only after both threads are stopped, so no
                    // polling pass is using it during the disconnect.
                    reader.Disconnect();

                    if (erone != null)
                    {
                        erone.Disconnect();
                    }
                    break;
            }

        }

        /// <summary>
        /// A prox reader forces send-to-app mode. Assigning the setting raises
        /// Default_SettingChanging, which resends the initial settings to the reader with the new
        /// value before Save persists it.
        /// </summary>
        private void CheckIfProx()
        {
            if(reader.IsProxReader)
            {
                Properties.Settings.Default.setSendCardToApp = true;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// The helpers format with string.Format even when no args are passed, so any literal brace
        /// in msg must be doubled or a FormatException is thrown. The DEBUG define keeps the
        /// Debug.WriteLine line, and NLog receives the text only when its level is enabled.
        /// </summary>
        private void mDebug(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            
            System.Diagnostics.Debug.WriteLine("[main] DEBUG: " + formatted);


            if (logger.IsDebugEnabled)
            {
                logger.Debug(formatted);
            }
        }


        /// <summary>
        /// Same pattern as mDebug at Info level, with an INFO prefix on the debug output.
        /// </summary>
        private void Info(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            System.Diagnostics.Debug.WriteLine("[main] INFO: " + formatted);

            if (logger.IsInfoEnabled)
            {
                logger.Info(formatted);
            }
        }

        /// <summary>
        /// Same pattern at Error level. ShowBalloonAndScreenMsg also routes Error-icon messages
        /// here.
        /// </summary>
        private void Error(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            System.Diagnostics.Debug.WriteLine("[main] ERROR: " + formatted);

            if (logger.IsErrorEnabled)
            {
                logger.Error(formatted);
            }
        }

        /// <summary>
        /// Same pattern at Warn level. ShowBalloonAndScreenMsg routes Warning-icon messages here.
        /// </summary>
        private void Warn(string msg, params object[] args)
        {
            var formatted = string.Format(msg, args);
            System.Diagnostics.Debug.WriteLine("[main] WARNING: " + formatted);

            if (logger.IsWarnEnabled)
            {
                logger.Warn(formatted);
            }
        }

        private void lstwMessages_MouseClick(object sender, MouseEventArgs e)
        {
            
            if (e.Button == MouseButtons.Left)
            {
            }
        }

        /// <summary>
        /// Opening the window from a balloon also clears overrideVisibility, so from then on
        /// balloons show only while the window is hidden.
        /// </summary>
        private void notifyIcon1_BalloonTipClicked(object sender, EventArgs e)
        {
            overrideVisibility = false;
            showMainWindow();
        }

        /// <summary>
        /// Runs before the new value is stored, so each settings.setX still holds the old value
        /// that is compared with e.NewValue.
        /// </summary>
        private void Default_SettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            // Returns until MainWindow_Load has created central. Changes made before that neither
            // mark a reconnect nor resend the reader settings below.
            if (central == null)
                return;

            lock (central)
            {
                Properties.Settings settings = (Properties.Settings)sender;

                // For example, changing setUsername from "a" to "b" marks a reconnect, while
                // writing "a" again does not. setSendCardToApp marks one only when it goes from
                // true to false, which is the switch into central mode.
                if ((e.SettingName == "setServerAddress" && string.Compare(settings.setServerAddress, (string)e.NewValue) != 0) ||
                    (e.SettingName == "setUsername" && string.Compare(settings.setUsername, (string)e.NewValue) != 0) ||
                    (e.SettingName == "setPassword" && string.Compare(settings.setPassword, (string)e.NewValue) !=0 ) ||
                    (e.SettingName == "setSendCardToApp" && (bool)Properties.Settings.Default[e.SettingName] && (bool)e.NewValue == false)
                    )
                {
                    reContact = true;
                    Info("Due to change of {0} server will be contacted again ( {1} -> {2} )", e.SettingName, Properties.Settings.Default[e.SettingName], e.NewValue);
                }

                if (e.SettingName == "setSendCardToApp")
                {
                    // Every write of setSendCardToApp resends the reader's initial settings with
                    // the incoming value, even when the value is unchanged.
                    reader.SendInitialSettings((bool)e.NewValue, xKeys);
                }
            }
        }

        /// <summary>
        /// Runs after the value is stored, so CheckCentralSettings sees the new values. reContact
        /// is cleared before the busy check, so a change made while m_oWorker is running does not
        /// start another run afterwards.
        /// </summary>
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (reContact && CheckCentralSettings())
            {
                reContact = false;

                if (m_oWorker.IsBusy)
                    return;

                Info("Reconnecting to central (4)");
                m_oWorker.RunWorkerAsync(new BGTaskStatus());
            }
        }

        private void menuItemShowApp_Click(object sender, EventArgs e)
        {
            showMainWindow();
        }

        /// <summary>
        /// Handles power and device-change messages before default processing. Power broadcasts,
        /// non-client double-clicks and hit tests return early; every other message, device changes
        /// included, reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Power broadcasts are only logged here and are not passed on to base; the suspend and
            // resume work is done in OnPowerChange.
            if (m.Msg == WM_POWERBROADCAST)
            {
                if (m.WParam.ToInt32() == PBT_APMSUSPEND)
                {
                    mDebug("System is going to suspended state!");
                }
                if (m.WParam.ToInt32() == PBT_APMRESUMEAUTOMATIC)
                {
                    mDebug("-------------------");
                    mDebug("System is resuming!");
                }
                return;
            }

            if (m.Msg == WM_NCLBUTTONDBLCLK)
            {
                m.Result = IntPtr.Zero; // Don't do anything on double-clicks
                return;
            }

            if (m.Msg == WM_NCHITTEST)
            {
                return;
            }

            if (m.Msg == WM_DEVICECHANGE)
            {
                /* A device was inserted into the system */
                if (m.WParam.ToString() == DBT_DEVICEARRIVAL.ToString())
                {
                    // Any arrival, even of an unrelated device, marks a device that is not OK as
                    // ARRIVAL so that its polling thread probes it. A device that is already OK
                    // stays OK.
                    if(readerStatus != READER_OK)
                    {
                        readerStatus = READER_ARRIVAL;
                    }
                    if (eroneStatus != READER_OK)
                    {
                        eroneStatus = READER_ARRIVAL;
                    }

                    Info("Device was connected to the system! {0}", m.WParam.ToString());
                    
                }
            }

            if (m.Msg == WM_DEVICECHANGE)
            {
                /* A device was removed from the system */
                if (m.WParam.ToString() == DBT_DEVICEREMOVECOMPLETE.ToString())
                {
                    // A removal marks a device that was OK as REMOVAL. Its polling thread then
                    // checks whether that device is the one that left.
                    Info("Device was removed from the system! {0}", m.WParam.ToString());
                    if(readerStatus == READER_OK)
                    {
                        readerStatus = READER_REMOVAL;
                    }
                    if (eroneStatus == READER_OK)
                    {
                        eroneStatus = READER_REMOVAL;
                    }
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Creates the reader, receiver and central objects, connects both devices and starts
        /// either the polling threads or the connection worker. This is the first point where
        /// reader and central are non-null.
        /// </summary>
        private void MainWindow_Load(object sender, EventArgs e )
        {
            this.Left = (Screen.PrimaryScreen.WorkingArea.Right - this.Width - 10);
            this.Top = (Screen.PrimaryScreen.WorkingArea.Bottom - this.Height - 10);

            Info("Setting Left & Top coordinates to {0} and {1}", this.Left, this.Top);
            this.reader = new Reader();

            erone = new EroneReceiver();

            // central gets the server address saved at startup; worker_DoWork copies the current
            // setting into it again on every attempt.
            this.central = new Central(Properties.Settings.Default.setServerAddress);

            if (reader.Connect(READER_TYPE_NEXUS))
            {
                ShowBalloonAndScreenMsg(Translations.ReaderConnected, ToolTipIcon.None, false);
                this.readerStatus = READER_OK;
                CheckIfProx();

            }
            else
            {
                ShowBalloonAndScreenMsg(Translations.NoReaderDetected, ToolTipIcon.Info, false);
                this.readerStatus = READER_MISSING;
            }

            // Each device reports its own connect result; a missing device starts as
            // READER_MISSING and waits for a device-arrival message.
            if (erone.Connect(READER_TYPE_ERONE))
            {
                mDebug("!!!!!! ERONE reader ENABLED !!!!!!!");

                ShowBalloonAndScreenMsg(Translations.EroneConnected, ToolTipIcon.None, false);
                this.eroneStatus = READER_OK;
            }
            else
            {
                mDebug("!!!!!! ERONE reader DISABLED !!!!!!!");

                ShowBalloonAndScreenMsg(Translations.EroneMissing, ToolTipIcon.Info, false);
                this.eroneStatus = READER_MISSING;
            }

            // The offline code-segment settings are copied into xCodeSegment, and a warning is
            // shown when that mode is enabled.
            GetCodeSegmentConfiguration(ref xCodeSegment);

            if(xCodeSegment.enabled)
            {
                ShowBalloonAndScreenMsg("Offline Configuration data enabled.", ToolTipIcon.Warning, false);
            }

            // Worker
            m_oWorker.DoWork += new DoWorkEventHandler(worker_DoWork);
            m_oWorker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            m_oWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            // In send-to-app mode the threads start at once. In central mode they start in
            // worker_RunWorkerCompleted, or, when the settings are incomplete, only after a later
            // settings change triggers the worker.
            if (Properties.Settings.Default.setSendCardToApp)
            {
                StartReaderThread();
                StartEroneReceiverThread();

            }
            else
            {
                if (CheckCentralSettings())
                {
                    m_oWorker.RunWorkerAsync(new BGTaskStatus());
                }
                else
                {
                    this.ShowIncompleteCentralSettingsPopup();
                }
            }

            
        }

        /// <summary>
        /// Returns true only when address, password and username are all non-empty; a null value
        /// differs from "" and passes this check.
        /// </summary>
        private bool CheckCentralSettings()
        {
            if ((Properties.Settings.Default.setServerAddress == "") ||
                (Properties.Settings.Default.setPassword == "") ||
                (Properties.Settings.Default.setUsername == ""))
            {
                return false;
            }

            return true;
        }

        //////////////////// ---- central connection ---- /////////////////////////////

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread. It loops until central answers over http or https, then logs
            // in, checks the central version and loads config and keys, and leaves a BGTaskStatus
            // in e.Result for worker_RunWorkerCompleted.
            BackgroundWorker worker = sender as BackgroundWorker;
            centralConnected = false;
            BGTaskStatus task = (BGTaskStatus)e.Argument;
            CentralStatus status;

            while (true)
            {
                // The address is read again on every attempt, so a setting edited during the retry
                // loop is used on the next round.
                central.IPAddress = Properties.Settings.Default.setServerAddress;
                worker.ReportProgress(10, Translations.InitializingCentral);
                Thread.Sleep(20);

                Info("Connecting to central @{0}", central.IPAddress);

                // Plain http is tried first and https only after it fails; the protocol that
                // answers stays set on central for later calls.
                central.Https = false;
                status = central.Init();

                if (status == CentralStatus.NO_ERROR)
                {
                    Info("Central @{0} is reachable on http protocol, using that ...", central.IPAddress);
                    CheckSessionValid = true;
                    break;
                }

                Info("Central @{0} is not reachable on http protocol, trying https connection ...", central.IPAddress);

                central.Https = true;
                status = central.Init();

                if (status == CentralStatus.NO_ERROR)
                {
                    Info("Central @{0} is reachable on https protocol, using that ...", central.IPAddress);
                    CheckSessionValid = true;
                    break;
                }

                worker.ReportProgress(30, Translations.CheckCentralInformation);
                Info("Central @{0} is not reachable, sleep 20 seconds ....", central.IPAddress);
                CheckSessionValid = false;

                // With offline code segments enabled, one failed round ends the loop so the
                // polling threads can start offline. Otherwise the loop retries every 10000 ms
                // until central answers.
                if (Properties.Settings.Default.CodeSegmentEnabled)
                {
                    Info("Central @{0} is NOT reachable", central.IPAddress);
                    break;
                }

                Info("Central @{0} is NOT reachable, sleep 10 seconds", central.IPAddress);
                Thread.Sleep(10000);
            }

            worker.ReportProgress(20, Translations.SigningToCentral);
            Thread.Sleep(20);

            // Login runs only when central was reached. A failed login stores the error and
            // returns before SetKeyList and SendInitialSettings at the end.
            if (CheckSessionValid)
            {
                status = central.Login(Properties.Settings.Default.setUsername, Properties.Settings.Default.setPassword);

                if (status != CentralStatus.NO_ERROR)
                {
                    task.Message = Translations.UsernameOrPasswordError;
                    task.CentralResponse = status;
                    e.Result = task;
                    Error(task.Message);
                    return;
                }
            }
            else
            {
                Error("Central @{0} is NOT reachable; skip login ", central.IPAddress);
            }

            if (CheckSessionValid)
            {
                string version = central.GetCentralSetting("SysFCGIVersion");
                Info("Central SysFCGI version {0}", version);

                // Only three-part versions are checked, with each part parsed by Utils.ParseString
                // using 0 as the fallback argument. For example, 1.7.120 gives build 120 < 121 and
                // is rejected, while 1.7.121, 1.8.0 and 2.0.0 pass.
                if (version != "" && version.Split('.').Length == 3)
                {
                    string[] versionParts = version.Split('.');
                    var major = Utils.ParseString(versionParts[0], 0);
                    var minor = Utils.ParseString(versionParts[1], 0);
                    var build = Utils.ParseString(versionParts[2], 0);

                    if (major < 1 || (major == 1 && (minor < 7 || (minor == 7 && build < 121))))
                    {
                        task.Message = CentralErrorsDescription.ToString(CentralStatus.UNSUPPORTED_CENTRAL_VERSION);
                        task.CentralResponse = CentralStatus.UNSUPPORTED_CENTRAL_VERSION;
                        e.Result = task;
                        Error("Central SysFCGI does not support USB Desktopo Reader API!");
                        return;
                    }
                }

                // Success: centralConnected is set here, and worker_RunWorkerCompleted starts the
                // threads when CentralResponse is NO_ERROR.
                task.Message = Translations.CentralConnected;
                centralConnected = true;
                task.CentralResponse = status;
                e.Result = task;
            }
            else
            {
                Error("Central @{0} is NOT reachable; skip centrall settings read ", central.IPAddress);
            }

            if (CheckSessionValid)
            {
                // The code segment is refreshed before the key list. A GetSystemConfig failure is
                // only logged, so the result stays NO_ERROR.
                UpdateCodeSegmentConfiguration();
                status = central.GetSystemConfig(ref xKeys);

                if (status != CentralStatus.NO_ERROR)
                {
                    mDebug("!!!!! GetSystemConfig FAILED; error:{0}", status.ToString());
                }
            }
            else
            {
                Error("Central @{0} is NOT reachable; skip CodeSegment and Key update", central.IPAddress);
            }

            // An unreachable central ends with CONNECTION_ERROR; worker_RunWorkerCompleted still
            // starts the threads when offline code segments are enabled.
            if (!CheckSessionValid)
            {
                task.Message = "Controller not reachable!";
                centralConnected = false;
                task.CentralResponse = CentralStatus.CONNECTION_ERROR;
                e.Result = task;
            }

            // Runs on every path except login or version failure, so an offline start hands the
            // reader whatever xKeys already holds.
            reader.SetKeyList(ref xKeys);
            reader.SendInitialSettings(Properties.Settings.Default.setSendCardToApp, xKeys);
        }

        /// <summary>
        /// Raised on the UI thread. Clearing addNewMessage after showing the text makes the next
        /// list message replace the item at index 0 instead of adding a new one, so connection
        /// steps overwrite one another.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ShowBalloonAndScreenMsg(e.UserState as String, ToolTipIcon.Info, false);
            addNewMessage = false;
        }

        /// <summary>
        /// Raised on the UI thread after worker_DoWork ends. It hides the central link, shows the
        /// outcome and starts the polling threads when central was reached or the offline mode is
        /// enabled.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                llCentral.Visible = false;

                if (e == null)
                {
                    ShowBalloonAndScreenMsg(Translations.InternalError + " 1; RunWorkerCompleted", ToolTipIcon.Error, false);
                    return;
                }

                if (e.Error != null)
                {
                    ShowBalloonAndScreenMsg(Translations.InternalError + " 2; RunWorkerCompleted", ToolTipIcon.Error, false);
                    return;
                }

                if (e.Cancelled)
                {
                    ShowBalloonAndScreenMsg(Translations.InternalError + " 3; RunWorkerCompleted", ToolTipIcon.Error, false);
                    return;
                }

                // worker_DoWork assigns e.Result on each of its return paths, so the cast receives
                // a BGTaskStatus whenever the run itself did not fail.
                BGTaskStatus task = (BGTaskStatus)e.Result;

                if (task.CentralResponse == CentralStatus.NO_ERROR)
                {
                    StartReaderThread();
                    StartEroneReceiverThread();

                    ShowBalloonAndScreenMsg(task.Message, ToolTipIcon.Info, false);

                    // The link label shows the name returned by central and is shown only when
                    // that name is non-empty.
                    String novaName = central.GetNovaName();
                    Info("Nova application name is {0}", novaName);

                    if (novaName != "")
                    {
                        llCentral.Text = novaName;
                        llCentral.Visible = true;
                    }
                }
                else
                {
                    // With offline code segments enabled, the threads start even though central
                    // could not be reached or login failed.
                    if (Properties.Settings.Default.CodeSegmentEnabled)
                    {
                        Warn(">>>> Controller is offline. Start reader thread regardles!");
                        StartReaderThread();
                        StartEroneReceiverThread();
                    }

                    ShowBalloonAndScreenMsg(task.Message, ToolTipIcon.Error, false);
                }

                // Restores normal list growth after the progress messages have replaced one
                // another.
                addNewMessage = true;
            }
            catch (Exception ex)
            {
                ShowBalloonAndScreenMsg((ex.InnerException ?? ex).Message, ToolTipIcon.Error, false);
            }
        }

        //////////////////// ---- offline config ---- /////////////////////////////

        private void GetCodeSegmentConfiguration(ref CodeSegment segment)
        {
            // Copies every offline code-segment setting into the given object; nothing is
            // validated here.
            segment.enabled = Properties.Settings.Default.CodeSegmentEnabled;

            segment.name = Properties.Settings.Default.CodeSegmentName;
            segment.date = Properties.Settings.Default.CodeSegmentDate;
            segment.key = Properties.Settings.Default.CodeSegmentKey;
            segment.buffer = Properties.Settings.Default.CodeSegmentBuffer;
            segment.FileIDClassic = Properties.Settings.Default.CodeSegmentFileIDClassic;
            segment.FileIDDESFire = Properties.Settings.Default.CodeSegmentFileIDDESFire;
        }

        private Boolean ValidateCodeSegmentConfiguration()
        {
            return true;
        }

        private void ClearCodeSegmentConfiguration()
        {
        }

        /// <summary>
        /// Only in offline mode: loads project name, keys, write buffer and file IDs from central
        /// settings, stamps the local time and saves, so a later offline start uses the latest
        /// data.
        /// </summary>
        private void UpdateCodeSegmentConfiguration()
        {
            CodeSegment new_segment = new CodeSegment();

            if (Properties.Settings.Default.CodeSegmentEnabled == true)
            {
                new_segment.name = central.GetCentralSetting("ProjectName");
                new_segment.key = central.GetCentralSetting("AuthKeys");
                new_segment.buffer = central.GetCentralSetting("WriteBuffer");

                // default file IDs: 3 for Classic, 6 for DESFire
                new_segment.FileIDClassic = Utils.ParseString(central.GetCentralSetting("WriteAddressClassic"), 3);
                new_segment.FileIDDESFire = Utils.ParseString(central.GetCentralSetting("WriteAddressDESFire"), 6);

                // Save to settings
                Properties.Settings.Default.CodeSegmentName = new_segment.name;
                // The date is stored as local time text in the current culture's default format.
                Properties.Settings.Default.CodeSegmentDate = DateTime.Now.ToString();

                Properties.Settings.Default.CodeSegmentKey = new_segment.key;
                Properties.Settings.Default.CodeSegmentBuffer = new_segment.buffer;
                Properties.Settings.Default.CodeSegmentFileIDClassic = new_segment.FileIDClassic;
                Properties.Settings.Default.CodeSegmentFileIDDESFire = new_segment.FileIDDESFire;

                mDebug("Saving settings");
                Properties.Settings.Default.Save();
            }
        }

        ////////////////// ------- offline config ---------- ///////////////////

        private void ShowIncompleteCentralSettingsPopup()
        {
            ShowBalloonAndScreenMsg(Translations.CentralSettingsIncomplete, ToolTipIcon.Warning, false);
        }

        //////////////////// ---- reader ---- /////////////////////////////

        private Thread cardCheckerThread;

        /// <summary>
        /// Aborts any earlier thread and waits 250 ms before starting a new one, so one
        /// ReaderThread runs at a time. It is a background thread, so it does not keep the process
        /// alive at exit.
        /// </summary>
        private void StartReaderThread()
        {
            if (cardCheckerThread != null)
            {
                cardCheckerThread.Abort();
                Thread.Sleep(250);
            }

            cardCheckerThread = new Thread(this.ReaderThread);
            cardCheckerThread.IsBackground = true;
            cardCheckerThread.Start();
        }

        /// <summary>
        /// Aborts the thread and waits 250 ms; the field keeps pointing to the old thread.
        /// </summary>
        private void StopReaderThread()
        {
            if (cardCheckerThread != null)
            {
                cardCheckerThread.Abort();
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Every pass, about 200 ms apart, it syncs the firmware setting, pings central, picks up a
        /// firmware upgrade request, runs the device state machine, polls for a card and handles a
        /// detected card. All device access is under reader_token.
        /// </summary>
        private void ReaderThread()
        {
            bool firstRun = true;

            mDebug("Reader thread has started");
            // Any pending upgrade path is cleared when the thread starts; the loop picks up a path
            // written later and clears it before starting the upgrade.
            Properties.Settings.Default["UpgradeBin"] = string.Empty;

            while (running)
            {
                bool bCheck = false;
                bool bStatus = false;

                Card card = new Card();

                // "-1" marks the firmware as unknown and triggers a type and firmware query.
                // Otherwise the stored text is kept equal to reader.ReaderFWVersion.
                if (Properties.Settings.Default["ReaderFirmware"].ToString() == "-1")
                {
                    reader.GetTypeAndFirmware();
                    Properties.Settings.Default["ReaderFirmware"] = reader.ReaderFWVersion.ToString();
                }
                else if (Properties.Settings.Default["ReaderFirmware"].ToString() != reader.ReaderFWVersion.ToString())
                {
                    Properties.Settings.Default["ReaderFirmware"] = reader.ReaderFWVersion.ToString();
                }


                if (firstRun)
                {
                    // On the first pass the initial settings are sent again, so a freshly started
                    // thread uses the current mode and keys.
                    reader.SendInitialSettings(Properties.Settings.Default.setSendCardToApp, xKeys);
                }

                // For example, with LastPing at t=0, the pass at t=20.1 s pings. A successful ping
                // reloads the key list from central.
                if(CheckSessionValid && DateTime.UtcNow - LastPing > new TimeSpan(0,0,0,20 , 0))
                {
                    LastPing = DateTime.UtcNow;

                    var status = central.GetValidSession();
                    Thread.Sleep(20);

                    if(status == CentralStatus.NO_ERROR)
                    {
                        CheckSessionValid = true;

                        central.GetSystemConfig(ref xKeys);
                    }
                    else
                    {
                        // A failed ping clears the session only in offline mode; otherwise the
                        // session stays marked valid and the ping is retried 20 s later.
                        if( Properties.Settings.Default.CodeSegmentEnabled == true)
                            CheckSessionValid = false;
                    }
                }

                // Reader firmware upgrade
                string fw_bin = Properties.Settings.Default["UpgradeBin"].ToString();
                if (!string.IsNullOrEmpty(fw_bin))
                {
                    Properties.Settings.Default["UpgradeBin"] = string.Empty;
                    reader.UpgradeBinPath = fw_bin;
                    reader.Upgrade = true;

                    mDebug("Upgrade Reader Debug Upgrade:{0}, path:{1}", reader.Upgrade, reader.UpgradeBinPath);
                }

                // mCheckForCard is copied under token once per pass, so the central worker can
                // pause polling between passes.
                lock (token)
                {
                    bCheck = mCheckForCard;
                }

                if (bCheck)
                {
                    // State machine: ARRIVAL checks the reader and, if needed, waits 4000 ms and
                    // checks again before moving to OK or MISSING. REMOVAL goes to MISSING only
                    // when the reader is really gone. MISSING waits for WndProc. OK polls for a
                    // card or runs an upgrade.
                    lock (reader_token)
                    {

                        if (readerStatus == READER_ARRIVAL)
                        {
                            if (reader.IsReaderConnected() == false)
                            {
                                System.Threading.Thread.Sleep(4000);

                                if (reader.IsReaderConnected() == true)
                                {
                                    CheckIfProx();
                                    reader.SendInitialSettings(Properties.Settings.Default.setSendCardToApp, xKeys);

                                    // Invoke blocks this thread until ReaderMsg finishes on the UI
                                    // thread, while reader_token is still held;
                                    // m_centralWorker_RunWorkerCompleted pumps messages for this
                                    // reason.
                                    this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "READER" });

                                    readerStatus = READER_OK;
                                }
                                else
                                {
                                    mDebug("READER_ARRIVAL, Nexus reader not found...");
                                    readerStatus = READER_MISSING;
                                }
                            }
                            else
                            {
                                Info("New device connected to PC, but our reader is doing fine ...");
                                readerStatus = READER_OK;
                            }
                        }
                        else if (readerStatus == READER_REMOVAL)
                        {
                            if (reader.IsReaderConnected() == false)
                            {
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "NO_READER" });
                                readerStatus = READER_MISSING;
                            }
                            else
                            {
                                readerStatus = READER_OK;
                            }
                        }
                        else if (readerStatus == READER_MISSING)
                        {
                        }
                        else if (readerStatus == READER_OK)
                        {
                            // An upgrade replaces the card poll for this pass. Progress and result
                            // reach the UI through ReaderMsg, which reconnects the reader after a
                            // successful upgrade.
                            if (reader.Upgrade == true)
                            {
                                mDebug("Upgrading reader before reader delegate");
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPGRADE" });

                                mDebug("Upgrading reader with before START");
                                if (reader.UpgradeReader() == ReaderStatus.OK)
                                {
                                    this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPGRADE_OK" });
                                    reader.GetTypeAndFirmware();
                                    Properties.Settings.Default["ReaderFirmware"] = reader.ReaderFWVersion.ToString();
                                }
                                else
                                {
                                    reader.Upgrade = false;
                                    this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPGRADE_NOK" });
                                }

                            }
                            else
                            {
                                // bStatus becomes true only here, so card handling below runs only
                                // when the reader is OK and no upgrade is pending.
                                bStatus = reader.CheckCard();
                            }
                        }
                    }
                }

                if (bStatus)
                {
                    card.Clear();
                    lock (reader_token)
                    {
                        // card is replaced by GetLastCard, so the logic below uses the reader's
                        // last stored card rather than the out value of ReadCard.
                        reader.ReadCard(out card);

                        card = reader.GetLastCard();

                        // An unpersonalized door-app card gets its app info read. An authenticated
                        // DESFire card that is not locked gets its PICC key changed to
                        // xKeys.PiccKey.
                        if (card.DoorApp && card.UnpersionalizedDoorApp == true)
                        {
                            mDebug("------ Reader thread - Read App info ------");
                            reader.ReadDoorAppInfo();
                        }
                        else if (card.DesfireCard &&
                            card.DesfireLocked == false &&
                            card.Authenticated == true)
                        {
                            mDebug("------ Reader thread - Lock PICC key ------");

                            reader.ChangePICC(xKeys.PiccKey);
                        }
                    }

                    // A card found on the first pass is not handled, so a card already lying on
                    // the reader at thread start is not processed.
                    if (!firstRun)
                    {
                        // Priority: the offline code-segment write comes first, then a locker-lock
                        // read in send-to-app mode, then normal ID handling with optional
                        // personalization.
                        if(Properties.Settings.Default.CodeSegmentEnabled && ValidateCodeSegmentConfiguration() )
                        {
                            // Write code segments
                            mDebug("------ Reader thread - Write Code Segment START ------");

                            int fileid = 0;

                            // The target file ID depends on the card family and comes from the
                            // saved settings, which default to 6 for DESFire and 3 for Classic.
                            if (card.DesfireCard)
                                fileid = Properties.Settings.Default.CodeSegmentFileIDDESFire;
                            else
                                fileid = Properties.Settings.Default.CodeSegmentFileIDClassic;

                            mDebug("------ Reader thread - Clear Project Segment ------");
                            // The project segment is cleared with the saved key before the new
                            // buffer is written to the chosen file.
                            this.reader.ClearProjectSegment(5, 
                                Properties.Settings.Default.CodeSegmentKey, card.DesfireCard);

                            mDebug("------ Reader thread - Write Code Segment ------");
                            ReaderStatus result = this.reader.WriteCodeSegment(
                                Properties.Settings.Default.CodeSegmentBuffer, 
                                fileid,
                                Properties.Settings.Default.CodeSegmentKey, card.DesfireCard);

                            // Failure and success use different buzzer patterns and different
                            // ReaderMsg words; the write is not retried in either case.
                            if (result != ReaderStatus.OK)
                            {
                                if (result == ReaderStatus.AUTH_FAILED)
                                {
                                    mDebug("------ Reader thread - Write Code Segment, ERROR authentication ------", result.ToString());
                                }
                                mDebug("------ Reader thread - Write Code Segment, ERROR: {0} ------", result.ToString());

                                reader.Buzzzz(4, 0, 1, 0, 1);
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "CODE_SEGMENT_ERROR" });
                            }
                            else
                            {
                                mDebug("------ Reader thread - Write Code Segment - OK ------");
                                reader.Buzzzz(4, 4, 4, 0, 3);
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "CODE_SEGMENT_OK" });
                            }
                        }
                        else if (Properties.Settings.Default.setSendCardToApp && Properties.Settings.Default.setLockerLock && card.DesfireCard )
                        {
                            mDebug("### Check locker lock data ###");
                            // The ID is sent as eight hex digits; for example, 255 becomes
                            // "LOCKER:000000FF", and ReaderMsg strips the seven-character prefix
                            // before showing it.
                            int lock_ID = 0;

                            ReaderStatus lockStatus = this.reader.LockerLock_ReadID(ref lock_ID);

                            if (lockStatus == ReaderStatus.OK)
                            {
                                reader.BuzzOK();

                                mDebug("###### Check locker lock data serial:{0} ###", lock_ID);
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { String.Format("LOCKER:{0}", lock_ID.ToString("X8"))});
                            }
                            else
                            {
                                reader.BuzzERROR();

                                mDebug("### Check locker lock data, ERROR: {0} ###", lockStatus);
                                this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "LOCKER_ERROR" });
                            }
                        }
                        else
                        {
                            // Personalization is tried only in central mode with central
                            // connected, when central's ProtectedCardCreation setting is the text
                            // "true" and the card is an unauthenticated DESFire card.
                            if (Properties.Settings.Default.setSendCardToApp == false && centralConnected == true && 
                                central.GetCentralSetting("ProtectedCardCreation") == "true" &&
                                card.Authenticated == false &&
                                card.DesfireCard == true )
                            {

                                mDebug("######################  TRY to PERSONALIZE #########################################");

                                ReaderStatus result = reader.CreateDesfireApplication(xKeys, true);

                                if (result == ReaderStatus.OK)
                                {
                                    reader.Buzzzz(1, 1, 32, 15, 3);
                                    // The outcome is recorded only on the local card copy; the UID
                                    // below is sent either way.
                                    card.Authenticated = true;
                                    card.PersonalizationDone = 1;

                                    mDebug("######################  PERSONALIZATION OK #########################################");

                                    this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "PERSONALIZATION_OK" });
                                }
                                else
                                {
                                    card.PersonalizationDone = -1;

                                    mDebug("######################  PERSONALIZATION FAILED #########################################");

                                    this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "PERSONALIZATION_FAILED" });
                                }

                            }

                            // Every card that reaches this branch is passed to ReaderMsg by UID,
                            // whatever the personalization outcome.
                            this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { card.UID } );
                        }
                    }                    
                }

                

                // firstRun is cleared only after a complete pass, so the first card-free pass also
                // counts as the first run.
                firstRun = false;
                Thread.Sleep(200);
            }

            mDebug("------ Reader thread terminated ------");
        }

        ///////////////// Erone thread ////////////////

        private Thread EroneThread;

        /// <summary>
        /// Same restart rule as StartReaderThread: abort the old thread, wait 250 ms, then start a
        /// new background thread.
        /// </summary>
        private void StartEroneReceiverThread()
        {
            if (EroneThread != null)
            {
                EroneThread.Abort();
                Thread.Sleep(250);
            }

            EroneThread = new Thread(this.EroneReceiverThread);
            EroneThread.IsBackground = true;
            EroneThread.Start();
        }

        /// <summary>
        /// Aborts the receiver thread and waits 250 ms; suspend and button1_Click use it.
        /// </summary>
        private void StopEroneReceiverThread()
        {
            if (EroneThread != null)
            {
                EroneThread.Abort();
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Polls the receiver about every 200 ms without a shared lock. first makes the first
        /// successful pull after a (re)connect clear the receiver register instead of reporting an
        /// ID, and errTryCount limits reconnect attempts.
        /// </summary>
        private void EroneReceiverThread()
        {
            bool first = true;
            int errTryCount = 0;            

            mDebug("Erone Receiver thread has started >>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");

            while (EroneThreadRunning)
            {
                bool isNewKey = false;
                Card card = new Card();

                // ARRIVAL: if the receiver is not connected, waits 6000 ms and checks again; it
                // becomes OK or MISSING, and a new OK starts with first set.
                if (eroneStatus == READER_ARRIVAL)
                {
                    if (this.erone.IsReaderConnected() == false)
                    {
                        Thread.Sleep(6000);
                        this.erone.IsReaderConnected();

                        if (this.erone.IsReaderConnected() == false)
                        {
                            mDebug("Erone Receiver thread - Reader arrival - Reader not found");
                            eroneStatus = READER_MISSING;
                        }
                        else
                        {
                            this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { "READER" });
                            eroneStatus = READER_OK;
                            // first is set again so that the next successful pull clears the
                            // register rather than reporting an ID.
                            first = true;
                        }
                    }
                    else
                    {
                        this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { "READER" });
                        eroneStatus = READER_OK;
                        first = true;
                    }
                }
                else if (eroneStatus == READER_REMOVAL)
                {
                    // A WndProc removal is taken as final here, without the connection check that
                    // ReaderThread makes.
                    mDebug("XXXXX>>>>>>>>>>>> Erone receiver report OFFLINE, 2");

                    eroneStatus = READER_MISSING;
                    first = true;

                    this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { "NO_READER" });
                }
                else if (eroneStatus == READER_MISSING)
                {
                    // MISSING adds a 2000 ms wait to each pass; only a device-arrival message
                    // moves the receiver out of this state.
                    Thread.Sleep(2000);
                }

                if (eroneStatus == READER_OK)
                {
                    EroneReceiverStatus status = erone.IDPull(out isNewKey, ref card);

                    if (status == EroneReceiverStatus.OK && first == false)
                    {
                        errTryCount = 0;
                        if (eroneStatus == READER_MISSING || eroneStatus == READER_ARRIVAL)
                        {
                            this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { "READER" });
                            eroneStatus = READER_OK;
                        }
                        
                        // Only IDs that IDPull flags as new are reported, so repeated pulls of the
                        // same ID send nothing.
                        if (isNewKey)
                        {
                            mDebug("XXXXX>>>>>>>>>>>> Erone Receiver NEW ID:{0}, Tpk:{1}, SeqNumber:{2}",
                                card.UID, card.EroneTpkNumber, card.SeqNumber);

                            this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { card.UID });
                        }
                    }
                    else if (status == EroneReceiverStatus.OK && first == true)
                    {
                        // The first successful pull after a (re)connect only clears register 0;
                        // nothing is reported for that pull.
                        first = false;
                        mDebug("EroneReceiverThread; first read.");
                        erone.ClearCardRegister(0);
                    }
                    else if (status == EroneReceiverStatus.MissingReader)
                    {
                        // Each MissingReader result tries a reconnect while errTryCount is 10 or
                        // less, which gives 11 attempts; the 12th consecutive one marks the
                        // receiver offline. The counter is reset only by a reporting pull, not
                        // when going offline.
                        if (errTryCount > 10)
                        {
                            first = true;
                            mDebug("XXXXX>>>>>>>>>>>> Erone receiver report OFFLINE");
                            eroneStatus = READER_MISSING;
                            this.Invoke(new ReaderDelegate(this.EroneMsg), new object[] { "NO_READER" });
                        }
                        else
                        {
                            errTryCount++;
                            mDebug("Erone Receiver try to reconnect...");
                            erone.Connect(READER_TYPE_ERONE);
                        }
                    }
                }


                Thread.Sleep(200);
            }

            mDebug("Erone Receiver thread terminated");
        }

        ///////////////// end of Erone thread ///////////

        private void ReaderMsg(string msg)
        {
            // Runs on the UI thread through Invoke, so the polling thread that sent msg waits
            // until this returns. Fixed words report device and operation state; any other text is
            // treated as a card ID or a LOCKER result.
            if (msg == "PERSONALIZATION_OK")
            {
                ShowBalloonAndScreenMsg(Translations.PersonalizationOK, ToolTipIcon.None, true);
                // addNewMessage true makes the next list entry a new item; false makes it replace
                // the item at index 0.
                addNewMessage = true;
            }
            else if (msg == "PERSONALIZATION_FAILED")
            {
                ShowBalloonAndScreenMsg(Translations.PersonalizationFailed, ToolTipIcon.Error, true);
                addNewMessage = true;
            }
            else if (msg == "NO_READER")
            {
                ShowBalloonAndScreenMsg(Translations.NoReaderDetected, ToolTipIcon.Error, false);
                addNewMessage = false;
            }
            else if (msg == "UPGRADE")
            {
                ShowBalloonAndScreenMsg(Translations.Upgrade, ToolTipIcon.Warning, false);
                addNewMessage = true;
            }
            else if (msg == "UPGRADE_OK")
            {
                ShowBalloonAndScreenMsg(Translations.UpgradeSuccess, ToolTipIcon.Info, false);
                addNewMessage = true;

                // disconnect reader and reconenct reader to have the new SW properly readed from reader.
                reader.Disconnect();
                Thread.Sleep(5000);
                reader.Connect(READER_TYPE_NEXUS);
            }
            else if (msg == "UPGRADE_NOK")
            {
                ShowBalloonAndScreenMsg(Translations.UpgradeFail, ToolTipIcon.Error, false);
                addNewMessage = true;
            }
            else if (msg == "READER")
            {
                addNewMessage = true;

                ShowBalloonAndScreenMsg(Translations.ReaderConnected, ToolTipIcon.None, false);

                // A prox reader cannot use central mode, so an open settings window is hidden and
                // the central link is removed.
                if (reader.IsProxReader == true)
                {
                    if (settingsForm != null &&
                        settingsForm.Visible == true)
                    {
                        settingsForm.Hide();
                    }

                    llCentral.Visible = false;
                }
            }
            else if(msg == "CODE_SEGMENT_ERROR")
            {
                ShowBalloonAndScreenMsg("Code segment write failed", ToolTipIcon.Error, false);
                addNewMessage = true;
            }
            else if (msg == "CODE_SEGMENT_OK")
            {
                ShowBalloonAndScreenMsg("Code segment write OK", ToolTipIcon.None, false);
                addNewMessage = true;
            }
            else if (msg == "UPDATE_OFFLINE_SEGMENT")
            {
                // Only refreshes the status label of an open settings window; the code-segment
                // settings were already saved by m_centralWorker_DoWork.
                if (settingsForm != null && settingsForm.Visible == true)
                {
                    mDebug("!!!!!!!!!!!!!!!!! DEBUG update code segment, Reader message!!!!!!!!!!");
                    settingsForm.lblOfflineConfigStatus_Update("from reader msg");
                }
            }
            else
            {
                // Card IDs land here. Send-to-app mode types them into the focused window; central
                // mode hands them to m_centralWorker.
                addNewMessage = true;

                if (Properties.Settings.Default.setSendCardToApp)
                {
                    String balloon_msg = "error";

                    if (Properties.Settings.Default.setLockerLock == true && msg.StartsWith("LOCKER"))
                    {
                        if(msg == "LOCKER_ERROR")
                        {
                            ShowBalloonAndScreenMsg("Locker Lock read ID failed.", ToolTipIcon.Error, false);
                            return;
                        }
                        else
                        {
                            // For example, "LOCKER:000000FF" becomes "000000FF", which is both
                            // shown and typed.
                            msg = msg.Remove(0, 7);

                            balloon_msg = String.Format("Locker Lock ID:{0}", msg);
                        }
                    }
                    else
                    {
                        // The @card placeholder in the translated text is replaced by the ID.
                        balloon_msg = Translations.CardWasSendToActiveWindow.Replace("@card", msg);
                    }

                    this.lstwMessages.Focus();
                    System.Threading.Thread.Sleep(10);

                    ShowBalloonAndScreenMsg(balloon_msg, ToolTipIcon.None, false);

                    // SendKeys.SendWait types the text into whichever window has focus and waits
                    // for it to be processed; characters such as + ^ % ~ ( ) { } have special
                    // meaning to SendKeys.
                    SendKeys.SendWait(msg);

                    // Enter takes precedence over Tab when both options are set.
                    if (Properties.Settings.Default.setSendEnter)
                    {
                        SendKeys.SendWait("{ENTER}");
                    }
                    else if (Properties.Settings.Default.setSendTab)
                    {
                        SendKeys.SendWait("{TAB}");
                    }
                }
                else
                {
                    // Without a central connection the card is ignored and only the error buzzer
                    // pattern sounds.
                    if (centralConnected == false)
                    {
                        reader.Buzzzz(6, 0, 1, 0, 1);
                        return;
                    }

                    // Cleared before the worker starts so ReaderThread stops polling at its next
                    // pass; the worker clears it again under token.
                    mCheckForCard = false;

                    ShowBalloonAndScreenMsg(Translations.CardWasSentToCentral.Replace("@card", msg), ToolTipIcon.Info, true);

                    m_centralWorker.WorkerReportsProgress = true;
                    // Removing before adding keeps each handler attached once, even though this
                    // path runs for every card; delegates of the same method on the same object
                    // compare equal.
                    m_centralWorker.DoWork -= new DoWorkEventHandler(m_centralWorker_DoWork);
                    m_centralWorker.DoWork += new DoWorkEventHandler(m_centralWorker_DoWork);
                    m_centralWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(m_centralWorker_RunWorkerCompleted);
                    m_centralWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_centralWorker_RunWorkerCompleted);
                    m_centralWorker.ProgressChanged -= new ProgressChangedEventHandler(m_centralWorker_ProgressChanged);
                    m_centralWorker.ProgressChanged += new ProgressChangedEventHandler(m_centralWorker_ProgressChanged);

                    // m_centralWorker_DoWork does not read CancellationPending, so a worker that
                    // is still busy stays busy, and the check below drops the new card.
                    if (m_centralWorker.IsBusy)
                    {
                        m_centralWorker.CancelAsync();
                    }

                    if (m_centralWorker.IsBusy)
                    {
                        mDebug("XXXXX>>>>>>>>>>>> ReaderMsg centralWorker is NOT busy !!!!!!!!!!!!!!!!!!!!!");
                        return;
                    }

                    // For this reader only the ID is passed; m_centralWorker_DoWork reads the full
                    // card from the reader under reader_token.
                    BGTaskStatus task = new BGTaskStatus();
                    task.Card = msg;
                    task.ReaderType = READER_TYPE_NEXUS;
                    m_centralWorker.RunWorkerAsync(task);
                }
            }
        }

        /// <summary>
        /// Same flow as ReaderMsg for the receiver, but it has no locker or upgrade words and no
        /// error buzz when central is not connected. The full card comes from erone.GetLastCard
        /// because the worker does not read the receiver.
        /// </summary>
        private void EroneMsg(string msg)
        {
            if (msg == "NO_READER")
            {
                ShowBalloonAndScreenMsg(Translations.EroneMissing, ToolTipIcon.Error, false);
                addNewMessage = false;
            }
            else if (msg == "READER")
            {
                ShowBalloonAndScreenMsg(Translations.EroneConnected, ToolTipIcon.None, false);
                addNewMessage = false;
            }
            else
            {
                addNewMessage = true;

                if (Properties.Settings.Default.setSendCardToApp)
                {
                    // Same typing sequence as ReaderMsg: list focus, 10 ms wait, balloon,
                    // SendKeys, then Enter or Tab.
                    this.lstwMessages.Focus();
                    System.Threading.Thread.Sleep(10);

                    ShowBalloonAndScreenMsg(Translations.CardWasSendToActiveWindow.Replace("@card", msg), ToolTipIcon.Info, false);

                    SendKeys.SendWait(msg);


                    if (Properties.Settings.Default.setSendEnter)
                    {
                        SendKeys.SendWait("{ENTER}");
                    }
                    else if (Properties.Settings.Default.setSendTab)
                    {
                        SendKeys.SendWait("{TAB}");
                    }
                }
                else
                {
                    if (centralConnected == false)
                    {
                        return;
                    }


                    // Pauses ReaderThread polling for the time of the central run, the same as
                    // ReaderMsg does.
                    mCheckForCard = false;

                    ShowBalloonAndScreenMsg(Translations.CardWasSentToCentral.Replace("@card", msg), ToolTipIcon.Info, true);

                    m_centralWorker.WorkerReportsProgress = true;
                    m_centralWorker.DoWork -= new DoWorkEventHandler(m_centralWorker_DoWork);
                    m_centralWorker.DoWork += new DoWorkEventHandler(m_centralWorker_DoWork);
                    m_centralWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(m_centralWorker_RunWorkerCompleted);
                    m_centralWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_centralWorker_RunWorkerCompleted);
                    m_centralWorker.ProgressChanged -= new ProgressChangedEventHandler(m_centralWorker_ProgressChanged);
                    m_centralWorker.ProgressChanged += new ProgressChangedEventHandler(m_centralWorker_ProgressChanged);

                    if (m_centralWorker.IsBusy)
                    {
                        m_centralWorker.CancelAsync();
                    }

                    if (m_centralWorker.IsBusy)
                    {
                        mDebug("XXXXX>>>>>>>>>>>> EroneMsg centralWorker is busy !!!!!!!!!!!!!!!!!!!!!");
                        return;
                    }

                    BGTaskStatus task = new BGTaskStatus();
                    task.Card = msg;
                    task.xCard = erone.GetLastCard();
                    task.ReaderType = READER_TYPE_ERONE;
                    m_centralWorker.RunWorkerAsync(task);
                }

            }

        }

        /// <summary>
        /// These type strings are passed to Connect and sent to central as the reader type of each
        /// card. m_centralWorker_DoWork compares with them to tell the two devices apart.
        /// </summary>
        public const string READER_TYPE_NEXUS = "USBDesktopReader";
        public const string READER_TYPE_ERONE = "USBEroneReceiver";

        private Central central = null;

        private void m_centralWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ShowBalloonAndScreenMsg(e.UserState as String, ToolTipIcon.Info, false);
        }

        /// <summary>
        /// Shared state of the desk reader: WndProc sets ARRIVAL or REMOVAL on the UI thread, and
        /// ReaderThread resolves them to OK or MISSING under reader_token.
        /// </summary>
        private int readerStatus = READER_MISSING;

        /// <summary>
        /// OK means the reader is connected and polled. REMOVAL and ARRIVAL are pending checks
        /// requested by WndProc. MISSING means no reader and no polling until the next arrival.
        /// </summary>
        private const int READER_OK = 0;
        private const int READER_REMOVAL = 1;
        private const int READER_ARRIVAL = 2;
        private const int READER_MISSING = 3;

        /// <summary>
        /// Processes one card. It checks the session, sends the card to central, maps the returned
        /// type, runs the reader operation, reports the result, and runs a second write and report
        /// when central asks for one. Each failure goes through ExitCardOperationWithError.
        /// </summary>
        private void m_centralWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BGTaskStatus task = (BGTaskStatus)e.Argument;
            BackgroundWorker worker = sender as BackgroundWorker;
            Dictionary<string, string> data = new Dictionary<string, string>();

            CentralStatus status = CentralStatus.NO_ERROR;
            ReaderStatus rstatus = ReaderStatus.OK;
            mDebug(">>>>>>>>>>>>>>> Starting Central WORKER");

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                mDebug("###### TIME ALL ###### START #############################");
                // swAll is a field so that ExitCardOperationWithError can log the total time of
                // the run that called it.
                swAll = Stopwatch.StartNew();

                task.Data = data;
                // Progress messages of this run replace the item at index 0;
                // m_centralWorker_RunWorkerCompleted sets addNewMessage back to true.
                addNewMessage = false;

                worker.ReportProgress(10, Translations.CardDataSentToCentral);

                lock (token)
                {
                    mCheckForCard = false;
                }

                // The desk reader's card is read under reader_token; a receiver card already came
                // with the task from EroneMsg.
                if (task.ReaderType == READER_TYPE_NEXUS)
                {
                    lock (reader_token)
                    {
                        task.xCard = reader.GetLastCard();
                    }
                }

                // central_token is held for the whole sequence, reader operations included, so two
                // card runs never overlap on central.
                lock (central_token)
                {
                    status = central.GetValidSession();
                    // An invalid session clears CheckSessionValid, which also stops ReaderThread's
                    // pings until a check succeeds again.
                    if(status == CentralStatus.INVALID_SESSION)
                    {
                        CheckSessionValid = false;
                    }

                    if (status != CentralStatus.NO_ERROR)
                    {
                        // With a central error status, ExitCardOperationWithError does not report
                        // a reader result to central.
                        ExitCardOperationWithError(e, task, status, ReaderStatus.OK);
                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 1 time:{0} ms", sw.Elapsed.TotalMilliseconds);
                        return;
                    }
                    else
                    {
                        CheckSessionValid = true;
                    }

                    Stopwatch swReader = Stopwatch.StartNew();

                    // Central fills data with the card's details, including IdDevType used below,
                    // and may update task.xCard through ref.
                    status = central.SendCardToCentral(task.ReaderType, ref task.xCard,
                        reader.ReaderFWVersion, ref data);

                    swReader.Stop();
                    mDebug("###### TIME ### SendCardToCentral time:{0} ms", swReader.Elapsed.TotalMilliseconds);

                    if (status != CentralStatus.NO_ERROR)
                    {
                        if (status == CentralStatus.USER_ACCOUNT_NOT_ACTIVATED)
                        {
                            mDebug("!!! DoWork Report Account not actived. Error:{0}", status.ToString());
                        }
                        else if (status == CentralStatus.USER_SUSPENDED)
                        {
                            mDebug("!!! DoWork Report Account suspended. Error:{0}", status.ToString());
                        }

                        // An unauthorized card changes the type shown in the error message; the
                        // run still ends with the central error.
                        if (status == CentralStatus.UNAUTHORIZED_CARD_USED)
                        {
                            task.TypeOfCard = CardType.DESFIRE_CSFE_WAS_IN_CENTRAL_AUTH_CARD;
                        }

                        mDebug("!!! DoWork Report card failed. Error:{0}", status.ToString());
                        ExitCardOperationWithError(e, task, status, ReaderStatus.OK);

                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 2 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                        return;
                    }

                    // GetCardType throws KeyNotFoundException when data lacks IdDevType; the catch
                    // below turns that into OTHER_ERROR.
                    task.TypeOfCard = GetCardType(data);

                    if (task.TypeOfCard == CardType.UNSUPPORTED_CARD)
                    {
                        mDebug("!!! DoWork - failed - unsupported card type");
                        // The central status is NO_ERROR here, so ExitCardOperationWithError
                        // reports UNDEFINED_CARD_TYPE_ERROR back to central.
                        ExitCardOperationWithError(e, task, status, ReaderStatus.UNDEFINED_CARD_TYPE_ERROR);
                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 3 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                        return;
                    }

                    if (task.TypeOfCard == CardType.UNKNOWN_CARD)
                    {
                        mDebug("!!! DoWork - failed - unknown card type");
                        // rstatus is still OK, so OK is reported to central, and the completion
                        // handler shows the unknown-card warning and the error buzzer pattern.
                        ExitCardOperationWithError(e, task, status, rstatus);
                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 4 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                        return;
                    }

                    // PRO_REMOTE on any device, or a deleted or lost card on a prox reader or the
                    // receiver, is only reported to central as OK; no reader operation runs.
                    if (task.TypeOfCard == CardType.PRO_REMOTE ||
                        ((task.TypeOfCard == CardType.DELETED_CARD || task.TypeOfCard == CardType.LOST_CARD) &&
                        (reader.IsProxReader || task.ReaderType == READER_TYPE_ERONE)))
                    {
                        mDebug("!!! Read/Write On Prox/Erone not possible. CardType {0}", task.TypeOfCard.ToString());

                        {
                            Stopwatch sw1 = System.Diagnostics.Stopwatch.StartNew();

                            status = central.SendCardResultToCentral(task.ReaderType,
                                task.xCard, reader.ReaderFWVersion,
                                (int)ReaderStatus.OK, ref data);

                            sw1.Stop();
                            mDebug("###### TIME ###### Erone/Prox report result; time:{0} ms", sw1.Elapsed.TotalMilliseconds);


                            task.CentralResponse = status;
                            task.ReaderResponse = ReaderStatus.OK;

                            e.Result = task;

                            lock (token)
                            {
                                mCheckForCard = true;
                            }

                            sw.Stop();
                            mDebug("###### TIME ALL ###### Exit Erone/Prox report result; time:{0} ms", sw.Elapsed.TotalMilliseconds);

                            return;
                        }

                    }

                    // Every other card type from a prox reader or the receiver is rejected,
                    // because the steps below need read/write access through the desk reader.
                    if (reader.IsProxReader || task.ReaderType == READER_TYPE_ERONE)
                    {
                        mDebug("!!! ERROR: Card not supported. CardType {0}", task.TypeOfCard.ToString());

                        ExitCardOperationWithError(e, task, status, ReaderStatus.UNDEFINED_CARD_TYPE_ERROR);
                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 6 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                        return;

                    }

                    mDebug("!!! DoWork - report progress...");
                    worker.ReportProgress(20, Translations.ProcessingCard.Replace("@card", CardTypeDescription.ToString(task.TypeOfCard)));

                    // Code segment - only editable when status not OK (center repond))
                    if (task.TypeOfCard == CardType.CONFIGURATION_CARD && settingsForm != null && settingsForm.Visible == true)
                    {
                        if (!Properties.Settings.Default.CodeSegmentEnabled && task.Data.ContainsKey("WriteBuffer2"))
                        {
                            mDebug(" CONFIGURATION_CARD data received Projet");

                            if (task.Data.ContainsKey("ProjectName"))
                                Properties.Settings.Default.CodeSegmentName = task.Data["ProjectName"];
                            else
                                Properties.Settings.Default.CodeSegmentName = "No project name";

                            if (task.Data.ContainsKey("AuthKeys"))
                                Properties.Settings.Default.CodeSegmentKey = task.Data["AuthKeys"];
                            else
                                Properties.Settings.Default.CodeSegmentKey = "";

                            if (task.Data.ContainsKey("WriteBuffer2"))
                                Properties.Settings.Default.CodeSegmentBuffer = task.Data["WriteBuffer2"];
                            else
                                Properties.Settings.Default.CodeSegmentBuffer = "";

                            // File IDs are reset to 3 (Classic) and 6 (DESFire) for every
                            // configuration card.
                            Properties.Settings.Default.CodeSegmentFileIDClassic = 3;
                            Properties.Settings.Default.CodeSegmentFileIDDESFire = 6;

                            Properties.Settings.Default.CodeSegmentDate = DateTime.Now.ToString();
                            Properties.Settings.Default.CodeSegmentStatus = "new";
                            Properties.Settings.Default.Save();

                            mDebug("!!!!!!! CONFIGURATION_CARD data received Projet {0}, data: {1}", Properties.Settings.Default.CodeSegmentName,
                                Properties.Settings.Default.CodeSegmentDate);

                            // Invoke runs ReaderMsg on the UI thread, which refreshes the settings
                            // window label.
                            this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPDATE_OFFLINE_SEGMENT" });

                        }
                        else if (!Properties.Settings.Default.CodeSegmentEnabled)
                        {
                            Properties.Settings.Default.CodeSegmentName = "No project name";
                            Properties.Settings.Default.CodeSegmentKey = "";
                            Properties.Settings.Default.CodeSegmentBuffer = "";

                            Properties.Settings.Default.CodeSegmentStatus = "no panding operation";

                            this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPDATE_OFFLINE_SEGMENT" });
                        }
                    }

                    Stopwatch swReaderInternal = System.Diagnostics.Stopwatch.StartNew();

                    // The first reader operation uses the data returned by central together with
                    // the key list.
                    rstatus = reader.CardOperation(task.TypeOfCard, data, xKeys, task.xCard);

                    swReaderInternal.Stop();
                    mDebug("###### TIME ###### Reader Card Operation time:{0} ms", swReaderInternal.Elapsed.TotalMilliseconds);

                    if (rstatus != ReaderStatus.OK)
                    {
                        ExitCardOperationWithError(e, task, status, rstatus);

                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 7 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                        return;
                    }

                    mDebug("Sending 1st response to central");

                    // A non-empty User value replaces the card type in the success message for
                    // user and lost cards.
                    if (data.ContainsKey("User") && data["User"] != "")
                    {
                        task.User = data["User"];
                    }
                    else
                    {
                        task.User = "";
                    }

                    if (rstatus == ReaderStatus.OK &&
                        task.TypeOfCard == CardType.CONFIGURATION_CARD && settingsForm != null && settingsForm.Visible == true)
                    {
                        mDebug("!!!!!!!!!!!!!!!!! DEBUG update code segment, central worker !!!!!!!!!!");

                        // Status "new" becomes "OK" only after the configuration card operation
                        // succeeded, and the label is refreshed again.
                        if (Properties.Settings.Default.CodeSegmentStatus == "new")
                        {
                            Properties.Settings.Default.CodeSegmentStatus = "OK";
                            Properties.Settings.Default.Save();

                            this.Invoke(new ReaderDelegate(this.ReaderMsg), new object[] { "UPDATE_OFFLINE_SEGMENT" });
                        }
                    }

                    Stopwatch swReader1 = System.Diagnostics.Stopwatch.StartNew();

                    {
                        // The first result report. Central may answer with a WriteAddress in data,
                        // which asks for a second write.
                        status = central.SendCardResultToCentral(task.ReaderType,
                            task.xCard, reader.ReaderFWVersion,
                            (int)rstatus, ref data);
                    }

                    swReader1.Stop();
                    mDebug("###### TIME ###### Reader Card Operation time:{0} ms", swReader1.Elapsed.TotalMilliseconds);

                    if (status != CentralStatus.NO_ERROR)
                    {
                        ExitCardOperationWithError(e, task, status, rstatus);

                        sw.Stop();
                        mDebug("###### TIME ALL ###### Exit ERROR 8 time:{0} ms", sw.Elapsed.TotalMilliseconds);
                        
                        return;
                    }

                    // A second pass runs when WriteAddress is present and not "-1", and never for
                    // the receiver; it repeats the reader operation and the report with the
                    // updated data.
                    if(data.ContainsKey("WriteAddress")  && data["WriteAddress"] != "-1" && task.ReaderType != READER_TYPE_ERONE )
                    {
                        Stopwatch sw3 = System.Diagnostics.Stopwatch.StartNew();

                        rstatus = reader.CardOperation(task.TypeOfCard, data, xKeys, task.xCard);

                        sw3.Stop();
                        mDebug("###### TIME ###### Reader Card Operation 2 time:{0} ms", sw3.Elapsed.TotalMilliseconds);

                        if (rstatus != ReaderStatus.OK)
                        {
                            ExitCardOperationWithError(e, task, status, rstatus);

                            sw.Stop();
                            mDebug("###### TIME ALL ###### Exit ERROR 8 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                            return;
                        }

                        mDebug("Sending 2nd response to central ...");

                        Stopwatch sw2 = System.Diagnostics.Stopwatch.StartNew();

                        status = central.SendCardResultToCentral(task.ReaderType,
                            task.xCard, reader.ReaderFWVersion,
                            (int)rstatus, ref data);

                        sw2.Stop();
                        mDebug("###### TIME ###### Send result to central 2 time:{0} ms", sw2.Elapsed.TotalMilliseconds);

                        if (status != CentralStatus.NO_ERROR)
                        {
                            ExitCardOperationWithError(e, task, status, rstatus);

                            sw.Stop();
                            mDebug("###### TIME ALL ###### Exit ERROR 9 time:{0} ms", sw.Elapsed.TotalMilliseconds);

                            return;
                        }
                    }

                    // Success: the result is set and polling is enabled again here, because
                    // ExitCardOperationWithError is not called on this path.
                    task.CentralResponse = status;
                    task.ReaderResponse = rstatus;

                    e.Result = task;

                    lock (token)
                    {
                        mCheckForCard = true;
                    }

                    sw.Stop();
                    mDebug("###### TIME ALL ### Exit time:{0} ms", sw.Elapsed.TotalMilliseconds);

                    return;


                }






            }
            catch (Exception )
            {
                // Any exception ends with OTHER_ERROR and the last central status; if that status
                // was NO_ERROR, the error is reported to central.
                ExitCardOperationWithError(e, task, status, ReaderStatus.OTHER_ERROR);

                sw.Stop();
                mDebug("###### TIME ALL ### Exit EXCEPTION time:{0} ms", sw.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Stops the total timer, reports the reader status to central only when the central status
        /// is NO_ERROR, stores both statuses in e.Result and enables card polling again.
        /// </summary>
        private void ExitCardOperationWithError(DoWorkEventArgs e, BGTaskStatus task, CentralStatus status, ReaderStatus rstatus )
        {
            if (swAll.IsRunning)
            {
                swAll.Stop();
            }
            mDebug("<<<<<<<<<<<<<<<<  Exiting card operation with errors: {0}, {1}, time needed {2} ms", status.ToString(), rstatus.ToString(), swAll.Elapsed.TotalMilliseconds);

            if (status == CentralStatus.NO_ERROR)
            {
                Dictionary<string, string> data = task.Data;
                central.SendCardResultToCentral(task.ReaderType, task.xCard, reader.ReaderFWVersion, (int)rstatus, ref data);
            }

            task.CentralResponse = status;
            task.ReaderResponse = rstatus;

            e.Result = task;

            lock (token)
            {
                mCheckForCard = true;
            }
        }
        /// <summary>
        /// Total-time stopwatch; it is created at the start of each m_centralWorker_DoWork try
        /// block, before any call that can reach ExitCardOperationWithError.
        /// </summary>
        Stopwatch swAll;

        /// <summary>
        /// Maps central's IdDevType text to a CardType by exact, case-sensitive match. For example,
        /// "UNAUTHORIZED CARD" maps to DESFIRE_CSFE_WAS_IN_CENTRAL_AUTH_CARD, and any unlisted text
        /// maps to UNSUPPORTED_CARD.
        /// </summary>
        private static CardType GetCardType(Dictionary<string, string> data)
        {
            CardType result = CardType.UNKNOWN_CARD;


            switch (data["IdDevType"])
            {
                case "UNKNOWN CARD":
                    result = CardType.UNKNOWN_CARD;
                    break;
                case "USER CARD":
                    result = CardType.USER_CARD;
                    break;
                case "FORMAT CARD":
                    result = CardType.FORMAT_CARD;
                    break;
                case "CONFIGURATION CARD":
                    result = CardType.CONFIGURATION_CARD;
                    break;
                case "BLACKLIST CARD":
                    result = CardType.BLACKLIST_CARD;
                    break;
                case "EVENTS CARD":
                    result = CardType.EVENTS_CARD;
                    break;
                case "PROGRAMMING CARD":
                    result = CardType.PROGRAMMING_CARD;
                    break;
                case "DISASSEMBLY CARD":
                    result = CardType.DISASSEMBLY_CARD;
                    break;
                case "BATTERY CARD":
                    result = CardType.BATTERY_CARD;
                    break;
                case "DELETED CARD":
                    result = CardType.DELETED_CARD;
                    break;
                case "LOST CARD":
                    result = CardType.LOST_CARD;
                    break;
                case "PHONE NUMBER":
                    result = CardType.PHONE_NUMBER;
                    break;
                case "AUTHORIZATION CARD":
                    result = CardType.AUTHORIZATION_CARD;
                    break;
                case "UNAUTHORIZED CARD":
                    result = CardType.DESFIRE_CSFE_WAS_IN_CENTRAL_AUTH_CARD;
                    break;
                case "PRO REMOTE":
                    result = CardType.PRO_REMOTE;
                    break;
                case "TYPE_MOBILE_TOKEN":
                    result = CardType.MOBILE_CARD;
                    break;
                case "TYPE_UNK_MOBILE_TOKEN":
                    result = CardType.MOBILE_CARD_UNKNOWN;
                    break;

                case "TOKEN_PROCCESSED":
                    result = CardType.TOC_WAS_USED;
                    break;
                case "MIFARE CLASSIC":
                    result = CardType.MIFARE_CLASSIC_CARD;
                    break;



                case "DISABLED TYPE":
                    result = CardType.DISABLED_TYPE;
                    break;
                default:
                    result = CardType.UNSUPPORTED_CARD;
                    break;
            }

            return result;

        }

        private void m_centralWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is always set by m_centralWorker_DoWork, through
            // ExitCardOperationWithError or its success path.
            BGTaskStatus task = (BGTaskStatus)e.Result;

            // 2300 ms normally and 6000 ms after an authorization card; the value is used only as
            // the timer delay at the end.
            int waitTime = 2300;

            // The reader thread may wait for this thread while it holds the reader: its messages
            // are handled until the reader is free.
            while (!Monitor.TryEnter(reader_token, 50))
            {
                Application.DoEvents();
            }
            // Monitor.Exit in finally releases reader_token on every path after TryEnter
            // succeeded.
            try
            {
                // Four outcomes: both OK shows the card; a central error with reader OK shows the
                // central error; central OK with a reader error shows the reader error; both
                // failed shows the central error. Every failure uses the same error buzzer
                // pattern.
                if (task.CentralResponse == CentralStatus.NO_ERROR && task.ReaderResponse == ReaderStatus.OK)
                {
                    if (task.TypeOfCard == CardType.UNKNOWN_CARD)
                    {
                        ShowBalloonAndScreenMsg(CardTypeDescription.ToString(CardType.UNKNOWN_CARD) + " (" + task.xCard.UID + ")",
                            ToolTipIcon.Warning, false);
                        reader.Buzzzz(6, 0, 1, 0, 1);
                    }
                    else
                    {
                        String info_msg = CardTypeDescription.ToString(task.TypeOfCard) + " (" + task.xCard.UID + ")";

                        // For example, a user card with User "Ann" and UID "04A1" shows "Ann
                        // (04A1)" instead of the card type.
                        if (task.User != "" && task.User != null)
                        {
                            if (task.TypeOfCard == CardType.USER_CARD ||
                                task.TypeOfCard == CardType.LOST_CARD)
                            {
                                info_msg = task.User + " (" + task.xCard.UID + ")";
                            }
                        }

                        ShowBalloonAndScreenMsg(info_msg, ToolTipIcon.None, false);

                        if (task.TypeOfCard == CardType.AUTHORIZATION_CARD)
                        {
                            reader.Buzzzz(1, 9, 6, 0, 6);
                            waitTime = 6000;
                        }
                        else
                        {
                            reader.Buzzzz(4, 4, 4, 0, 3);
                        }
                    }
                }
                else if (task.CentralResponse != CentralStatus.NO_ERROR && task.ReaderResponse == ReaderStatus.OK)
                {
                    String text = Translations.ErrorProcessing.Replace("@card", CardTypeDescription.ToString(task.TypeOfCard)).Replace("@error", CentralErrorsDescription.ToString(task.CentralResponse));

                    // A disabled-user mobile token is shown as a warning, and
                    // MOBILE_TOKENS_CANNOT_BE_CREATED replaces the text with a reader-upgrade
                    // notice.
                    if(task.CentralResponse == CentralStatus.CANNOT_ADD_MOBILE_TOKEN_FOR_DISABLED_USER)
                    {
                        ShowBalloonAndScreenMsg(text, ToolTipIcon.Warning, false);
                    }
                    else if (task.CentralResponse == CentralStatus.MOBILE_TOKENS_CANNOT_BE_CREATED)
                    {
                        text = Translations.ReaderUpgradeRequired;
                        ShowBalloonAndScreenMsg(text, ToolTipIcon.Error, false);
                    }
                    else
                    {
                        ShowBalloonAndScreenMsg(text, ToolTipIcon.Error, false);
                    }

                    reader.Buzzzz(6, 0, 1, 0, 1);
                }
                else if (task.CentralResponse == CentralStatus.NO_ERROR && task.ReaderResponse != ReaderStatus.OK)
                {
                    String text = Translations.ErrorProcessing.Replace("@card", CardTypeDescription.ToString(task.TypeOfCard)).Replace("@error", ReaderStatusDescription.ToString(task.ReaderResponse));
                    ShowBalloonAndScreenMsg(text, ToolTipIcon.Error, false);
                    reader.Buzzzz(6, 0, 1, 0, 1);
                }
                else
                {
                    String text = Translations.ErrorProcessing.Replace("@card", CardTypeDescription.ToString(task.TypeOfCard)).Replace("@error", CentralErrorsDescription.ToString(task.CentralResponse));
                    ShowBalloonAndScreenMsg(text, ToolTipIcon.Error, false);

                    reader.Buzzzz(6, 0, 1, 0, 1);
                }

                // Polling and normal list growth are restored here as well, after the result has
                // been shown.
                addNewMessage = true;
                mCheckForCard = true;
                Thread.Sleep(100);

                DesktopReaderLibrary.EasyTimer.SetTimeout(() =>
                {
                }, waitTime);

            }
            finally
            {
                Monitor.Exit(reader_token);
            }
        }

        /// <summary>
        /// Shows a balloon when notifications are on, the window is hidden or overrideVisibility is
        /// set, msg differs from the last balloon and skipBallon is false. The message is always
        /// added to the list, and the calling thread waits 100 ms.
        /// </summary>
        private void ShowBalloonAndScreenMsg(String msg, ToolTipIcon icon, bool skipBallon)
        {
            int imageIndex = 0;


            if (Properties.Settings.Default.setShowNotification &&
                (this.Visible == false || overrideVisibility == true) &&
                lastMsg != msg && skipBallon == false)
            {
                // The tray icon is hidden and shown again, with a 100 ms wait, before the balloon
                // is shown.
                notifyIcon1.Visible = false;
                notifyIcon1.Visible = true;
                System.Threading.Thread.Sleep(100);

                if (icon == ToolTipIcon.None)
                {
                    // ToolTipIcon.None shows as an Info balloon, but the list entry gets the OK
                    // image.
                    notifyIcon1.ShowBalloonTip(1, Translations.AppName, msg, ToolTipIcon.Info);
                }
                else
                {
                    notifyIcon1.ShowBalloonTip(1, Translations.AppName, msg, icon);
                }

                lastMsg = msg;
            }
            else
            {
                mDebug("No ballon !!!!! msg is {0}, visible is {1} and settings are {2}", msg, this.Visible, Properties.Settings.Default.setShowNotification);
            }

            // The imageIndex values follow the designer's image list order: 0 warn, 1 error, 2 ok,
            // 3 info. Error and warning messages are also written to the log at their level.
            switch (icon)
            {
                case ToolTipIcon.Info:
                    imageIndex = 3;
                    break;
                case ToolTipIcon.Error:
                    imageIndex = 1;
                    Error("{0}", msg);
                    break;
                case ToolTipIcon.None:
                    imageIndex = 2;
                    mDebug("{0}", msg);
                    break;
                case ToolTipIcon.Warning:
                    imageIndex = 0;
                    Warn("{0}", msg);
                    break;
                default:
                    imageIndex = 1;
                    break;
            }

            AddMessageToList(msg, "", imageIndex);

            Thread.Sleep(100);
        }

        /// <summary>
        /// Builds a three-column item: the title with an optional description in parentheses, the
        /// local time in "G" format and a millisecond count. The list is then sorted with
        /// ListViewItemComparer and kept at no more than six items.
        /// </summary>
        private void AddMessageToList(String title, String description, int icon)
        {
            String[] columns = new String[3];
            columns[0] = title;

            if (description.Length > 0)
            {
                columns[0] = title + " (" + description + ")";
            }

            columns[1] = DateTime.Now.ToString("G");

            // The milliseconds since DateTime's zero point, stored as text in the third column.
            columns[2] = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond).ToString();

            try
            {
                lstwMessages.BeginUpdate();

                ListViewItem item = new ListViewItem(columns, icon);

                // When addNewMessage is false, the item at index 0 is removed first, so the new
                // item replaces it instead of growing the list.
                if (lstwMessages.Items.Count > 0 && addNewMessage == false)
                {
                    lstwMessages.Items.RemoveAt(0);
                }


                lstwMessages.Items.Add(item);

                //create an instance  
                lstwMessages.ListViewItemSorter = new ListViewItemComparer();
                //calling sort for the view  
                lstwMessages.Sort();

                // For example, six items plus a new one make seven; after sorting, the item at
                // index 6 is removed.
                if (lstwMessages.Items.Count > 6)
                {
                    lstwMessages.Items.RemoveAt(6);
                }

                lstwMessages.EndUpdate();
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The window hides and minimizes as soon as it loses activation, so it behaves like a
        /// popup from the tray.
        /// </summary>
        private void MainWindow_Deactivate(object sender, EventArgs e)
        {
            this.Visible = false;
            this.WindowState = FormWindowState.Minimized;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.Visible = false;
            this.WindowState = FormWindowState.Minimized;
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// A tray click shows the window, hides and shows the tray icon, and clears
        /// overrideVisibility.
        /// </summary>
        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            showMainWindow();

            notifyIcon1.Visible = false;
            notifyIcon1.Visible = true;

            overrideVisibility = false;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            StopReaderThread();
            reader.Disconnect();

            StopEroneReceiverThread();
            erone.Disconnect();

            Application.Exit();

            notifyIcon1.Visible = false;
            notifyIcon1 = null;
        }

        /// <summary>
        /// Exits without the thread joins that llExit performs; both polling threads are background
        /// threads and end with the process.
        /// </summary>
        private void menuItem1_Click(object Sender, EventArgs e)
        {
            Application.Exit();
        }

        private void menuItemSettings_Click(object Sender, EventArgs e)
        {
            showSettingsDialog();
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            showSettingsDialog();
        }

        /// <summary>
        /// If the settings window is open, it is activated instead of the main window. Otherwise
        /// the main window is restored to 300x320 and placed 10 px from the bottom-right corner of
        /// the primary working area.
        /// </summary>
        private void showMainWindow()
        {
            if (settingsForm != null && settingsForm.Visible)
            {
                Info("Activating Settings window");
                settingsForm.Activate();
                return;
            }

            if (this.WindowState != FormWindowState.Normal || !this.Visible)
            {
                Info("Showing Main window");
                this.WindowState = FormWindowState.Normal;
                this.Left = (Screen.PrimaryScreen.WorkingArea.Right - 300 - 10);
                this.Top = (Screen.PrimaryScreen.WorkingArea.Bottom - 320 - 10);
                this.Width = 300;
                this.Height = 320;

                this.Visible = true;

                this.WindowState = FormWindowState.Normal;
                Activate();
            }
        }

        /// <summary>
        /// Hides the main window, then creates the settings window on first use and shows or
        /// activates it. The prox state is passed so that the central option can be disabled; with
        /// no reader yet it counts as not prox.
        /// </summary>
        private void showSettingsDialog()
        {
            this.Visible = false;
            this.WindowState = FormWindowState.Minimized;

            if (settingsForm == null)
            {
                settingsForm = new Settings();
                settingsForm.CancelButton = settingsForm.btnCancel;
                settingsForm.VisibleChanged += settingsForm_VisibleChanged;

            }

            if (settingsForm.Visible)
            {
                Info("Activating Settings window");
                settingsForm.Activate();
            }
            else
            {
                Info("Showing Settings window");
                settingsForm.Center();

                // DisableConnectToCentralOption receives false while reader is still null, before
                // MainWindow_Load has run.
                settingsForm.DisableConnectToCentralOption((reader != null) ? reader.IsProxReader : false);

                Thread.Sleep(10);
                settingsForm.LabelReaderVersion_update();

                settingsForm.Visible = true;

                settingsForm.Activate();
            }


        }


        /// <summary>
        /// When the settings window closes, central mode with incomplete settings shows the warning
        /// again, and send-to-app mode hides the central link.
        /// </summary>
        private void settingsForm_VisibleChanged(object sender, EventArgs e)
        {
            mDebug("Settings form is visible {0}", settingsForm.Visible);

            if (settingsForm.Visible == false)
            {
                if (settingsForm.Visible == false && !Properties.Settings.Default.setSendCardToApp && !CheckCentralSettings())
                {
                    ShowIncompleteCentralSettingsPopup();
                }
                if (settingsForm.Visible == false && Properties.Settings.Default.setSendCardToApp)
                {
                    this.llCentral.Visible = false;
                }
            }
        }

        private void llSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            showSettingsDialog();
        }

        /// <summary>
        /// Clears both loop flags and waits for each thread while pumping messages. The threads
        /// call Invoke onto this UI thread, so a plain Join could wait forever on a thread that is
        /// blocked in Invoke.
        /// </summary>
        private void llExit_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            running = false;
            EroneThreadRunning = false;

            if (cardCheckerThread != null)
            {
                while (!cardCheckerThread.Join(50))
                {
                    Application.DoEvents();
                }
            }

            if (EroneThread != null)
            {
                while (!EroneThread.Join(50))
                {
                    Application.DoEvents();
                }
            }


            Application.Exit();

        }

        /// <summary>
        /// Any selection is undone at once, so list items never stay highlighted.
        /// </summary>
        private void lstwMessages_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (e.IsSelected)
            {
                e.Item.Selected = false;
            }
        }

        private void llCentral_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (Properties.Settings.Default.setServerAddress == "")
            {
                return;
            }

            String serverAddr = Properties.Settings.Default.setServerAddress;

            if (serverAddr.IndexOf("http://") >= 0 || serverAddr.IndexOf("https://") >= 0)
            {
                Process.Start(serverAddr);
            }
            else
            {
                Process.Start("http://" + serverAddr);
            }
        }

        private void llSettings_VisibleChanged(object sender, EventArgs e)
        {
            mDebug("Window is {0}", this.Visible);
        }

        /// <summary>
        /// When false, the next AddMessageToList call replaces the item at index 0; it is set by
        /// the progress handlers and by ReaderMsg and EroneMsg.
        /// </summary>
        private bool addNewMessage = true;

        private void MainWindow_Leave(object sender, EventArgs e)
        {
            mDebug("Window leave");
        }

        /// <summary>
        /// Opens the log file with its associated program; any failure to start it is ignored.
        /// </summary>
        private void llLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("c:/tmp/usbdesktopreader.log");
            }
            catch ( Exception)
            {
            }
        }

        private static void RestartApp()
        {
            Process.Start(Application.ExecutablePath, "--forcestart");
            Application.Exit();
        }

        private void lstwMessages_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Receiver state with the same four codes as readerStatus. WndProc sets ARRIVAL or
        /// REMOVAL, and EroneReceiverThread resolves them to OK or MISSING.
        /// </summary>
        private int eroneStatus = READER_MISSING;

        #region Windows Form Designer generated code

        /// <summary>
        /// Container that owns the tray icon and the image list; Dispose releases it together with
        /// the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.LinkLabel llExit;
        private System.Windows.Forms.LinkLabel llSettings;
        private System.Windows.Forms.ImageList icons;
        private System.Windows.Forms.ListView lstwMessages;
        private System.Windows.Forms.ColumnHeader Title;
        private System.Windows.Forms.ColumnHeader Description;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.LinkLabel llCentral;
        private System.Windows.Forms.NotifyIcon notifyIcon1;

        /// <summary>
        /// Disposes the designer container only for explicit disposal, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a fixed 298x318 borderless form without a taskbar button, a tiled
        /// message list using the four-image list, and a bottom panel with the settings, central
        /// and exit links.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.llCentral = new System.Windows.Forms.LinkLabel();
            this.llSettings = new System.Windows.Forms.LinkLabel();
            this.llExit = new System.Windows.Forms.LinkLabel();
            this.icons = new System.Windows.Forms.ImageList(this.components);
            this.lstwMessages = new System.Windows.Forms.ListView();
            this.Title = new System.Windows.Forms.ColumnHeader();
            this.Description = new System.Windows.Forms.ColumnHeader();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Desktop reader";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.BalloonTipClicked += new System.EventHandler(this.notifyIcon1_BalloonTipClicked);
            this.notifyIcon1.Click += new System.EventHandler(this.notifyIcon1_Click);
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.panel1.Controls.Add(this.llCentral);
            this.panel1.Controls.Add(this.llSettings);
            this.panel1.Controls.Add(this.llExit);
            this.panel1.Location = new System.Drawing.Point(0, 273);
            this.panel1.Margin = new System.Windows.Forms.Padding(0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(291, 30);
            this.panel1.TabIndex = 4;
            // 
            // llCentral
            // 
            this.llCentral.ActiveLinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llCentral.AutoSize = true;
            this.llCentral.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.llCentral.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.llCentral.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.llCentral.LinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llCentral.Location = new System.Drawing.Point(75, 4);
            this.llCentral.Name = "llCentral";
            this.llCentral.Padding = new System.Windows.Forms.Padding(3);
            this.llCentral.Size = new System.Drawing.Size(84, 22);
            this.llCentral.TabIndex = 3;
            this.llCentral.TabStop = true;
            this.llCentral.Text = "Open Nova";
            this.llCentral.Visible = false;
            this.llCentral.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llCentral_LinkClicked);
            // 
            // llSettings
            // 
            this.llSettings.ActiveLinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llSettings.AutoSize = true;
            this.llSettings.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.llSettings.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.llSettings.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.llSettings.LinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llSettings.Location = new System.Drawing.Point(3, 4);
            this.llSettings.Name = "llSettings";
            this.llSettings.Padding = new System.Windows.Forms.Padding(3);
            this.llSettings.Size = new System.Drawing.Size(65, 22);
            this.llSettings.TabIndex = 2;
            this.llSettings.TabStop = true;
            this.llSettings.Text = "Settings";
            this.llSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llSettings_LinkClicked);
            this.llSettings.VisibleChanged += new System.EventHandler(this.llSettings_VisibleChanged);
            // 
            // llExit
            // 
            this.llExit.ActiveLinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llExit.AutoSize = true;
            this.llExit.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.llExit.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.llExit.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.llExit.LinkColor = System.Drawing.Color.FromArgb(48, 148, 194);
            this.llExit.Location = new System.Drawing.Point(243, 4);
            this.llExit.Name = "llExit";
            this.llExit.Padding = new System.Windows.Forms.Padding(3);
            this.llExit.Size = new System.Drawing.Size(38, 22);
            this.llExit.TabIndex = 0;
            this.llExit.TabStop = true;
            this.llExit.Text = "Exit";
            this.llExit.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llExit_LinkClicked);
            // 
            // icons
            // 
            this.icons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("icons.ImageStream")));
            this.icons.TransparentColor = System.Drawing.Color.Transparent;
            this.icons.Images.SetKeyName(0, "icon-warn-48.png");
            this.icons.Images.SetKeyName(1, "icon-error-48.png");
            this.icons.Images.SetKeyName(2, "icon-ok-48.png");
            this.icons.Images.SetKeyName(3, "icon-info-48.png");
            // 
            // lstwMessages
            // 
            this.lstwMessages.AutoArrange = false;
            this.lstwMessages.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lstwMessages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.Title,
            this.Description});
            this.lstwMessages.HideSelection = false;
            this.lstwMessages.LargeImageList = this.icons;
            this.lstwMessages.Location = new System.Drawing.Point(9, 5);
            this.lstwMessages.Name = "lstwMessages";
            this.lstwMessages.Size = new System.Drawing.Size(275, 269);
            this.lstwMessages.TabIndex = 5;
            this.lstwMessages.TileSize = new System.Drawing.Size(255, 41);
            this.lstwMessages.UseCompatibleStateImageBehavior = false;
            this.lstwMessages.View = System.Windows.Forms.View.Tile;
            this.lstwMessages.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lstwMessages_ItemSelectionChanged);
            this.lstwMessages.SelectedIndexChanged += new System.EventHandler(this.lstwMessages_SelectedIndexChanged);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(285, 274);
            this.panel2.TabIndex = 6;
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(282, 302);
            this.ControlBox = false;
            this.Controls.Add(this.lstwMessages);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(298, 318);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(298, 318);
            this.Name = "MainWindow";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Deactivate += new System.EventHandler(this.MainWindow_Deactivate);
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.Leave += new System.EventHandler(this.MainWindow_Leave);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
