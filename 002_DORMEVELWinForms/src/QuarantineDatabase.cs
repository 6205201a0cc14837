using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

namespace DORMEVEL.WinForms;

/// <summary>
/// Every method opens its own connection to the same file and swallows its own exceptions. Callers
/// get defaults or silence on failure, never an error.
/// </summary>
public static class QuarantineDatabase
{
    private static string dbPath = @"C:\ProgramData\EltavikAV\quarantine.db";

    // Initializes the database and syncing values from the .xml file to the database
    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\EltavikAV");

            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
                string createTableQuery = @"CREATE TABLE IF NOT EXISTS QuarantineItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FileName TEXT,
                    ThreatId TEXT,
                    QuarantinedAt TEXT,
                    Location TEXT,
                    OriginalLocation TEXT,
                    Details TEXT
                );";
                using (var cmd = new SqliteCommand(createTableQuery, conn)) { cmd.ExecuteNonQuery(); } //Table creation that works

                // Runs after the table exists so the inserts can land. Sync comes before the
                // restore so imported records are checked for restore too.
                SyncFromXml(); // Xmlfile->database
                AutoRestoreFalsePositives(); //Checks for false positives from ClamAV detections that are not harmful
            }
        }
        catch (Exception)
        {
            // A failed open or create is swallowed, so callers cannot tell that the register is
            // unavailable.
            return;
        }
    }

    public static void SyncFromXml()
    {
        try
        {
            string xmlPath = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";
            if (!File.Exists(xmlPath)) return;

            XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
            List<QuarantineItem> xmlItems;

            using (var fs = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                xmlItems = (List<QuarantineItem>)serializer.Deserialize(fs);
            }

            if (xmlItems == null || xmlItems.Count == 0) return;

            var dbItems = GetAllItems();
            // Dedupe by Location, ignoring case as Windows paths do. The set grows as rows are
            // inserted, so duplicates inside the XML itself are also skipped.
            var existingLocations = new HashSet<string>(dbItems.Select(x => x.Location), StringComparer.OrdinalIgnoreCase);
            //was a major prolem since caused a lot of redundancy in the databse due to clamAv auto copy scanning for some reason and not updating entries based on locations really handy tool

            foreach (var item in xmlItems)
            {
                // Records whose quarantined file is gone are not imported.
                if (File.Exists(item.Location) && !existingLocations.Contains(item.Location))
                {
                    InsertItem(item);
                    existingLocations.Add(item.Location);
                }
            }
        }
        catch { }
    }

    // Moves quarantined files flagged only as packers back to their original location and removes their entries
    public static void AutoRestoreFalsePositives()
    {
        try
        {
            var currentItems = GetAllItems();
            foreach (var item in currentItems)
            {
                // Restore only when ThreatId contains "Packer" in any case, the quarantined copy
                // exists and the original path is free. The overwrite flag below then has nothing
                // to replace.
                if (item.ThreatId != null &&
                    item.ThreatId.IndexOf("Packer", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    !string.IsNullOrEmpty(item.OriginalLocation) &&
                    File.Exists(item.Location) &&
                    !File.Exists(item.OriginalLocation))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(item.OriginalLocation);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        // Copy back and delete first, the row after. If either throws, the entry
                        // stays and is tried again on the next run.
                        File.Copy(item.Location, item.OriginalLocation, true);
                        File.Delete(item.Location);
                        // Deletes by Location, so only this row goes, not others sharing the
                        // original path.
                        DeleteItemAt(item.Location);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    // Cursor for inserting in a db //has try catch block in case it gets issues
    public static void InsertItem(QuarantineItem item)
    {
        try
        {
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
                string query = @"INSERT INTO QuarantineItems
        (FileName, ThreatId, QuarantinedAt, Location, OriginalLocation, Details)
        VALUES
        (@FileName, @ThreatId, @QuarantinedAt, @Location, @OriginalLocation, @Details)";

                using (var cmd = new SqliteCommand(query, conn))
                {
                    // Nulls are stored as empty strings, so read-back yields "" rather than null.
                    cmd.Parameters.AddWithValue("@FileName", item.FileName ?? string.Empty);
                    cmd.Parameters.AddWithValue("@ThreatId", item.ThreatId ?? string.Empty);
                    // Round-trip "o" format keeps full precision and the DateTime kind for the
                    // parse in GetAllItems.
                    cmd.Parameters.AddWithValue("@QuarantinedAt", item.QuarantinedAt.ToString("o"));
                    cmd.Parameters.AddWithValue("@Location", item.Location ?? string.Empty);
                    cmd.Parameters.AddWithValue("@OriginalLocation", item.OriginalLocation ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Details", item.Details ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    // updation of quarantine lis from Qurantineitem class
    public static List<QuarantineItem> GetAllItems()
    {
        List<QuarantineItem> items = new List<QuarantineItem>();
        try
        {
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
                string query = "SELECT FileName,ThreatId,QuarantinedAt,Location,OriginalLocation,Details FROM QuarantineItems";
                using (var cmd = new SqliteCommand(query, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // When parsing fails, TryParse sets parsedDate to DateTime.MinValue, so an
                        // unreadable value reads as MinValue, not the current time.
                        DateTime.TryParse(reader["QuarantinedAt"]?.ToString(), out DateTime parsedDate);

                        items.Add(new QuarantineItem
                        {
                            FileName = reader["FileName"]?.ToString(),
                            ThreatId = reader["ThreatId"]?.ToString(),
                            QuarantinedAt = parsedDate,
                            Location = reader["Location"]?.ToString(),
                            OriginalLocation = reader["OriginalLocation"]?.ToString(),
                            Details = reader["Details"]?.ToString()
                        });
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // An open or read failure returns an empty or partial list, which looks the same as a
        // small register.
        return items;
    }

    // Erases the entry for a specific original location
    public static void DeleteItem(string originalLocation)
    {
        try
        {
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
                string query = "DELETE FROM QuarantineItems WHERE OriginalLocation=@path";
                using (var cmd = new SqliteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@path", originalLocation);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    // Erases the one entry whose quarantined file is at this location
    public static void DeleteItemAt(string location)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = new SqliteCommand("DELETE FROM QuarantineItems WHERE Location=@location", conn);
            cmd.Parameters.AddWithValue("@location", location);
            cmd.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }
}
