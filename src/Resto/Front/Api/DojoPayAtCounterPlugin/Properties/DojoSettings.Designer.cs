using System.Configuration;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Properties
{
    /// <summary>
    /// The plug-in's application-scoped settings. A value in the program's .config, in the
    /// applicationSettings section named after this class, overrides each default below.
    /// </summary>
    internal sealed partial class DojoSettings : ApplicationSettingsBase
    {
        private static readonly DojoSettings defaultInstance = (DojoSettings)Synchronized(new DojoSettings());

        public static DojoSettings Default => defaultInstance;

        [ApplicationScopedSetting]
        [DefaultSettingValue("ws://localhost:8080/")]
        public string Url => (string)this["Url"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string AccountName => (string)this["AccountName"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ApiKey => (string)this["ApiKey"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ResellerId => (string)this["ResellerId"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SoftwareHouseId => (string)this["SoftwareHouseId"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string EposId => (string)this["EposId"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("GBP")]
        public string Currency => (string)this["Currency"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool CardHolderNotPresent => (bool)this["CardHolderNotPresent"];

        /// <summary>
        /// Seconds to wait for a reply, and for the outcome of a payment or refund.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("120")]
        public int ApiNotificationsTimeout => (int)this["ApiNotificationsTimeout"];
    }
}
