using DORMEVEL.WinForms.Editable;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace DORMEVEL.WinForms
{
    public partial class frmFileShredder : UserControl
    {
        // Backing field for cancellation
        private System.Threading.CancellationTokenSource _cts;
        // Set by the worker when a file or folder could not be shredded, so the run is not reported done.
        private bool _shredFailed;
        // The Browse menu last shown, disposed when the next one is made.
        private ContextMenuStrip _browseMenu;

        // Native helper to refresh the shell (used for Recycle Bin refresh)
        private const uint SHCNE_ASSOCCHANGED = 0x8000000;
        private const uint SHCNF_IDLIST = 0x0000;
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public frmFileShredder()
        {
            InitializeComponent();
            AllowDrop = true;
            DragEnter += (s, e) =>
            {
                e.Effect = DragDropEffects.Copy;
                dragOverlay.Visible = true;
            };
            DragLeave += (s, e) => dragOverlay.Visible = false;
            DragDrop += FrmFileShredder_DragDrop; // keep centralized handler
        }

        private void FrmFileShredder_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            _browseMenu?.Dispose();
            ContextMenuStrip contextMenu = _browseMenu = new ContextMenuStrip();
            var fileOption = contextMenu.Items.Add("Select File...");
            var folderOption = contextMenu.Items.Add("Select Folder...");

            fileOption.Click += (s, ev) =>
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Select File to Shred";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        lblFolderPath.Text = ofd.FileName;
                        // The path is read only while this button is checked. Its CheckedChanged
                        // handler also enables Browse.
                        rbCustomFolder.Checked = true;
                    }
                }
            };

            folderOption.Click += (s, ev) =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog() { Description = "Select Folder to Shred" })
                {
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        lblFolderPath.Text = fbd.SelectedPath;
                        rbCustomFolder.Checked = true;
                    }
                }
            };

            // Opens the menu just below the button's lower edge.
            contextMenu.Show(btnBrowse, new Point(0, btnBrowse.Height));
        }

        // Cancel the current operation
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            _cts?.Cancel();
            // UI cleanup will occur in BtnShred_Click's finally block
        }

        private async void BtnShred_Click(object sender, EventArgs e)
        {
            try
            {
                // Resolve target
                string folderPath = ResolveFolderPathOrRecycle();
                // An empty result means nothing is selected, or the custom target no longer
                // exists.
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    ShowToast("Please select a valid target.", Color.DarkOrange);
                    return;
                }

                // Safety check
                if (IsProtectedFolder(folderPath))
                {
                    ShowToast("Protected/system location selected. Operation canceled.", Color.OrangeRed);
                    return;
                }

                // Index 0 gives 1 pass, index 1 gives 3, and any other index gives 5.
                // ShredFileSecure adds its zero pass on top, but SecureOverwrite in the
                // recycle-bin path does not.
                int passes = cmbShredType.SelectedIndex == 0 ? 1 :
                             cmbShredType.SelectedIndex == 1 ? 3 : 5;

                var confirm = MessageBox.Show(
                    $"You are about to permanently shred: \n{folderPath}\n\nThis cannot be undone. Continue?",
                    "Confirm Shred",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // Any answer other than Yes, including closing the box, stops here.
                if (confirm != DialogResult.Yes) return;

                // Prepare UI and cancellation
                btnShred.Enabled = false;
                btnCancel.Enabled = true;
                progressBar.Visible = true;
                // A fresh source for each run keeps an earlier cancel from carrying over.
                _cts = new CancellationTokenSource();
                _shredFailed = false;

                progressBar.Value = 0;
                lblStatus.Text = "Shredding...";

                if (rbRecycleBin.Checked)
                {
                    // Shred only the current user's Recycle Bin on the C: drive
                    await Task.Run(() => ShredRecycleBinCurrentUser(passes, _cts.Token));
                }
                else if (rbTempFiles.Checked)
                {
                    string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                    // Mono has no InternetCache folder; the browsers' cache is the XDG cache there.
                    if (tempPath == "") tempPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.cache";
                    await Task.Run(() => ShredTarget(tempPath, passes, _cts.Token));
                }
                else
                {
                    string target = lblFolderPath.Text;
                    await Task.Run(() => ShredTarget(target, passes, _cts.Token));
                }

                // Cancellation is checked only after the worker returns. ShredFolder stops between
                // files, so the file being overwritten is finished first.
                if (_cts.IsCancellationRequested)
                {
                    lblStatus.InvokeIfRequired(() => lblStatus.Text = "Operation canceled.");
                    ShowToast("Shred canceled.", Color.Orange);
                }
                else if (_shredFailed)
                {
                    ShowToast("Shred finished with errors.", Color.DarkOrange);
                }
                else
                {
                    lblStatus.InvokeIfRequired(() => lblStatus.Text = "Shred complete.");
                    // This runs on the UI thread, since the await resumes in the WinForms context,
                    // so progressBar can be set directly.
                    progressBar.Value = 100;
                    ShowToast("Shred complete!", Color.DarkGreen);
                }

                if (rbRecycleBin.Checked)
                {
                    // Remove restorable Recycle Bin entries for the current user, then refresh shell
                    await Task.Run(() =>
                    {
                        ShredRecycleBinCurrentUser(passes, _cts.Token);
                    });
                    RefreshRecycleBinShell();
                }
            }
            catch (Exception ex)
            {
                ShowToast($"Error: {ex.Message}", Color.DarkRed);
            }
            finally
            {
                btnShred.Enabled = true;
                btnCancel.Enabled = false;
                progressBar.Visible = false;
                // Clearing the source here makes a Cancel click after the run a no-op through
                // _cts?.
                _cts = null;
            }
        }

        // Decides whether `path` is a file or folder and shreds accordingly
        private void ShredTarget(string path, int passes, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            // Folders are checked first. A path that is neither a file nor a folder does nothing.
            if (Directory.Exists(path))
            {
                ShredFolder(path, passes, ct);
                return;
            }

            if (File.Exists(path))
            {
                try
                {
                    UpdateProgress(0, 1);
                    ShredFileSecure(path, passes);
                    File.Delete(path);
                    UpdateProgress(1, 1);
                }
                catch (UnauthorizedAccessException)
                {
                    _shredFailed = true;
                    ShowToast($"Access denied: {path}", Color.OrangeRed);
                }
                catch (Exception)
                {
                    _shredFailed = true;
                    ShowToast($"Error shredding file: {Path.GetFileName(path)}", Color.DarkOrange);
                }
            }
        }

        // Resolves folder path or returns special token for Recycle Bin
        private string ResolveFolderPathOrRecycle()
        {
            // This is a sentinel, not a path. It only reaches the confirm dialog as text and is
            // never passed to ShredTarget.
            if (rbRecycleBin.Checked) return "__RECYCLE_BIN__";

            if (rbTempFiles.Checked)
            {
                string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                if (cachePath == "") cachePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.cache";
                return cachePath;
            }

            if (rbCustomFolder.Checked)
            {
                if (Directory.Exists(lblFolderPath.Text) || File.Exists(lblFolderPath.Text))
                    return lblFolderPath.Text;
            }

            return string.Empty;
        }

        // Shreds files in the current user's Recycle Bin on the C: drive
        private void ShredRecycleBinCurrentUser(int passes, CancellationToken token)
        {
            try
            {
                // The bin subfolder is named by the user's SID, so only this user's items on C:
                // are touched.
                string sid;
                try
                {
                    sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
                }
                catch (NotImplementedException)
                {
                    // Mono has no SIDs: there the user's bin is the trash folder SystemCleaner empties.
                    ShredFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash"), passes, token);
                    return;
                }
                string recyclePath = "C:\\$Recycle.Bin\\" + sid;
                if (!Directory.Exists(recyclePath)) return;

                // $I files contain metadata; $R files contain data. Shred both where possible.
                var metaFiles = Directory.GetFiles(recyclePath, "$I*", SearchOption.TopDirectoryOnly);
                foreach (var meta in metaFiles)
                {
                    // A cancel throws out of the loop, and the outer catch swallows it. The shell
                    // refresh below is then skipped.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        string dataFile = Path.Combine(recyclePath, "$R" + Path.GetFileName(meta).Substring(2));

                        // Attributes are cleared first because a read-only file cannot be opened
                        // for writing or deleted.
                        File.SetAttributes(meta, FileAttributes.Normal);
                        if (File.Exists(dataFile)) File.SetAttributes(dataFile, FileAttributes.Normal);

                        if (File.Exists(dataFile))
                        {
                            SecureOverwrite(dataFile, passes);
                        }
                        else if (Directory.Exists(dataFile))
                        {
                            // A deleted folder's data entry is a folder: its files are shredded and
                            // the emptied folders removed.
                            ShredFolder(dataFile, passes, token);
                        }

                        File.Delete(meta);
                        if (File.Exists(dataFile)) File.Delete(dataFile);
                    }
                    catch
                    {
                        // Go on with the next item; the run is reported with errors.
                        _shredFailed = true;
                    }
                }
                // Best-effort shell refresh after shredding
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // Swallow and continue
            }
        }

        private static void SecureOverwrite(string path, int passes)
        {
            var fi = new FileInfo(path);
            long length = fi.Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                byte[] buffer = new byte[8192];
                var rnd = new Random();
                for (int p = 0; p < passes; p++)
                {
                    // Each pass rewinds to offset 0, so every pass covers the same bytes instead
                    // of appending.
                    fs.Position = 0;
                    long remaining = length;
                    while (remaining > 0)
                    {
                        rnd.NextBytes(buffer);
                        // The last chunk is cut to the bytes left, so the file never grows. For
                        // example, 20000 bytes are written as 8192 + 8192 + 3616.
                        int chunk = remaining > buffer.Length ? buffer.Length : (int)remaining;
                        fs.Write(buffer, 0, chunk);
                        remaining -= chunk;
                    }
                    // Flush(true) pushes each pass to the storage device, not just the OS cache,
                    // before the next pass starts.
                    fs.Flush(true);
                }
            }
        }

        private void RefreshRecycleBinShell()
        {
            // No item is named, so the notice asks the shell for a general refresh.
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); } catch (DllNotFoundException) { }
        }

        // Shreds files and then deletes any remaining empty folders
        private void ShredFolder(string folderPath, int passes, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;

            string[] files;
            try
            {
                // The file list is taken once, up front, so totalFiles stays fixed for progress.
                // Files created afterwards are not shredded.
                files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                _shredFailed = true;
                ShowToast($"Failed to enumerate files: {ex.Message}", Color.DarkRed);
                return;
            }

            int totalFiles = files.Length;
            int processed = 0;

            foreach (var file in files)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    ShredFileSecure(file, passes);
                    File.Delete(file);
                }
                catch (UnauthorizedAccessException)
                {
                    _shredFailed = true;
                    ShowToast($"Access denied: {file}", Color.OrangeRed);
                }
                catch (Exception)
                {
                    _shredFailed = true;
                    ShowToast($"Error shredding: {Path.GetFileName(file)}", Color.DarkOrange);
                }
                // Failed files are counted too, so progress still reaches 100%.
                processed++;
                UpdateProgress(processed, totalFiles);
                if (!InvokeRequired) Application.DoEvents(); // from a worker thread, Mono's DoEvents reads the UI thread's events
            }

            // Delete folders in deepest-first order (safety: re-enumerate after file deletion)
            string[] dirs;
            try
            {
                // Longest paths first puts children before parents, such as A\B\C before A\B, so
                // folders are already empty when deleted. A folder still holding a file that failed
                // stays, so that file is never deleted unshredded.
                dirs = Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories)
                                   .OrderByDescending(d => d.Length)
                                   .ToArray();
            }
            catch
            {
                dirs = Array.Empty<string>();
            }

            foreach (var dir in dirs)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    var di = new DirectoryInfo(dir);
                    // A read-only folder cannot be deleted until its attributes are cleared.
                    di.Attributes = FileAttributes.Normal;
                    Directory.Delete(dir, false);
                }
                catch (UnauthorizedAccessException)
                {
                    _shredFailed = true;
                    ShowToast($"Access denied: {dir}", Color.OrangeRed);
                }
                catch
                {
                    // Ignore and continue
                }
            }

            try
            {
                // The root folder is removed only when nothing is left in it, so any failed file
                // or folder keeps it in place.
                if (Directory.GetFileSystemEntries(folderPath).Length == 0)
                    Directory.Delete(folderPath, false);
            }
            catch
            {
                // Ignore errors deleting root folder
            }
        }

        // Overwrites file contents in multiple passes, then zeroes.
        private void ShredFileSecure(string path, int passes)
        {
            // Writes all random passes first, then always one zero pass, so a file gets passes + 1
            // full writes. Quick gives 2 and Secure gives 4. The file length is read once, so the
            // size never changes and an empty file gets no writes.
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return;

                long length = fi.Length;
                const int bufferSize = 1024 * 1024; // 1MB buffer reduces CPU overhead for large files
                byte[] buffer = new byte[bufferSize];
                // Mixing the path hash into the seed usually gives files shredded in the same tick
                // different byte streams.
                var rnd = new Random(Environment.TickCount ^ path.GetHashCode());

                // Overwrite passes with random data
                for (int p = 0; p < passes; p++)
                {
                    // FileShare.None keeps other handles out during each pass. If the file is open
                    // elsewhere, this open throws, and the outer catch passes the error on, so the
                    // caller keeps the file and reports it.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        long written = 0;
                        while (written < length)
                        {
                            // Math.Min keeps each chunk at 1 MB or less, so the cast to int cannot
                            // overflow even for files over 2 GB.
                            int chunk = (int)Math.Min(bufferSize, length - written);
                            rnd.NextBytes(buffer);
                            fs.Write(buffer, 0, chunk);
                            written += chunk;
                        }
                        fs.Flush(true);
                    }
                }

                // Final overwrite with zeros
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    fs.Seek(0, SeekOrigin.Begin);
                    long written = 0;
                    // zero-filled buffer (reuse a zero buffer to avoid allocating per-iteration)
                    byte[] zeros = new byte[bufferSize];
                    while (written < length)
                    {
                        int chunk = (int)Math.Min(bufferSize, length - written);
                        fs.Write(zeros, 0, chunk);
                        written += chunk;
                    }
                    fs.Flush(true);
                }
            }
            catch
            {
                // The caller reports the error and goes on, without deleting this file.
                throw;
            }
        }

        private void UpdateProgress(int processed, int total)
        {
            // An empty folder has zero files; showing 100% avoids dividing by zero. The status
            // text is not updated in this case.
            if (total == 0)
            {
                progressBar.InvokeIfRequired(() => progressBar.Value = 100);
                return;
            }
            // The value is truncated, not rounded, so 3 of 7 shows 42.
            int pct = (int)(((double)processed / total) * 100);
            progressBar.InvokeIfRequired(() => progressBar.Value = pct);
            lblStatus.InvokeIfRequired(() => lblStatus.Text = $"Processed {processed} of {total} files ({pct}%)");
        }

        private bool IsProtectedFolder(string path)
        {
            try
            {
                // This must match the sentinel in ResolveFolderPathOrRecycle exactly. Otherwise
                // Path.GetFullPath would treat it as a relative name under the working directory.
                if (path == "__RECYCLE_BIN__") return false; // allow recycle bins

                // Full path, no trailing separator and lower case, so "C:\Windows\" and
                // "c:\windows" compare equal.
                string normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
                // The drive root blocks only an exact match, while every other entry also blocks
                // its subtree, such as C:\Windows\Temp. The separator added before StartsWith
                // keeps "C:\Program FilesX" from matching "C:\Program Files".
                string systemRoot = Path.GetPathRoot(Environment.SystemDirectory + "/");
                var protectedSystemPaths = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    systemRoot,
                    Path.Combine(systemRoot, "Program Files"),
                    Path.Combine(systemRoot, "Program Files (x86)"),
                    Path.Combine(systemRoot, "ProgramData")
                };

                // The drive root itself is protected, but not everything beneath it
                if (protectedSystemPaths.Any(p => !string.IsNullOrWhiteSpace(p) && (normalized == Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() || (p != systemRoot && normalized.StartsWith(Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() + Path.DirectorySeparatorChar)))))
                    return true;

                // Protect root of profile
                var dangerous = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };

                // Profile folders are blocked only as exact targets, so a folder inside Documents
                // is still allowed.
                if (dangerous.Any(p => !string.IsNullOrWhiteSpace(p) && normalized == Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant()))
                    return true;

                return false;
            }
            catch
            {
                // Any path that cannot be normalised, for example one with illegal characters,
                // counts as protected and the shred is refused.
                return true; // invalid paths -> protect
            }
        }

        // Simple UI toast / status update
        private void ShowToast(string message, Color backColor)
        {
            lblStatus.InvokeIfRequired(() => lblStatus.Text = message);
        }

        /// <summary>
        /// Handles DragDrop: picks the first dropped item and places it into the custom-folder target.
        /// </summary>
        private void FrmFileShredder_DragDrop(object sender, DragEventArgs e)
        {
            dragOverlay.Visible = false;
            // Only the first dropped item is used. The null check covers data without a file list.
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths != null && paths.Length > 0)
            {
                var path = paths[0];

                // Accept both existing file or existing folder paths only.
                if (Directory.Exists(path) || File.Exists(path))
                {
                    rbCustomFolder.Checked = true;
                    lblFolderPath.Text = path;
                }
                else
                {
                    MessageBox.Show("Please drop a valid file or folder.", "Invalid Drop", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
