namespace DesktopReader.Properties
{
    /// <summary>
    /// The program's user settings, saved per user by Save().
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string setServerAddress
        {
            get
            {
                return ((string)(this["setServerAddress"]));
            }
            set
            {
                this["setServerAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string setUsername
        {
            get
            {
                return ((string)(this["setUsername"]));
            }
            set
            {
                this["setUsername"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string setPassword
        {
            get
            {
                return ((string)(this["setPassword"]));
            }
            set
            {
                this["setPassword"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool setSendCardToApp
        {
            get
            {
                return ((bool)(this["setSendCardToApp"]));
            }
            set
            {
                this["setSendCardToApp"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool setSendEnter
        {
            get
            {
                return ((bool)(this["setSendEnter"]));
            }
            set
            {
                this["setSendEnter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool setSendTab
        {
            get
            {
                return ((bool)(this["setSendTab"]));
            }
            set
            {
                this["setSendTab"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool setShowNotification
        {
            get
            {
                return ((bool)(this["setShowNotification"]));
            }
            set
            {
                this["setShowNotification"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool setLockerLock
        {
            get
            {
                return ((bool)(this["setLockerLock"]));
            }
            set
            {
                this["setLockerLock"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CodeSegmentEnabled
        {
            get
            {
                return ((bool)(this["CodeSegmentEnabled"]));
            }
            set
            {
                this["CodeSegmentEnabled"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CodeSegmentName
        {
            get
            {
                return ((string)(this["CodeSegmentName"]));
            }
            set
            {
                this["CodeSegmentName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CodeSegmentDate
        {
            get
            {
                return ((string)(this["CodeSegmentDate"]));
            }
            set
            {
                this["CodeSegmentDate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CodeSegmentKey
        {
            get
            {
                return ((string)(this["CodeSegmentKey"]));
            }
            set
            {
                this["CodeSegmentKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CodeSegmentBuffer
        {
            get
            {
                return ((string)(this["CodeSegmentBuffer"]));
            }
            set
            {
                this["CodeSegmentBuffer"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int CodeSegmentFileIDClassic
        {
            get
            {
                return ((int)(this["CodeSegmentFileIDClassic"]));
            }
            set
            {
                this["CodeSegmentFileIDClassic"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("6")]
        public int CodeSegmentFileIDDESFire
        {
            get
            {
                return ((int)(this["CodeSegmentFileIDDESFire"]));
            }
            set
            {
                this["CodeSegmentFileIDDESFire"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CodeSegmentStatus
        {
            get
            {
                return ((string)(this["CodeSegmentStatus"]));
            }
            set
            {
                this["CodeSegmentStatus"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public string ReaderFirmware
        {
            get
            {
                return ((string)(this["ReaderFirmware"]));
            }
            set
            {
                this["ReaderFirmware"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpgradeBin
        {
            get
            {
                return ((string)(this["UpgradeBin"]));
            }
            set
            {
                this["UpgradeBin"] = value;
            }
        }
    }
}
