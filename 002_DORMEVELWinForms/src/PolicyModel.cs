/*
 * Holds one security policy's settings as plain properties, with the three list properties tied to
 * fixed JSON keys for Newtonsoft.Json.
 */
namespace DORMEVEL.WinForms
{
    public class PolicyModel
    {
        public string policyName { get; set; }
        public bool realtimeEnabled { get; set; }
        public bool firewallEnabled { get; set; }
        public bool webFilterEnabled { get; set; }

        /// <summary>
        /// Schedule values are free-form strings, and nothing here checks their format.
        /// </summary>
        public string ScheduledScanTime { get; set; }
        public string ScheduledScanType { get; set; }
        public string ScheduledDays { get; set; }

        /// <summary>
        /// These five flags start false, so a policy read from JSON without them leaves each one
        /// off.
        /// </summary>
        public bool usbAccessBlocked { get; set; } = false;
        public bool cameraDisabled { get; set; } = false;
        public bool screenCaptureBlocked { get; set; } = false;
        public bool blockAutorun { get; set; } = false;
        public bool allowClientOverride { get; set; } = false;

        public string virusAction { get; set; }

        /// <summary>
        /// The attribute keeps this JSON key even if the property is renamed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("blockedWebsitesList")]
        public string BlockedWebsitesList { get; set; }

        [Newtonsoft.Json.JsonProperty("trustedWebsitesList")]
        public string TrustedWebsitesList { get; set; }

        [Newtonsoft.Json.JsonProperty("blockedExecutablesList")]
        public string BlockedExecutablesList { get; set; }

    }
}
