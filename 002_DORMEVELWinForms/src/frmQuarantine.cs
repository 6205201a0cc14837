/*
 * Lists quarantined items in a grid bound to a BindingList, lets the user restore or permanently
 * delete the current row, and opens an inline details panel under a row when that row's More info
 * button is clicked. Data is loaded on the control's Load event through QuarantineDatabase.
 * Restore moves the file and delete removes it, and each then drops the database record, the XML
 * entry and the list item. The overlay's state is detailsOverlay plus overlayForItem: showing it
 * sets both and enlarges the row, and HideOverlay clears them and puts back the row height and
 * button text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DORMEVEL;
using DORMEVEL.WinForms.Editable;
using System.IO;
using System.Xml.Serialization;

namespace DORMEVEL.WinForms
{
    public class frmQuarantine : UserControl
    {
        private Label lblTitle, lblDescription;
        private RoundedPanel grpSelection;
        private Panel pnlGrid, pnlEmpty;

        private readonly DataGridView dgv;
        private readonly RoundButton btnRestore;
        private readonly RoundButton btnDelete;
        private Panel detailsOverlay;       // Overlay panel that appears under a chosen row
        private Label detailsText;           // Content inside the overlay

        /// <summary>
        /// RemoveItemFromXml rewrites this file and LoadFromXml reads it.
        /// </summary>
        private const string QuarantineXmlPath = "C:\\ProgramData\\EltavikAV\\QuarantineItems.xml";
        /// <summary>
        /// This list stays the grid's DataSource for the control's lifetime, because LoadData
        /// refills it rather than replacing it. Grid row indexes match indexes in this list, and
        /// HideOverlay and RepositionOrHideOverlay rely on that.
        /// </summary>
        private BindingList<QuarantineItem> boundList = new BindingList<QuarantineItem>();

        public frmQuarantine()
        {
            InitializeComponent();
            // Replaces the 900x520 size that InitializeComponent set.
            Size = new Size(1035, 645);
            BackColor = Color.FromArgb(245, 248, 250);
            Font = new Font("Segoe UI", 9f);

            // Build a full-width overlay panel (not a button)
            overlayPanel = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle,
                Height = 120
            };
            // ---- Header ----
            lblTitle = new Label
            {
                Text = "Quarantined Threats",
                Font = new Font("Segoe UI Semibold", 20f),
                ForeColor = Color.FromArgb(45, 45, 45),
                Location = new Point(30, 10),
                AutoSize = true
            };
            Controls.Add(lblTitle);

            RoundedPanel pnlInfoCard = new RoundedPanel
            {
                Location = new Point(30, 55),
                Size = new Size(975, 105),
                BackColor = Color.White,
                BorderRadius = 16,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblDescription = new Label
            {
                Text = "Files in quarantine have been isolated because they were detected as security threats. Quarantined files are safely encrypted and cannot execute, protecting your system. You can permanently delete them or restore them to their original location if they are trusted.",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(20, 15),
                Size = new Size(935, 75)
            };
            pnlInfoCard.Controls.Add(lblDescription);
            Controls.Add(pnlInfoCard);

            // ---- Selected item table ----
            grpSelection = new RoundedPanel
            {
                Location = new Point(30, 175),
                Size = new Size(975, 430),
                BackColor = Color.White,
                BorderRadius = 16,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            Controls.Add(grpSelection);

            // ---- Bottom Buttons ----
            btnRestore = new RoundButton
            {
                Text = "Restore File",
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(3, 105, 161),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(675, 370),
                Size = new Size(130, 40),
                Enabled = false,
                BorderThickness = 0,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            btnDelete = new RoundButton
            {
                Text = "Delete Permanent",
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(815, 370),
                Size = new Size(130, 40),
                Enabled = false,
                BorderThickness = 0,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            // Both buttons start disabled, and only UpdateButtons enables them.
            btnRestore.Click += (s, e) => RestoreSelected();
            btnDelete.Click += (s, e) => DeleteSelected();

            grpSelection.Controls.Add(btnRestore);
            grpSelection.Controls.Add(btnDelete);

            // Panels
            pnlGrid = new Panel { Location = new Point(15, 15), Size = new Size(945, 340), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, Visible = false };
            // pnlGrid and pnlEmpty share the same bounds, and LoadData, RestoreSelected and
            // DeleteSelected keep exactly one of them visible.
            grpSelection.Controls.Add(pnlGrid);

            // DataGridView
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                RowTemplate = { Height = 35 },
                GridColor = Color.FromArgb(241, 245, 249),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };

            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(71, 85, 105);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.ColumnHeadersHeight = 35;

            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            dgv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 242, 254);
            dgv.DefaultCellStyle.SelectionForeColor = Color.FromArgb(3, 105, 161);

            // Each DataPropertyName must match a QuarantineItem property name. Because
            // AutoGenerateColumns is false, OriginalLocation and Details get no column.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", DataPropertyName = "FileName", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Threat", DataPropertyName = "ThreatId", Width = 180 });
            // Uses a 12-hour clock with the current culture's AM/PM designator, the same format
            // BuildDetailsText uses.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Detected", DataPropertyName = "QuarantinedAt", Width = 150, DefaultCellStyle = new DataGridViewCellStyle { Format = "dd-MM-yyyy h:mm tt" } });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Location", DataPropertyName = "Location", Width = 260 });

            // With UseColumnTextForButtonValue, every cell shows "More info" until
            // ShowOverlayForItem switches one cell to use its own Value.
            DataGridViewButtonColumn infoCol = new DataGridViewButtonColumn
            {
                HeaderText = "Info",
                Text = "More info",
                UseColumnTextForButtonValue = true,
                Width = 80
            };
            dgv.Columns.Add(infoCol);

            dgv.CellMouseEnter += (s, e) =>
            {
                // RowIndex is -1 for the header row, so header cells keep the default cursor.
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && dgv.Columns[e.ColumnIndex] is DataGridViewButtonColumn)
                {
                    dgv.Cursor = Cursors.Hand;
                }
                else
                {
                    dgv.Cursor = Cursors.Default;
                }
            };
            dgv.CellClick += Dgv_CellClick_ButtonOrRow;
            // Any selection change closes the overlay and re-checks the buttons, so the overlay
            // only stays open while the same row stays selected.
            dgv.SelectionChanged += (s, e) => { UpdateButtons(); HideOverlay(); };

            // Reposition overlay on scroll/resize/column/row changes
            dgv.Scroll += (s, e) => RepositionOrHideOverlay();
            // These handlers fire on every scroll or resize, and RepositionOrHideOverlay returns
            // at once while the overlay is hidden.
            dgv.SizeChanged += (s, e) => RepositionOrHideOverlay();
            dgv.ColumnWidthChanged += (s, e) => RepositionOrHideOverlay();
            dgv.RowHeightChanged += (s, e) => RepositionOrHideOverlay();
            pnlGrid.Controls.Add(dgv);

            // Build an inline details overlay panel inside the grid panel
            detailsOverlay = new Panel
            {
                Visible = false,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Height = 120,
                Width = Math.Max(320, dgv.ClientSize.Width - SystemInformation.VerticalScrollBarWidth),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            detailsText = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                AutoSize = false,
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            detailsOverlay.Controls.Add(detailsText);
            pnlGrid.Controls.Add(detailsOverlay);
            // The overlay is added after the docked grid and brought to front so it draws above
            // the grid instead of behind it.
            detailsOverlay.BringToFront();

            // Empty panel
            pnlEmpty = new Panel { Location = new Point(15, 15), Size = new Size(945, 340), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, BackColor = Color.White };
            Label lblEmpty = new Label { Text = "No isolated items in quarantine.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 12f, FontStyle.Italic), ForeColor = Color.FromArgb(148, 163, 184) };
            pnlEmpty.Controls.Add(lblEmpty);
            grpSelection.Controls.Add(pnlEmpty);
            dgv.Controls.Add(overlayPanel);
            // Data is read on Load rather than in the constructor, so LoadData runs after every
            // child control built above exists.
            Load += (s, e) => LoadData();
            boundList = new BindingList<QuarantineItem>();
            dgv.DataSource = boundList;
        }
        // Handle clicks for both row selection and the More info/Less info button
        private void Dgv_CellClick_ButtonOrRow(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;

            // If the user clicked the Info button
            if (dgv.Columns[e.ColumnIndex] is DataGridViewButtonColumn)
            {
                // A click on the Info column toggles the overlay and returns before the selection
                // code below runs.
                var row = dgv.Rows[e.RowIndex];
                var item = row.DataBoundItem as QuarantineItem;
                if (item == null) return;

                ToggleOverlayForItem(item, e.RowIndex);
                return;
            }

            // Normal row selection
            dgv.ClearSelection();
            dgv.Rows[e.RowIndex].Selected = true;
            UpdateButtons();
        }
        /// <summary>
        /// Holds the item whose row is currently expanded with the overlay, or null when no overlay
        /// is shown.
        /// </summary>
        private QuarantineItem? overlayForItem;
        private Panel? overlayPanel;

        private void ToggleOverlayForItem(QuarantineItem item, int rowIndex)
        {
            // A click while the overlay is visible only closes it. HideOverlay resets the row of
            // the shown item, and the next lines also reset the clicked row's height and button
            // text.
            if (detailsOverlay.Visible)
            {
                // Hide for the currently shown item
                HideOverlay();
                // Reset height
                if (dgv.Rows[rowIndex].Height > dgv.RowTemplate.Height) dgv.Rows[rowIndex].Height = dgv.RowTemplate.Height;

                // The Info button column is added last, so it is always the final column.
                var btnCell = dgv.Rows[rowIndex].Cells[dgv.ColumnCount - 1];
                btnCell.Value = "More info";
                return;
            }

            ShowOverlayForItem(item, rowIndex);
        }

        private void ShowOverlayForItem(QuarantineItem item, int rowIndex)
        {
            // overlayForItem is set before the row height changes further down. That height change
            // raises RowHeightChanged, and RepositionOrHideOverlay then finds this item and moves
            // the overlay to the bottom of the enlarged row.
            overlayForItem = item;
            detailsText.Text = BuildDetailsText(item);

            // Compute required height for overlay content with wrapping
            int needed = TextRenderer.MeasureText(detailsText.Text, detailsText.Font,
                new Size(dgv.Width - 60, 0), TextFormatFlags.WordBreak).Height;
            // Clamps the height to 80..300 px. For example, needed 40 gives 64 and then 80, needed
            // 150 gives 174, and needed 400 is capped at 300.
            int overlayHeight = Math.Max(80, Math.Min(300, needed + 24));
            detailsOverlay.Height = overlayHeight;
            detailsOverlay.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            detailsOverlay.Left = dgv.Left;
            detailsOverlay.Width = dgv.ClientSize.Width;

        // Show first, then position anchored under the clicked row (partially hidden allowed)
        detailsOverlay.Visible = true;
        // Positions the overlay under the row while the row still has its normal height. The
        // expansion just below triggers the final repositioning.
        PositionOverlayBelowRow(rowIndex);
        detailsOverlay.BringToFront();
        
            // Expand the selected row so overlay fully sits within the row's space
            dgv.Rows[rowIndex].Height = overlayHeight + 30; // extra space for the button row
            var btnCell = (DataGridViewButtonCell)dgv.Rows[rowIndex].Cells[dgv.ColumnCount - 1];
            btnCell.Value = "Less info";
            // This row's cell shows its own Value in place of the column's text. HideOverlay later
            // sets its Value back to "More info".
            btnCell.UseColumnTextForButtonValue = false;
            // TopCenter keeps the "Less info" caption inside the uncovered 30 px strip at the top
            // of the enlarged row.
            btnCell.Style = new DataGridViewCellStyle
            {
                Padding = new Padding(2),
                Font = new Font("Segoe UI", 9f),
                Alignment = DataGridViewContentAlignment.TopCenter
            };
        }    
        
        /// <summary>
        /// Hides the panel and, if an item was shown, restores its row to the template height with
        /// "More info" text, then forgets the item.
        /// </summary>
        private void HideOverlay()
        {
            detailsOverlay.Visible = false;
            // Reset row height and button text for any anchored row
            if (overlayForItem != null)
            {
                // IndexOf finds the item by reference in the bound list. It returns -1 once the
                // item has been removed, and then no row is touched.
                int idx = boundList.IndexOf(overlayForItem);
                if (idx >= 0 && idx < dgv.Rows.Count)
                {
                    var btnCell = dgv.Rows[idx].Cells[dgv.ColumnCount - 1];
                    btnCell.Value = "More info";
                    dgv.Rows[idx].Height = dgv.RowTemplate.Height;
                }
            }
            overlayForItem = null;
        }
        /// <summary>
        /// Keeps the visible overlay glued to its item's row after scrolling, resizing or row and
        /// column changes, and hides the overlay if it has no item.
        /// </summary>
        private void RepositionOrHideOverlay()
        {
            try
            {
                if (detailsOverlay == null || dgv == null) return;
                if (!detailsOverlay.Visible) return;
                if (overlayForItem == null)
                {
                    detailsOverlay.Visible = false;
                    return;
                }
                // The overlay sits in the bottom of its expanded row.
                var rect = dgv.GetCellDisplayRectangle(0, boundList.IndexOf(overlayForItem), false);
                // Aligns the overlay's bottom with the row's bottom. For example, a row at Y 70
                // that is 204 px tall ends at 274, so an overlay of 174 px gets its top at 100.
                detailsOverlay.SetBounds(rect.X, rect.Bottom - detailsOverlay.Height, dgv.Width, detailsOverlay.Height);
                detailsOverlay.BringToFront();
            }
            catch (Exception) { /* ignore repositioning errors */ }
        }
        // Anchor overlay under the clicked row, accounting for partial visibility and scrolling
        private void PositionOverlayBelowRow(int rowIndex)
        {
            try
            {
                // With cutOverflow true, a row that is not on screen yields an empty rectangle,
                // which is caught by the height test below.
                var rowRect = dgv.GetCellDisplayRectangle(0, rowIndex, true);
                if (rowRect.Height <= 0)
                {
                    // Row is not displayed; hide overlay
                    HideOverlay();
                    return;
                }

                int gridViewport = dgv.ClientSize.Height;
                int desiredTop = rowRect.Bottom; // anchor right under the row

                // If there's enough vertical space below the row, place directly under it
                if (gridViewport - desiredTop >= detailsOverlay.Height)
                {
                    // no adjustment needed
                }
                else
                {
                    // Not enough space below; scroll so that the bottom of the row aligns with the viewport bottom minus overlay height
                    try
                    {
                        // Estimate how many rows to scroll so that the target row sits near the bottom of viewport
                        int avgRowHeight = Math.Max(1, (int)dgv.Rows.Cast<DataGridViewRow>().Average(r => r.Height));
                        // For example, an average row height of 35 and an overlay of 174 give
                        // ceil(4.97) = 5 rows to reserve.
                        int rowsToShow = (int)Math.Ceiling(detailsOverlay.Height / (double)avgRowHeight);
                        // For example, with 9 fully shown rows, 5 reserved rows and a clicked row
                        // 20, the first shown row becomes 20 - (9 - 5 - 1) = 17. The next line
                        // keeps the result inside the row range.
                        int targetFirstIndex = Math.Max(0, rowIndex - (dgv.DisplayedRowCount(includePartialRow: false) - rowsToShow - 1));
                        targetFirstIndex = Math.Min(targetFirstIndex, Math.Max(0, dgv.RowCount - 1));

                        // Apply scroll adjustment if needed
                        if (dgv.FirstDisplayedScrollingRowIndex != targetFirstIndex && targetFirstIndex < dgv.RowCount)
                        {
                            dgv.FirstDisplayedScrollingRowIndex = targetFirstIndex;
                        }

                        // Recalculate rowRect after scroll
                        rowRect = dgv.GetCellDisplayRectangle(0, rowIndex, true);
                        // Now position just under the row, allowing partial visibility
                        desiredTop = Math.Min(Math.Max(0, rowRect.Bottom), Math.Max(0, gridViewport - detailsOverlay.Height));
                    }
                    catch
                    {
                        // On any error, fallback to anchoring under the row if visible, otherwise somewhere within view
                        desiredTop = Math.Max(0, Math.Min(rowRect.Bottom, gridViewport - detailsOverlay.Height));
                    }
                }

                // Compute screen point then convert to pnlGrid coordinates
                var screenPoint = dgv.PointToScreen(new Point(dgv.DisplayRectangle.Left, desiredTop));
                // The overlay lives in pnlGrid, not in the grid, so the grid-relative top is
                // converted to pnlGrid coordinates through screen coordinates.
                var clientP = pnlGrid.PointToClient(screenPoint);

                detailsOverlay.Left = dgv.Left + Math.Max(0, dgv.DisplayRectangle.Left);
                detailsOverlay.Top = clientP.Y;
            }
            catch
            {
                // If something goes wrong, keep overlay hidden (keep UI clean)
                HideOverlay();
            }
        }
        // ---------- UI Setup & Data Helpers ----------
        private void InitializeComponent()
        {
            SuspendLayout();

            // Quarantine (main control)
            Name = "frmQuarantine";
            Size = new System.Drawing.Size(900, 520); // outer grid + buttons

            ResumeLayout(false);
        }

        /// <summary>
        /// Refills the bound list from the database, chooses between the grid and the empty panel,
        /// and then re-checks the buttons.
        /// </summary>
        private void LoadData()
        {
            // The sync is called before GetAllItems, so the items read afterwards reflect it.
            QuarantineDatabase.SyncFromXml();

            var data = QuarantineDatabase.GetAllItems();
            boundList.Clear();
            foreach (var item in data)
                boundList.Add(item);

            dgv.DataSource = boundList;
            // UpdateButtons runs after these lines because it also requires pnlGrid to be visible
            // before it enables anything.
            pnlEmpty.Visible = (boundList.Count == 0);
            pnlGrid.Visible = (boundList.Count > 0);
            UpdateButtons();
        }
        /// <summary>
        /// Removes every XML entry whose original or quarantine path equals the given path,
        /// ignoring case.
        /// </summary>
        private void RemoveItemFromXml(string filePathToRemove)
        {
            // A missing XML file leaves nothing to remove and nothing is created.
            if (!File.Exists(QuarantineXmlPath)) return;

            XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
            List<QuarantineItem> items;

            using (var fs = new FileStream(QuarantineXmlPath, FileMode.Open))
            {
                items = (List<QuarantineItem>)serializer.Deserialize(fs);
            }

            // Remove matching items (by OriginalLocation / file path)
            int removed = items.RemoveAll(item =>
                string.Equals(item.OriginalLocation, filePathToRemove, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Location, filePathToRemove, StringComparison.OrdinalIgnoreCase));

            // The file is rewritten only when something matched; FileMode.Create truncates it
            // first. Matching ignores case, so every entry sharing that original path is dropped,
            // while a quarantine path matches only its own entry.
            if (removed > 0)
            {
                using (var fs = new FileStream(QuarantineXmlPath, FileMode.Create))
                {
                    serializer.Serialize(fs, items);
                }
            }
        }


        /// <summary>
        /// Returns an empty list when the XML file does not exist, otherwise the deserialized list.
        /// </summary>
        private List<QuarantineItem> LoadFromXml()
        {
            if (!File.Exists(QuarantineXmlPath))
                return new List<QuarantineItem>();

            XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
            using (var reader = new FileStream(QuarantineXmlPath, FileMode.Open))
            {
                return (List<QuarantineItem>)serializer.Deserialize(reader);
            }
        }

        private void UpdateButtons()
        {
            // Both buttons need a selected row and a visible grid. An empty list hides the grid,
            // which keeps them disabled.
            bool hasSelection = dgv.SelectedRows.Count > 0 && pnlGrid.Visible;
            btnRestore.Enabled = hasSelection;
            btnDelete.Enabled = hasSelection;
        }

        /// <summary>
        /// Acts on the grid's current row and moves its quarantine file back to the original path,
        /// then drops its list item, database record and XML entry.
        /// </summary>
        private void RestoreSelected()
        {
            if (!pnlGrid.Visible) return;
            var row = dgv.CurrentRow;
            var item = row?.DataBoundItem as QuarantineItem;
            if (item == null) return;

            string currentPath = item.Location;        // where the encrypted/quarantine file lives
            string originalPath = item.OriginalLocation;         // where it should go (original host path)

            try
            {
                // Ensure destination folder exists
                string destinationDir = Path.GetDirectoryName(originalPath);
                // CreateDirectory also creates any missing parent folders of the destination.
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // Move the encrypted file back to its original location
                File.Move(currentPath, originalPath);

                // The confirmation appears only after the move has succeeded. File.Move throws if
                // the destination file already exists, and that exception lands in the catch
                // below.
                MessageBox.Show($"✅ Restored: {item.FileName}\nTo: {originalPath}", "Restore",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Update DB / UI
                boundList.Remove(item);                 // remove only the selected item
                // Only this item's own record goes, keyed by its quarantine path: protection may
                // already have caught the restored file again under the same original path.
                QuarantineDatabase.DeleteItemAt(currentPath);    // remove DB entry
                RemoveItemFromXml(currentPath); // remove from XML
                // The restored item is already gone from the list, so HideOverlay only hides the
                // panel and clears overlayForItem.
                HideOverlay();
                pnlEmpty.Visible = (boundList.Count == 0);
                pnlGrid.Visible = (boundList.Count > 0);
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // A failure while creating the folder or moving the file ends up here before any
                // list, database or XML change.
                MessageBox.Show($"❌ Restore failed:\n{ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the current row's quarantine file and removes its
        /// database record, XML entry and list item, in that order.
        /// </summary>
        private void DeleteSelected()
        {
            if (!pnlGrid.Visible) return;
            if (dgv == null) return;
            var row = dgv.CurrentRow;
            var item = row?.DataBoundItem as QuarantineItem;

            if (item != null)
            {
                // Nothing happens unless the user answers Yes.
                var confirm = MessageBox.Show($"Delete '{item.FileName}' permanently?", "Confirm Delete",
                                              MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm == DialogResult.Yes)
                {
                    // A missing quarantine file does not stop the record removal below; an
                    // undeletable one does. Only this item's own record goes.
                    try { if (File.Exists(item.Location)) File.Delete(item.Location); }
                    catch (Exception ex) { MessageBox.Show($"❌ Delete failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    // Both removals are keyed by the quarantine path, so only this item's entries
                    // are matched by it.
                    QuarantineDatabase.DeleteItemAt(item.Location);

                    RemoveItemFromXml(item.Location); // remove from XML

                    boundList.Remove(item);

                    // Hide overlay if deleting the detailed row
                    if (overlayPanel != null) overlayPanel.Visible = false;

                    // When rows remain, the panels stay as they are. The empty panel replaces the
                    // grid only after the last item is deleted.
                    if (boundList.Count == 0)
                    {
                        pnlEmpty.Visible = true;
                        pnlGrid.Visible = false;
                        UpdateButtons();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the overlay text: threat, detection time and location on separate CRLF lines,
        /// then a blank line and the free-form Details text.
        /// </summary>
        private string BuildDetailsText(QuarantineItem item)
        {
            // A null item yields an empty string rather than a partial template.
            if (item == null) return string.Empty;

            return
                $"Threat: {item.ThreatId}\r\n" +
                $"Detected: {item.QuarantinedAt:dd-MM-yyyy h:mm tt}\r\n" +
                $"Location: {item.Location}\r\n\r\n" +
                $"{item.Details}";
        }
    }
    /// <summary>
    /// XmlSerializer reads and writes lists of this type, which needs the implicit public
    /// parameterless constructor and public get/set properties. The grid binds four of these
    /// properties.
    /// </summary>
    [Serializable]
    public class QuarantineItem
    {
        public string FileName { get; set; }
        public string ThreatId { get; set; }
        public DateTime QuarantinedAt { get; set; }
        /// <summary>
        /// The path of the file while in quarantine, which RestoreSelected moves from and
        /// DeleteSelected deletes.
        /// </summary>
        public string Location { get; set; }
        /// <summary>
        /// The path RestoreSelected moves the file back to, creating its folder if needed.
        /// </summary>
        public string OriginalLocation { get; set; }
        public string Details { get; set; }
    }
}
