/*
 * Persists the list of feature settings as XML at a fixed ProgramData path, with a built-in
 * default list as the fallback. Load seeds the file with defaults when it is missing, empty or
 * unparsable, then reloads once; the seeded flag bounds that recursion to a single level.
 * UpdateStatus runs a load-modify-save cycle on top of Load and Save. Save and seeding swallow
 * their own errors. Load falls back to the in-memory defaults when a read fails.
 */
using DORMEVEL.WinForms.Feature;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

public static class FeatureSettingsManager
{
    private static readonly string SettingsPath = @"C:\ProgramData\EltavikAV\FeatureSettings.xml";

    /// <summary>
    /// seeded is true only on the reload made right after seeding. If that pass still finds no
    /// usable file, defaults are returned from memory instead of recursing again, so the depth is
    /// at most one.
    /// </summary>
    public static List<FeatureSetting> Load(bool seeded = false)
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                // Fresh install: create file with defaults
                SeedDefaultsIfMissing();
                return seeded ? GetDefaultSettingsList() : Load(true);
            }

            // If file exists but is empty (0 bytes), treat as corrupted: reset
            var fi = new FileInfo(SettingsPath);
            // A 0-byte file would fail to deserialize, so it is deleted and reseeded just like a
            // missing one.
            if (fi.Length == 0)
            {
                try { File.Delete(SettingsPath); } catch { /* ignore */ }
                SeedDefaultsIfMissing();
                return seeded ? GetDefaultSettingsList() : Load(true);
            }

            // Content that doesn't deserialize as a List<FeatureSetting> throws and lands in the
            // last catch, which resets the file.
            var serializer = new XmlSerializer(typeof(List<FeatureSetting>));
            using (var reader = new StreamReader(SettingsPath))
            {
                return (List<FeatureSetting>)serializer.Deserialize(reader);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Ensure directory has proper ACLs and retry once
            CreateDirectoryWithPermissions(Path.GetDirectoryName(SettingsPath));
            // One more read is tried after the directory ACL has been adjusted. A second failure
            // returns the defaults and leaves the file as it is.
            try
            {
                var serializer = new XmlSerializer(typeof(List<FeatureSetting>));
                using (var reader = new StreamReader(SettingsPath))
                {
                    return (List<FeatureSetting>)serializer.Deserialize(reader);
                }
            }
            catch
            {
                // As a final fallback, return defaults in-memory
                return GetDefaultSettingsList();
            }
        }
        catch (IOException)
        {
            // A read error such as a sharing violation is no corruption: the file stays
            return GetDefaultSettingsList();
        }
        catch
        {
            // Any parse issue (invalid XML etc.): reset then seed
            try { if (File.Exists(SettingsPath)) File.Delete(SettingsPath); } catch { /* ignore */ }
            // The unreadable file has just been deleted, so seeding writes fresh defaults. On the
            // first pass they are read back through Load(true).
            try
            {
                SeedDefaultsIfMissing();
                return seeded ? GetDefaultSettingsList() : Load(true);
            }
            catch { return GetDefaultSettingsList(); }
        }
    }



    /// <summary>
    /// The whole file is overwritten. Errors are swallowed, so callers cannot tell whether the
    /// write took place.
    /// </summary>
    public static void Save(List<FeatureSetting> settings)
    {
        try
        {
            CreateDirectoryWithPermissions(Path.GetDirectoryName(SettingsPath));

            var serializer = new XmlSerializer(typeof(List<FeatureSetting>));
            using (var writer = new StreamWriter(SettingsPath))
            {
                serializer.Serialize(writer, settings);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nothing is saved when no setting has exactly this FeatureName (case-sensitive). The list it
    /// edits is whatever Load returned, which can be the default list.
    /// </summary>
    public static void UpdateStatus(string featureName, string newStatus)
    {
        try
        {
            var settings = Load();
            var match = settings.FirstOrDefault(f => f.FeatureName == featureName);
            if (match != null)
            {
                match.Status = newStatus;
                Save(settings);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A new list is built on each call, so callers can change it freely. These FeatureName values
    /// are the keys UpdateStatus matches against.
    /// </summary>
    public static List<FeatureSetting> GetDefaultSettingsList()
    {
        return new List<FeatureSetting>
        {
            new FeatureSetting { Category = "🌐  Web", FeatureName = "Tracker Remover", Status = "Set up" },
            new FeatureSetting { Category = "🌐  Web", FeatureName = "Web Protection", Status = "Set up" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "Real-Time Scanning", Status = "On" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "Scheduled Scans", Status = "On" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "File Shredder", Status = "Set up" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "Quarantined Items", Status = "Get" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "Advanced Firewall", Status = "On" },
            new FeatureSetting { Category = "💻  Device", FeatureName = "Security Report", Status = "Set up" }
        };
    }

    public static void SeedDefaultsIfMissing()
    {
        try
        {
            // An existing file is never overwritten; only a missing one is created.
            if (File.Exists(SettingsPath)) return;
            Save(GetDefaultSettingsList());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the directory if needed and grants BUILTIN\Users read-and-execute, inherited by
    /// subfolders and files. SetAccessRule replaces any existing Allow rule for that SID.
    /// </summary>
    private static void CreateDirectoryWithPermissions(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Grant read access to Users group on this directory and its children to avoid reads failing under ProgramData
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var dirInfo = new DirectoryInfo(path);
                var dirSecurity = dirInfo.GetAccessControl();
                var usersSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                var rule = new System.Security.AccessControl.FileSystemAccessRule(
                    usersSid,
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);
                dirSecurity.SetAccessRule(rule);
                dirInfo.SetAccessControl(dirSecurity);
            }
        }
        catch
        {
            // If ACL adjustments fail, at least ensure directory exists
            if (!Directory.Exists(path))
            {
                // This runs outside any try, so an exception here propagates to the caller.
                Directory.CreateDirectory(path);
            }
        }
    }
}
