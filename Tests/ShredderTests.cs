using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class ShredderTests
    {
        [Fact]
        public void Shredder_overwrites_and_removes_a_file_a_folder_the_internet_cache_and_the_recycle_bin_and_cancels()
        {
            var main = App.Main;
            Ui.Run(() => Ui.Click(Ui.All(main).OfType<Button>().First(b => b.Tag is int i && i == 0)));
            Ui.Run(() => Ui.Click(main.Controls.Find("tileShredder", true).Single()));
            var page = Ui.Run(() => Ui.All(main).OfType<frmFileShredder>().Single());
            Control Find(string text) => Ui.Run(() => Ui.All(page).First(c => c.Text.StartsWith(text)));
            var status = (Label)Find("Ready to shred");
            var passes = Ui.Run(() => Ui.All(page).OfType<ComboBox>().Single());
            void Shred(string done)
            {
                Ui.Run(() => status.Text = ""); // the last run's word
                Ui.Post(() => Ui.Click(Find("Shred Now"))); // the confirmation is answered Yes
                Ui.Until(() => status.Text == done && Find("Shred Now").Enabled, done, 60000);
            }
            void Choose(string option, string path)
            {
                Ui.Run(() => Ui.Click(Find("Custom Files")));
                Ui.Run(() => Ui.Click(Find("Select Target")));
                var menu = Ui.Run(() => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                    .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible));
                Ui.Post(() => { menu.Close(); menu.Items.Cast<ToolStripItem>().Single(i => i.Text == option).PerformClick(); });
                Ui.ChooseFile(path);
                Ui.Until(() => Find("Custom Files").Parent.Controls.OfType<Label>().Any(l => l.Text == path), "the chosen path");
            }

            // A file, with the Quick setting (one random pass and the zero pass): a second link to its data sees the overwrite.
            string dir = TestEnv.WorkFolder("shred");
            string file = Path.Combine(dir, "secret.bin"), link = Path.Combine(dir, "link.bin");
            var data = new byte[4 << 20];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
            Process.Start("ln", $"\"{file}\" \"{link}\"").WaitForExit();
            Choose("Select File...", file);
            Ui.Run(() => passes.SelectedIndex = 0);
            long before = Written();
            Shred("Shred complete!");
            long written = Written() - before;
            Assert.True(written >= 2 * data.Length && written < 3 * data.Length, written + " bytes written");
            Assert.False(File.Exists(file));
            Assert.True(File.ReadAllBytes(link).SequenceEqual(new byte[data.Length]));
            Assert.True(Ui.Shown("You are about to permanently shred: \n" + file));

            // A file open in another program is kept whole and the run is not reported done, chosen alone or in a folder's subfolder.
            string held = Path.Combine(dir, "held"), open = Path.Combine(held, "old", "open.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(open));
            File.WriteAllText(open, "kept");
            using (new FileStream(open, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Choose("Select File...", open);
                Shred("Shred finished with errors.");
                Choose("Select Folder...", held);
                Shred("Shred finished with errors.");
            }
            Assert.Equal("kept", File.ReadAllText(open));

            // A folder with a subfolder: all gone.
            string folder = Path.Combine(dir, "papers");
            Directory.CreateDirectory(Path.Combine(folder, "old"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "old", "b.txt"), "b");
            Choose("Select Folder...", folder);
            Shred("Shred complete!");
            Assert.False(Directory.Exists(folder));

            // Temporary internet files: the browser cache folder (the XDG cache under Mono).
            string cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "browser", "page.html");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllText(cached, "<html/>");
            Ui.Run(() => Ui.Click(Find("Temporary Internet Files")));
            Shred("Shred complete!");
            Assert.False(File.Exists(cached));

            // The Recycle Bin: under Mono the user's trash folder, its file overwritten (seen through a second link) and gone.
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
            string trashed = Path.Combine(trash, "files", "note.txt"), trashLink = Path.Combine(dir, "note-link.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(trashed));
            File.WriteAllText(trashed, "a note");
            Process.Start("ln", $"\"{trashed}\" \"{trashLink}\"").WaitForExit();
            Ui.Run(() => Ui.Click(Find("Recycle Bin")));
            Shred("Shred complete!");
            Assert.False(File.Exists(trashed));
            Assert.NotEqual("a note", File.ReadAllText(trashLink));

            // Cancel part way through a large folder: the files not reached stay.
            string many = Path.Combine(dir, "many");
            Directory.CreateDirectory(many);
            for (int i = 0; i < 200; i++) File.WriteAllBytes(Path.Combine(many, i + ".bin"), new byte[1 << 20]);
            Choose("Select Folder...", many);
            Ui.Run(() => passes.SelectedIndex = 2);
            Ui.Post(() => Ui.Click(Find("Shred Now")));
            Ui.Until(() => status.Text.StartsWith("Processed "), "the shred to start");
            Ui.Run(() => Ui.Click(Find("Cancel")));
            Ui.Until(() => status.Text == "Shred canceled." && Find("Shred Now").Enabled, "the cancel");
            Assert.InRange(Directory.GetFiles(many).Length, 1, 199);
        }

        /// <summary>Bytes this process has written so far.</summary>
        static long Written() => long.Parse(File.ReadAllLines("/proc/self/io").First(l => l.StartsWith("wchar:")).Substring(6).Trim());
    }
}
