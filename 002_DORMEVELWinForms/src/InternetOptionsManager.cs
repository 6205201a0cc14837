/*
 * Reads and edits the current user's Internet zone mappings under the ZoneMap\Domains registry
 * key, treating zone 2 as trusted and zone 4 as blocked. A host is stored as a key for its last
 * two labels, with an optional subkey holding the remaining labels, and a DWORD value whose number
 * is the zone. The add methods write an "https" value. Loading scans base keys and one level of
 * subkeys for any value equal to the zone. Removal deletes matching values and prunes keys left
 * empty.
 */
using Microsoft.Win32;
using System.Collections.Generic;   
using System.Linq;          

public static class InternetOptionsManager
{
    private const string ZoneMapPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains";

    public static List<string> LoadTrustedSites()
    {
        return LoadSitesByZone(2); // Zone 2 = Trusted Sites
    }

    public static List<string> LoadBlockedSites()
    {
        return LoadSitesByZone(4); // Zone 4 = Restricted Sites (used as block)
    }

    public static void RemoveTrustedSite(string domain)
    {
        RemoveSiteFromZone(domain, 2);
    }

    public static void RemoveBlockedSite(string domain)
    {
        RemoveSiteFromZone(domain, 4);
    }
    /// <summary>
    /// A key matches when its default value or any named value equals zoneId. A key with both
    /// "http" and "https" set to 2 would be added twice, which Distinct removes. Only two levels
    /// are read: a value in Domains\youtube.com\music yields "music.youtube.com".
    /// </summary>
    private static List<string> LoadSitesByZone(int zoneId)
    {
        var sites = new List<string>();

        using (var root = Registry.CurrentUser.OpenSubKey(ZoneMapPath))
        {
            if (root == null)
                return sites;

            foreach (var baseDomain in root.GetSubKeyNames())
            {
                using (var baseKey = root.OpenSubKey(baseDomain))
                {
                    if (baseKey == null) continue;
                    object rootZone = baseKey.GetValue("");
                    if (rootZone is int rootZoneId && rootZoneId == zoneId)
                    {
                        sites.Add(baseDomain);
                    }


                    foreach (var valueName in baseKey.GetValueNames())
                    {
                        object val = baseKey.GetValue(valueName);
                        // Every value name counts here, not just "https".
                        if (val is int intVal && intVal == zoneId)
                        {
                            sites.Add(baseDomain);
                        }
                    }

                    foreach (var sub in baseKey.GetSubKeyNames())
                    {
                        using (var subKey = baseKey.OpenSubKey(sub))
                        {
                            if (subKey == null) continue;

                            object subRootZone = subKey.GetValue("");
                            if (subRootZone is int subRootZoneId && subRootZoneId == zoneId)
                            {
                                sites.Add($"{sub}.{baseDomain}");
                            }

                            foreach (var valueName in subKey.GetValueNames())
                            {
                                object val = subKey.GetValue(valueName);
                                if (val is int intVal && intVal == zoneId)
                                {
                                    sites.Add($"{sub}.{baseDomain}");
                                }
                            }
                        }
                    }
                }
            }

            return sites.Distinct().ToList();
        }
    }



    public static void AddTrustedSite(string domain)
    {
        using (var root = Registry.CurrentUser.OpenSubKey(ZoneMapPath, true)
                   ?? Registry.CurrentUser.CreateSubKey(ZoneMapPath))
        {
            if (root == null) return;

            // Clean input: remove scheme and trailing slashes
            domain = domain.Replace("https://", "").Replace("http://", "").Trim().TrimEnd('/');
            var parts = domain.Split('.');
            // A single label such as "localhost" is ignored.
            if (parts.Length < 2) return;

            // Base domain = last two parts (e.g., youtube.com)
            string baseDomain = $"{parts[parts.Length - 2]}.{parts[parts.Length - 1]}";
            // Subdomain = everything before base, may be empty
            string subDomain = string.Join(".", parts.Take(parts.Length - 2));

            var baseKey = root.OpenSubKey(baseDomain, true) ?? root.CreateSubKey(baseDomain);

            // Handle subdomain (e.g., music.youtube.com)
            RegistryKey targetKey;
            if (!string.IsNullOrEmpty(subDomain))
            {
                targetKey = baseKey.OpenSubKey(subDomain, true) ?? baseKey.CreateSubKey(subDomain);
            }

            else
            {
                targetKey = baseKey;
            }


            // Only the https scheme is mapped; http requests to the same host keep their previous
            // zone.
            targetKey.SetValue("https", 2, RegistryValueKind.DWord);
            targetKey.Close();
            baseKey.Close();
        }
    }
    /// <summary>
    /// Same steps as AddTrustedSite, but with zone 4.
    /// </summary>
    public static void AddBlockedSite(string domain)
    {
        using (var root = Registry.CurrentUser.OpenSubKey(ZoneMapPath, true)
                   ?? Registry.CurrentUser.CreateSubKey(ZoneMapPath))
        {
            if (root == null) return;

            domain = domain.Replace("https://", "").Replace("http://", "").Trim().TrimEnd('/');
            var parts = domain.Split('.');
            if (parts.Length < 2) return;

            string baseDomain = $"{parts[parts.Length - 2]}.{parts[parts.Length - 1]}";
            string subDomain = string.Join(".", parts.Take(parts.Length - 2));

            var baseKey = root.OpenSubKey(baseDomain, true) ?? root.CreateSubKey(baseDomain);

            RegistryKey targetKey;
            if (!string.IsNullOrEmpty(subDomain))
            {
                targetKey = baseKey.OpenSubKey(subDomain, true) ?? baseKey.CreateSubKey(subDomain);
            }

            else
            {
                targetKey = baseKey;
            }
            targetKey.SetValue("https", 4, RegistryValueKind.DWord);
            targetKey.Close();
            baseKey.Close();
        }
    }
    /// <summary>
    /// Uses the same base/subdomain split as the add methods, then deletes every value in the
    /// target key whose number equals zoneId, whatever its name. A missing base or target key means
    /// there is nothing to remove.
    /// </summary>
    private static void RemoveSiteFromZone(string domain, int zoneId)
    {
        using (var root = Registry.CurrentUser.OpenSubKey(ZoneMapPath, true))
        {
            if (root == null) return;

            domain = domain.Replace("https://", "").Replace("http://", "").Trim().TrimEnd('/');
            var parts = domain.Split('.');
            if (parts.Length < 2) return;

            string baseDomain = $"{parts[parts.Length - 2]}.{parts[parts.Length - 1]}";
            string subDomain = string.Join(".", parts.Take(parts.Length - 2));

            var baseKey = root.OpenSubKey(baseDomain, true);
            if (baseKey == null) return;

            RegistryKey targetKey = string.IsNullOrEmpty(subDomain)
                ? baseKey
                : baseKey.OpenSubKey(subDomain, true);

            if (targetKey == null) { baseKey.Close(); return; }

            bool deleted = false;

            // Delete "https" values that match zoneId
            foreach (var valueName in targetKey.GetValueNames())
            {
                object val = targetKey.GetValue(valueName);
                if (val is int intVal && intVal == zoneId)
                {
                    targetKey.DeleteValue(valueName);
                    deleted = true;
                }
            }

            // If nothing left in targetKey (no values, no subkeys), delete it
            if (deleted && targetKey.ValueCount == 0 && targetKey.SubKeyCount == 0)
            {
                baseKey.DeleteSubKeyTree(subDomain);
            }

            // Now check base key for emptiness
            targetKey.Close();
            baseKey.Close();
            // The base key is reopened after closing and deleted once it has neither values nor
            // subkeys, so removing the last subdomain also clears its parent.
            baseKey = root.OpenSubKey(baseDomain, true);
            if (baseKey != null && baseKey.ValueCount == 0 && baseKey.SubKeyCount == 0)
            {
                root.DeleteSubKeyTree(baseDomain);
            }
            baseKey?.Close();
        }
    }





    /// <summary>
    /// Treats each dot-separated label as one nested key level, not the base/subdomain layout used
    /// above. It returns as soon as any level is missing.
    /// </summary>
    private static void DeleteDomainTreeFromPath(string domain, string zoneMapPath)
    {
        using (var root = Registry.CurrentUser.OpenSubKey(zoneMapPath, true))
        {
            if (root == null) return;

            var parts = domain.Split('.');

            // Navigate to last part: "com" in ["music", "youtube", "com"]
            var keyPath = root;
            foreach (var part in parts)
            {
                var sub = keyPath.OpenSubKey(part, true);
                if (sub == null) return;
                keyPath = sub;
            }

            var keyToDelete = parts.Last();      // "com"
            var parentPath = parts.Take(parts.Length - 1).ToArray();  // ["music", "youtube"]

            // Navigate to parent one more time
            var parent = root;
            foreach (var part in parentPath)
            {
                parent = parent.OpenSubKey(part, true);
                if (parent == null) return;
            }

            try
            {
                parent.DeleteSubKeyTree(keyToDelete);
            }
            catch { }

            // Cleanup upward if now empty
            CleanupEmptyKeys(root, Enumerable.Reverse(parentPath).ToArray());
        }
    }




    /// <summary>
    /// Walks the given parts downward from baseKey, deleting each key that has no subkeys and no
    /// values. It stops at the first level that is missing or still has content.
    /// </summary>
    private static void CleanupEmptyKeys(RegistryKey baseKey, string[] parts)
    {
        RegistryKey current = baseKey;

        foreach (var part in parts)
        {
            var sub = current.OpenSubKey(part, true);
            if (sub == null) return;

            if (!sub.GetSubKeyNames().Any() && !sub.GetValueNames().Any())
            {
                try
                {
                    current.DeleteSubKey(part);
                }
                catch { }
            }
            else
            {
                break; // Stop climbing if this key still has children
            }

            current = sub;
        }
    }
}
