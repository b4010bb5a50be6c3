using System.Collections.Specialized;
using System.Configuration;

namespace KVMView
{
    /// <summary>
    /// The window's and the view's settings, saved between runs.
    /// </summary>
    internal sealed class ViewerSettings : ApplicationSettingsBase
    {
        private static ViewerSettings defaultInstance = (ViewerSettings)Synchronized(new ViewerSettings());

        public static ViewerSettings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>The recent hosts, newest first; never null.</summary>
        [UserScopedSetting]
        public StringCollection Hosts
        {
            get {
                if (this["Hosts"] == null) {
                    this["Hosts"] = new StringCollection();
                }
                return (StringCollection)this["Hosts"];
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int XLocation
        {
            get { return (int)this["XLocation"]; }
            set { this["XLocation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int YLocation
        {
            get { return (int)this["YLocation"]; }
            set { this["YLocation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowWidth
        {
            get { return (int)this["WindowWidth"]; }
            set { this["WindowWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowHeight
        {
            get { return (int)this["WindowHeight"]; }
            set { this["WindowHeight"] = value; }
        }

        /// <summary>
        /// 0 Maximum, 1 Medium, 2 Low; the default checks none, so the viewer's own default
        /// pixel format applies.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int ColorQuality
        {
            get { return (int)this["ColorQuality"]; }
            set { this["ColorQuality"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool FullScreen
        {
            get { return (bool)this["FullScreen"]; }
            set { this["FullScreen"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Scale
        {
            get { return (bool)this["Scale"]; }
            set { this["Scale"] = value; }
        }
    }
}
