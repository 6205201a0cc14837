using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DORMEVEL.WinForms.Halper
{
    /// <summary>
    /// The locally saved trusted and blocked sites, stored as WebTrustedBlocked.xml.
    /// </summary>
    public class WebProtectionConfig
    {
        public List<string> TrustedSites { get; set; } = new List<string>();
        public List<string> BlockedSites { get; set; } = new List<string>();
    }

    public static class ConfigManager
    {
        // The same file frmWebProtection exports and imports.
        private static readonly string ConfigPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebTrustedBlocked.xml");

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(WebProtectionConfig));

        public static WebProtectionConfig Load()
        {
            if (!File.Exists(ConfigPath))
                return new WebProtectionConfig();

            using (var stream = File.OpenRead(ConfigPath))
            {
                var config = (WebProtectionConfig)Serializer.Deserialize(stream) ?? new WebProtectionConfig();
                config.TrustedSites = config.TrustedSites ?? new List<string>();
                config.BlockedSites = config.BlockedSites ?? new List<string>();
                return config;
            }
        }

        public static void Save(WebProtectionConfig config)
        {
            using (var stream = File.Create(ConfigPath))
                Serializer.Serialize(stream, config);
        }
    }
}
