/*
 * Wraps two shell lookups. KnownFolders asks shell32 for the Downloads folder path.
 * RecycleBinHelper serves both as the record for one Recycle Bin entry and as the static
 * enumerator. Each enumerator creates the Shell COM object, opens the Recycle Bin namespace and
 * walks its items, skipping any item with a blank path. GetRecycleBinItems records the name,
 * original location, in-bin path and folder flag for each item, while GetRecycleBinFilePaths keeps
 * only the paths.
 */
using Shell32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DORMEVEL.WinForms.Helper
{
    public static class KnownFolders
    {
        /// <summary>
        /// Known-folder id passed to SHGetKnownFolderPath to select Downloads.
        /// </summary>
        public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        public static string GetDownloadsFolder()
        {
            IntPtr pszPath;
            // Flags 0 and a null token request the default path for the current user.
            SHGetKnownFolderPath(Downloads, 0, IntPtr.Zero, out pszPath);

            string folderPath = Marshal.PtrToStringUni(pszPath);
            // The shell allocates the string buffer. It is copied into a managed string first and
            // then released with CoTaskMem, which is the allocator it came from.
            Marshal.FreeCoTaskMem(pszPath);

            return folderPath;
        }
    }
    public class RecycleBinHelper
    {
        /// <summary>
        /// Display text of the Original Location column, not a path built by this code.
        /// </summary>
        public string OriginalPath { get; set; }
        public string FileName { get; set; }
        public string RecycleBinPath { get; set; } // Path inside $Recycle.Bin
        public bool IsFolder { get; set; }

        public static List<RecycleBinHelper> GetRecycleBinItems()
        {
            List<RecycleBinHelper> items = new List<RecycleBinHelper>();

            Type shellType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"));
            // The COM object is created from its CLSID and cast to the Shell32 interop interface,
            // so a Shell32 reference is required.
            Shell shell = (Shell)Activator.CreateInstance(shellType);
            Folder recycleBin = shell.NameSpace(10); // 10 = Recycle Bin

            foreach (FolderItem item in recycleBin.Items())
            {
                string originalLocation = recycleBin.GetDetailsOf(item, 1); // "Original Location"
                string displayName = recycleBin.GetDetailsOf(item, 0);      // "Name"
                // Path of the item's file inside the Recycle Bin, used as the key for keeping or
                // skipping the item.
                string binPath = item.Path;
                bool isFolder = item.IsFolder;

                if (!string.IsNullOrWhiteSpace(binPath))
                {
                    items.Add(new RecycleBinHelper
                    {
                        OriginalPath = originalLocation,
                        FileName = displayName,
                        RecycleBinPath = binPath,
                        IsFolder = isFolder
                    });
                }
            }

            return items;
        }

        public static List<string> GetRecycleBinFilePaths()
        {
            List<string> files = new List<string>();

            Type shellType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000")); // Shell Object
            Shell shell = (Shell)Activator.CreateInstance(shellType);
            Folder recycleBin = shell.NameSpace(10); // 10 = Recycle Bin

            foreach (FolderItem item in recycleBin.Items())
            {
                string path = item.Path;
                if (!string.IsNullOrWhiteSpace(path))
                    files.Add(path);
            }

            return files;
        }


    }
}
