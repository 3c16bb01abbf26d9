using System.Configuration;

namespace NorriRix.Properties
{
    /// <summary>
    /// The user-scoped settings that <see cref="NorriRix.Settings"/> reads and writes, stored per
    /// Windows user.
    /// </summary>
    internal sealed class AppSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Whether stored passwords are encrypted for the current Windows user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EncryptPasswords
        {
            get { return (bool)this["EncryptPasswords"]; }
            set { this["EncryptPasswords"] = value; }
        }

        /// <summary>
        /// Log level from 0 (off) to 5; 4 (Verbose) also writes the permission diagnostics file.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public int LoggingLevel
        {
            get { return (int)this["LoggingLevel"]; }
            set { this["LoggingLevel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("200")]
        public int WindowX
        {
            get { return (int)this["WindowX"]; }
            set { this["WindowX"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("200")]
        public int WindowY
        {
            get { return (int)this["WindowY"]; }
            set { this["WindowY"] = value; }
        }

        /// <summary>
        /// Turned on once a window position has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RestoreWindowLoc
        {
            get { return (bool)this["RestoreWindowLoc"]; }
            set { this["RestoreWindowLoc"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SoftwareGraphicsOverride
        {
            get { return (bool)this["SoftwareGraphicsOverride"]; }
            set { this["SoftwareGraphicsOverride"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Path
        {
            get { return (string)this["Path"]; }
            set { this["Path"] = value; }
        }

        /// <summary>
        /// Whether the error window shows the exception details.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowDebugWindowOnError
        {
            get { return (bool)this["ShowDebugWindowOnError"]; }
            set { this["ShowDebugWindowOnError"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserFilter
        {
            get { return (string)this["UserFilter"]; }
            set { this["UserFilter"] = value; }
        }

        /// <summary>
        /// Whether the settings dialog opens at start.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowWizard
        {
            get { return (bool)this["ShowWizard"]; }
            set { this["ShowWizard"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool HideScriptErrors
        {
            get { return (bool)this["HideScriptErrors"]; }
            set { this["HideScriptErrors"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int ProgressNotificationLevel
        {
            get { return (int)this["ProgressNotificationLevel"]; }
            set { this["ProgressNotificationLevel"] = value; }
        }

        /// <summary>
        /// Whether group memberships are cached between analyses.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Caching
        {
            get { return (bool)this["Caching"]; }
            set { this["Caching"] = value; }
        }

        /// <summary>
        /// The server of the active domain controller entry.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ActiveDomainCredential
        {
            get { return (string)this["ActiveDomainCredential"]; }
            set { this["ActiveDomainCredential"] = value; }
        }

        /// <summary>
        /// The stored domain controllers and their credentials, as XML.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("<Settings><ServerEntries /></Settings>")]
        public string Servers
        {
            get { return (string)this["Servers"]; }
            set { this["Servers"] = value; }
        }

        /// <summary>
        /// When each tab was last viewed, as "name=time|name=time".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TabDates
        {
            get { return (string)this["TabDates"]; }
            set { this["TabDates"] = value; }
        }
    }
}
