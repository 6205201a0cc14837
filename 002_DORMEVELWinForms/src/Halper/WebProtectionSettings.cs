using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DORMEVEL.WinForms.Halper
{
    /// <summary>
    /// The browsers installed on this machine, read from the registry once per process.
    /// </summary>
    public class WebProtectionSettings
    {
        public class BrowserInfo
        {
            public string Name { get; set; }
            public string ProgId { get; set; }
            public bool IsDefault { get; set; }
            public string IconPath { get; set; }
        }

        public static WebProtectionSettings Instance { get; } = new WebProtectionSettings();

        public List<BrowserInfo> Browsers { get; }

        private WebProtectionSettings()
        {
            Browsers = GetInstalledBrowsers();
        }

        // frmWebProtection calls this by reflection (instance, non-public, no parameters) and
        // casts the result to List<BrowserInfo>.
        private List<BrowserInfo> GetInstalledBrowsers()
        {
            var browsers = new List<BrowserInfo>();
            string defaultProgId;
            using (var choice = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                defaultProgId = choice?.GetValue("ProgId") as string;

            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
            {
                if (root == null) return browsers;
                foreach (string keyName in root.GetSubKeyNames())
                {
                    using (var key = root.OpenSubKey(keyName))
                    using (var icon = key?.OpenSubKey("DefaultIcon"))
                    using (var urls = key?.OpenSubKey(@"Capabilities\URLAssociations"))
                    {
                        if (key == null) continue;
                        string progId = urls?.GetValue("http") as string;
                        browsers.Add(new BrowserInfo
                        {
                            Name = key.GetValue(null) as string ?? keyName,
                            ProgId = progId,
                            IconPath = icon?.GetValue(null) as string,
                            IsDefault = progId != null && string.Equals(progId, defaultProgId, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
            return browsers;
        }
    }
}
