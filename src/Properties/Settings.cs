using System.Configuration;

namespace JottiQ.Properties
{
    /// <summary>
    /// The program's settings: user settings are saved per user, and the application settings
    /// are read from JottiQ.exe.config (App.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Show each queued item with its full path rather than its file name alone.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowPathsInQueue
        {
            get { return (bool)this["ShowPathsInQueue"]; }
            set { this["ShowPathsInQueue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool FirstTime
        {
            get { return (bool)this["FirstTime"]; }
            set { this["FirstTime"] = value; }
        }

        /// <summary>
        /// Base address of the scanning service; every request names a page under it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://virusscan.jotti.org/api/xml/")]
        public string ServiceUrl
        {
            get { return (string)this["ServiceUrl"]; }
        }
    }
}
