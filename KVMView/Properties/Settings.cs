using System.Configuration;

namespace KVMView.Properties
{
    /// <summary>
    /// The connection's user settings, saved between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Host
        {
            get { return (string)this["Host"]; }
            set { this["Host"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserName
        {
            get { return (string)this["UserName"]; }
            set { this["UserName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RFBPassword
        {
            get { return (string)this["RFBPassword"]; }
            set { this["RFBPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseRFB
        {
            get { return (bool)this["UseRFB"]; }
            set { this["UseRFB"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseTLS
        {
            get { return (bool)this["UseTLS"]; }
            set { this["UseTLS"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EnableRediretion
        {
            get { return (bool)this["EnableRediretion"]; }
            set { this["EnableRediretion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string IDERImage
        {
            get { return (string)this["IDERImage"]; }
            set { this["IDERImage"] = value; }
        }
    }
}
