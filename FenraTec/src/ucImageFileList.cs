/*
 * Shows the image files of one folder as a thumbnail grid with filtering, sorting, renaming,
 * rotating and deleting, and reports those changes through events. filePaths holds every image of
 * the folder in sort order; GetFilteredPaths narrows it by the today-only box and the exclude and
 * include keywords, and RebuildGridDisplay pushes that view into thumbnailGrid1 using images from
 * thumbCache. Loading runs LoadDirectory, then SortFilePaths, then StartLoadThumbnails, which
 * places name-only items and fills in thumbnails from a BackgroundWorker whose progress reports
 * reach the UI thread through ApplyLoadedThumbnail. loadGeneration, bumped by CancelLoading, lets
 * reports from a superseded worker be dropped and their images disposed. File operations change
 * the disk first and then patch filePaths, thumbCache and the grid through UpdateFilePath or
 * RemoveFilesFromList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenraTec
{
    public class ucImageFileList : UserControl
    {
        /// <summary>
        /// Bounds applied to every thumbnail size, whether it is set through SetThumbSize or
        /// reported back by the grid; for example 10 becomes 32 and 10000 becomes 8192.
        /// </summary>
        private const int MinThumbSize = 32;
        private const int MaxThumbSize = 8192;

        /// <summary>
        /// Current thumbnail edge in pixels; CreateThumbnail fits each image inside a square of
        /// this size.
        /// </summary>
        private int thumbSize = 96;
        /// <summary>
        /// Size the cache was last loaded at, set when a load worker completes and reset to 0 with
        /// the cache; RebuildThumbnails reuses the cache only when the new size does not exceed it.
        /// </summary>
        private int cachedThumbSize = 0;
        private string currentFolder = "";
        /// <summary>
        /// Every image file of currentFolder in the current sort order, before any filter; the grid
        /// shows only the subset that GetFilteredPaths returns.
        /// </summary>
        private List<string> filePaths = new List<string>();
        /// <summary>
        /// Thumbnails by path, compared ignoring case. The control owns these images and disposes
        /// them when an entry is removed or replaced, or when the cache is cleared.
        /// </summary>
        private Dictionary<string, Image> thumbCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private BackgroundWorker loadWorker;
        /// <summary>
        /// Incremented by each CancelLoading; a worker captures the value it started under, and its
        /// progress reports are used only while the two still match.
        /// </summary>
        private int loadGeneration = 0;
        /// <summary>
        /// Together with sortAscending, this default orders files by creation time.
        /// </summary>
        private FileListSortField sortField = FileListSortField.CreatedDate;
        private bool sortAscending = false; // false = 降序（最新日期在前、名称 Z→A、大小 大→小）
        /// <summary>
        /// Trimmed include and exclude keywords as last applied; ApplyFilter compares the new text
        /// against them to skip needless rebuilds.
        /// </summary>
        private string filterKeyword = "";
        private string excludeKeyword = "";

        private IContainer components = null;
        private Label lblFolder;
        private Label lblStatus;
        private ThumbnailGridControl thumbnailGrid1;
        private Panel panelTop;
        private Panel panelExcludeFilter;
        private Label lblExclude;
        private TextBox txtExclude;
        private Panel panelFilter;
        private Label lblFilter;
        private TextBox txtFilter;
        private CheckBox chkTodayOnly;
        private Button btnSelectAll;
        private Panel panelBottom;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem mnuOpen;
        private ToolStripMenuItem mnuSelectAll;
        private ToolStripMenuItem mnuRename;
        private ToolStripMenuItem mnuAutoRename;
        private ToolStripMenuItem mnuRotateRight;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mnuUploadToGallery;
        private ToolStripMenuItem mnuDelete;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem mnuSort;
        private ToolStripMenuItem mnuSortNameAsc;
        private ToolStripMenuItem mnuSortNameDesc;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem mnuSortSizeAsc;
        private ToolStripMenuItem mnuSortSizeDesc;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem mnuSortModifiedAsc;
        private ToolStripMenuItem mnuSortModifiedDesc;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem mnuSortCreatedAsc;
        private ToolStripMenuItem mnuSortCreatedDesc;
        private ToolStripMenuItem mnuRefresh;

        public event EventHandler<ImageFileListEventArgs> FileOpenRequested;
        public event EventHandler<ImageFileRenameEventArgs> FileRenamed;
        public event EventHandler<ImageFileListEventArgs> FileDeleted;
        public event EventHandler<ImageFileListEventArgs> FileContentChanged;

        /// <summary>
        /// The grid events are wired after InitializeComponent, once the grid exists and has been
        /// given its initial size and gap.
        /// </summary>
        public ucImageFileList()
        {
            InitializeComponent();
            thumbnailGrid1.ThumbSize = thumbSize;
            thumbnailGrid1.ItemGap = 8;
            thumbnailGrid1.SelectionChanged += thumbnailGrid1_SelectionChanged;
            thumbnailGrid1.ItemsOpenRequested += thumbnailGrid1_ItemsOpenRequested;
            thumbnailGrid1.ItemsDeleteRequested += thumbnailGrid1_ItemsDeleteRequested;
            thumbnailGrid1.ItemRenamed += thumbnailGrid1_ItemRenamed;
            thumbnailGrid1.ThumbSizeChanged += thumbnailGrid1_ThumbSizeChanged;
            thumbnailGrid1.MouseEnter += thumbnailGrid1_MouseEnter;
        }

        public string CurrentFolder { get { return currentFolder; } }

        public string[] GetSelectedFilePathsForUpload()
        {
            return thumbnailGrid1.GetSelectedPaths();
        }

        /// <summary>
        /// Returns a copy of the full sorted list, including files that the current filter hides.
        /// </summary>
        public string[] GetAllImageFilePaths()
        {
            return filePaths.ToArray();
        }

        public int ThumbSize { get { return thumbSize; } }

        /// <summary>
        /// Clamps size to the MinThumbSize..MaxThumbSize range and pushes it to the grid.
        /// Thumbnails are regenerated only when refreshThumbnails is true, files are loaded and the
        /// size really changed. Even then, RebuildThumbnails may keep the cache when shrinking.
        /// Otherwise only the layout and the status are refreshed.
        /// </summary>
        public void SetThumbSize(int size, bool refreshThumbnails)
        {
            if (size < MinThumbSize) size = MinThumbSize;
            if (size > MaxThumbSize) size = MaxThumbSize;

            int oldSize = thumbSize;
            thumbSize = size;
            thumbnailGrid1.ThumbSize = thumbSize;
            if (!refreshThumbnails || filePaths.Count == 0)
            {
                thumbnailGrid1.RefreshLayout();
                UpdateStatusText();
                return;
            }
            if (thumbSize != oldSize)
                RebuildThumbnails();
            else
                UpdateStatusText();
        }

        /// <summary>
        /// Reloads the folder while keeping the filter keywords. LoadDirectory selects the first
        /// visible file, so the earlier selection is saved beforehand and passed back to
        /// SelectFiles afterwards, even if some of those paths no longer exist.
        /// </summary>
        public void RefreshCurrentDirectory()
        {
            if (string.IsNullOrEmpty(currentFolder) || !Directory.Exists(currentFolder))
                return;

            string[] oldSelection = thumbnailGrid1.GetSelectedPaths();
            LoadDirectory(currentFolder, false);

            if (oldSelection.Length > 0)
                thumbnailGrid1.SelectFiles(oldSelection);
        }

        /// <summary>
        /// Runs each time the menu opens, so item states follow the selection at that moment.
        /// Rename needs exactly one selected file and the other file actions need at least one.
        /// Exactly one of the eight sort items is checked, matching sortField and sortAscending.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int selCount = thumbnailGrid1.SelectedCount;
            mnuOpen.Enabled = selCount > 0;
            mnuSelectAll.Enabled = thumbnailGrid1.ItemCount > 0;
            mnuRename.Enabled = selCount == 1;
            mnuAutoRename.Enabled = selCount > 0;
            mnuRotateRight.Enabled = selCount > 0;
            mnuDelete.Enabled = selCount > 0;
            mnuUploadToGallery.Enabled = selCount > 0;
            mnuRefresh.Enabled = !string.IsNullOrEmpty(currentFolder);
            mnuSort.Enabled = filePaths.Count > 0;
            mnuSortNameAsc.Checked = (sortField == FileListSortField.Name && sortAscending);
            mnuSortNameDesc.Checked = (sortField == FileListSortField.Name && !sortAscending);
            mnuSortSizeAsc.Checked = (sortField == FileListSortField.Size && sortAscending);
            mnuSortSizeDesc.Checked = (sortField == FileListSortField.Size && !sortAscending);
            mnuSortModifiedAsc.Checked = (sortField == FileListSortField.ModifiedDate && sortAscending);
            mnuSortModifiedDesc.Checked = (sortField == FileListSortField.ModifiedDate && !sortAscending);
            mnuSortCreatedAsc.Checked = (sortField == FileListSortField.CreatedDate && sortAscending);
            mnuSortCreatedDesc.Checked = (sortField == FileListSortField.CreatedDate && !sortAscending);
        }

        /// <summary>
        /// Reuses the grid's open handler, which raises FileOpenRequested for the current
        /// selection.
        /// </summary>
        private void mnuOpen_Click(object sender, EventArgs e)
        {
            thumbnailGrid1_ItemsOpenRequested(sender, e);
        }

        private void mnuSelectAll_Click(object sender, EventArgs e)
        {
            SelectAllFiles();
        }

        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            SelectAllFiles();
        }

        /// <summary>
        /// Does nothing on an empty grid. The grid is focused before SelectAll, so after a click on
        /// the button, keyboard input goes to the grid.
        /// </summary>
        private void SelectAllFiles()
        {
            if (thumbnailGrid1.ItemCount == 0)
                return;

            thumbnailGrid1.Focus();
            thumbnailGrid1.SelectAll();
        }

        /// <summary>
        /// Carries no paths; the selection is available through GetSelectedFilePathsForUpload.
        /// </summary>
        public event EventHandler GalleryUploadRequested;

        private void mnuUploadToGallery_Click(object sender, EventArgs e)
        {
            if (GalleryUploadRequested != null)
                GalleryUploadRequested(this, EventArgs.Empty);
        }

        private void mnuRename_Click(object sender, EventArgs e)
        {
            thumbnailGrid1.BeginRenameSelected();
        }

        private void mnuAutoRename_Click(object sender, EventArgs e)
        {
            AutoRenameSelectedFiles();
        }

        private void mnuRotateRight_Click(object sender, EventArgs e)
        {
            RotateSelectedFilesRight90();
        }

        /// <summary>
        /// Rotates and saves the selected files one by one. Each success refreshes that file's
        /// thumbnail right away. A failure is listed only when RotateRight90AndSave returns a
        /// non-empty error text. Listeners get a single FileContentChanged for all rotated files,
        /// and any failures are then shown together.
        /// </summary>
        private void RotateSelectedFilesRight90()
        {
            string[] paths = thumbnailGrid1.GetSelectedPaths();
            if (paths == null || paths.Length == 0)
                return;

            List<string> rotatedPaths = new List<string>();
            List<string> failedNames = new List<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                string filePath = paths[i];
                string error;
                if (YmImageLoader.RotateRight90AndSave(filePath, out error))
                {
                    rotatedPaths.Add(filePath);
                    RefreshThumbnailForPath(filePath);
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    failedNames.Add(error);
                }
            }

            if (rotatedPaths.Count > 0 && FileContentChanged != null)
                FileContentChanged(this, new ImageFileListEventArgs(rotatedPaths.ToArray()));

            if (failedNames.Count > 0)
            {
                MessageBox.Show("以下文件旋转保存失败：\n" + string.Join("\n", failedNames.ToArray()),
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Regenerates one thumbnail synchronously at the current size. The old cached image is
        /// removed and disposed first. If no new image can be made, the path has no cache entry and
        /// the grid item is updated with a null image.
        /// </summary>
        private void RefreshThumbnailForPath(string path)
        {
            Image oldCache;
            if (thumbCache.TryGetValue(path, out oldCache))
            {
                thumbCache.Remove(path);
                if (oldCache != null)
                    oldCache.Dispose();
            }

            Image thumb = CreateThumbnail(path, thumbSize);
            if (thumb != null)
                thumbCache[path] = thumb;
            thumbnailGrid1.AddOrUpdateItem(path, Path.GetFileNameWithoutExtension(path), thumb);
        }

        /// <summary>
        /// Renames the selection to the prefix plus consecutive numbers, in the order
        /// GetSelectedPaths returns, keeping each file's extension. Example: prefix "pic", start 5
        /// and a selection of a.jpg then b.png give pic5.jpg and pic6.png.
        /// </summary>
        private void AutoRenameSelectedFiles()
        {
            string[] paths = thumbnailGrid1.GetSelectedPaths();
            if (paths == null || paths.Length == 0)
                return;

            using (dlgAutoRename dlg = new dlgAutoRename())
            {
                if (dlg.ShowDialog(this.FindForm()) != DialogResult.OK)
                    return;

                string prefix = dlg.Prefix == null ? "" : dlg.Prefix.Trim();
                int startNumber = dlg.StartNumber;

                // An empty prefix, or one with invalid file-name characters, stops here with a
                // message.
                if (!ValidateNameWithoutExtension(prefix))
                    return;

                Dictionary<string, string> map = BuildAutoRenameMap(paths, prefix, startNumber);
                if (map == null)
                    return;

                // Ends quietly when every file already has its target name, ignoring case.
                bool hasChange = false;
                foreach (KeyValuePair<string, string> kv in map)
                {
                    if (!string.Equals(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        hasChange = true;
                        break;
                    }
                }
                if (!hasChange)
                    return;

                // All targets lie in the folder of the first selected path, which
                // BuildAutoRenameMap also uses.
                string directory = Path.GetDirectoryName(paths[0]);
                string[] backupPaths = new string[paths.Length];

                // Works in two passes. First, every changing file moves to a unique temporary
                // name; then each temporary file moves to its target. This lets names be exchanged
                // inside the selection, such as pic1.jpg and pic2.jpg swapping numbers, without a
                // move landing on a file that has not yet been moved away.
                List<string> newSelection = new List<string>();
                try
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        string oldPath = paths[i];
                        string newPath = map[oldPath];
                        newSelection.Add(newPath);

                        // An unchanged file gets a null backup slot, which both the second pass
                        // and the rollback treat as nothing to move.
                        if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                        {
                            backupPaths[i] = null;
                            continue;
                        }

                        string ext = Path.GetExtension(oldPath);
                        string backupPath = Path.Combine(directory, "__ym_tmp_" + Guid.NewGuid().ToString("N") + ext);
                        File.Move(oldPath, backupPath);
                        // The slot is filled only after the move succeeds, so the rollback never
                        // tries to restore a file that never moved.
                        backupPaths[i] = backupPath;
                    }

                    for (int i = 0; i < paths.Length; i++)
                    {
                        string oldPath = paths[i];
                        string newPath = map[oldPath];
                        if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        File.Move(backupPaths[i], newPath);
                        // The list, the cache and the grid follow each file as soon as it lands,
                        // and listeners hear of each rename separately.
                        UpdateFilePath(oldPath, newPath);
                        if (FileRenamed != null)
                            FileRenamed(this, new ImageFileRenameEventArgs(oldPath, newPath));
                    }

                    // The list is re-sorted and the grid rebuilt once at the end, and then the
                    // renamed files are selected again.
                    SortFilePaths();
                    RebuildGridDisplay();
                    thumbnailGrid1.SelectFiles(newSelection.ToArray());
                }
                catch (Exception ex)
                {
                    // Both passes are undone, so no file is left under a temporary name: a file
                    // that already reached its new name goes back to its temporary one first, then
                    // every temporary file takes its old name and listeners follow it back.
                    List<int> landed = new List<int>();
                    for (int i = 0; i < paths.Length; i++)
                    {
                        try
                        {
                            // If a backup slot is set but its temporary file is gone, the second
                            // pass already moved that file to its target. It is moved back to the
                            // temporary name and recorded as landed.
                            if (backupPaths[i] != null && !File.Exists(backupPaths[i]))
                            {
                                File.Move(map[paths[i]], backupPaths[i]);
                                landed.Add(i);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Every file that left its old name now returns to it. A FileRenamed event
                    // back to the old path is raised only for landed files, because only those
                    // were announced to listeners.
                    for (int i = 0; i < paths.Length; i++)
                    {
                        try
                        {
                            if (backupPaths[i] == null)
                                continue;
                            File.Move(backupPaths[i], paths[i]);
                            if (landed.Contains(i) && FileRenamed != null)
                                FileRenamed(this, new ImageFileRenameEventArgs(map[paths[i]], paths[i]));
                        }
                        catch
                        {
                        }
                    }
                    MessageBox.Show("自动命名失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Reloading rebuilds filePaths and the grid, which UpdateFilePath had already
                    // changed for the landed files.
                    RefreshCurrentDirectory();
                }
            }
        }

        /// <summary>
        /// Maps each selected path to the directory plus prefix plus (startNumber + i) plus the old
        /// extension, keyed ignoring case. A target that already exists is a conflict only when it
        /// is not itself a selected file, since those are moved away first. Any conflict shows a
        /// message and returns null. Numbers are not padded, so start 9 with three files gives 9,
        /// 10 and 11.
        /// </summary>
        private Dictionary<string, string> BuildAutoRenameMap(string[] paths, string prefix, int startNumber)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> selectedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < paths.Length; i++)
                selectedSet.Add(paths[i]);

            string directory = Path.GetDirectoryName(paths[0]);
            for (int i = 0; i < paths.Length; i++)
            {
                string oldPath = paths[i];
                string ext = Path.GetExtension(oldPath);
                string newName = prefix + (startNumber + i).ToString();
                string newPath = Path.Combine(directory, newName + ext);
                result[oldPath] = newPath;
            }

            foreach (KeyValuePair<string, string> item in result)
            {
                if (string.Equals(item.Key, item.Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (File.Exists(item.Value) && !selectedSet.Contains(item.Value))
                {
                    MessageBox.Show("目标文件名已存在，无法自动命名：\n" + item.Value,
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Rejects an empty name, or one that holds any character from
        /// Path.GetInvalidFileNameChars, and shows a message; the name is checked without an
        /// extension.
        /// </summary>
        private static bool ValidateNameWithoutExtension(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("文件名不能为空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                if (name.IndexOf(invalidChars[i]) >= 0)
                {
                    MessageBox.Show("文件名包含非法字符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }
            return true;
        }

        private void mnuRefresh_Click(object sender, EventArgs e)
        {
            RefreshCurrentDirectory();
        }

        private void mnuDelete_Click(object sender, EventArgs e)
        {
            DeleteSelectedFiles();
        }

        private void mnuSortNameAsc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.Name, true); }
        private void mnuSortNameDesc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.Name, false); }
        private void mnuSortSizeAsc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.Size, true); }
        private void mnuSortSizeDesc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.Size, false); }
        private void mnuSortModifiedAsc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.ModifiedDate, true); }
        private void mnuSortModifiedDesc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.ModifiedDate, false); }
        private void mnuSortCreatedAsc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.CreatedDate, true); }
        private void mnuSortCreatedDesc_Click(object sender, EventArgs e) { ApplySort(FileListSortField.CreatedDate, false); }

        /// <summary>
        /// The chosen order is stored even when no files are loaded, so it applies to the next
        /// folder.
        /// </summary>
        private void ApplySort(FileListSortField field, bool ascending)
        {
            sortField = field;
            sortAscending = ascending;

            if (filePaths.Count == 0)
                return;

            SortFilePaths();
            RebuildGridDisplay();
        }

        /// <summary>
        /// Sorts in place with a new comparer built from the current field and direction; the size
        /// and date comparisons read each file's information from the file system.
        /// </summary>
        private void SortFilePaths()
        {
            filePaths.Sort(new FilePathComparer(sortField, sortAscending));
        }

        /// <summary>
        /// Rebuilds the grid from filePaths through the filter, using only cached thumbnails; files
        /// not yet loaded get a null image. The selection is captured before ClearAll and
        /// reapplied, so sorting or filtering does not drop it.
        /// </summary>
        private void RebuildGridDisplay()
        {
            string[] oldSelection = thumbnailGrid1.GetSelectedPaths();
            thumbnailGrid1.ClearAll();

            List<string> visible = GetFilteredPaths();
            for (int i = 0; i < visible.Count; i++)
            {
                string path = visible[i];
                Image thumb = null;
                thumbCache.TryGetValue(path, out thumb);
                thumbnailGrid1.AddOrUpdateItem(path, Path.GetFileNameWithoutExtension(path), thumb);
            }

            if (oldSelection.Length > 0)
                thumbnailGrid1.SelectFiles(oldSelection);
            UpdateStatusText();
        }

        /// <summary>
        /// Keeps the order of filePaths.
        /// </summary>
        private List<string> GetFilteredPaths()
        {
            List<string> result = new List<string>();
            for (int i = 0; i < filePaths.Count; i++)
            {
                if (PathMatchesFilter(filePaths[i]))
                    result.Add(filePaths[i]);
            }
            return result;
        }

        /// <summary>
        /// The today-only check comes first, then the exclude keyword, then the include keyword;
        /// both keywords are case-insensitive substring tests on the name without its extension.
        /// Example, with include "cat" and exclude "raw": Cat1.png shows, cat_raw.jpg is hidden
        /// because exclude wins, and dog.jpg is hidden by the include.
        /// </summary>
        private bool PathMatchesFilter(string path)
        {
            if (chkTodayOnly.Checked && !IsFileFromToday(path))
                return false;

            string displayName = GetFileDisplayName(path);
            if (!string.IsNullOrEmpty(excludeKeyword)
                && displayName.IndexOf(excludeKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (string.IsNullOrEmpty(filterKeyword))
                return true;

            return displayName.IndexOf(filterKeyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Falls back to the full file name when nothing precedes the extension, as for a file
        /// called ".png".
        /// </summary>
        private static string GetFileDisplayName(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(name))
                name = Path.GetFileName(path);
            return name;
        }

        /// <summary>
        /// Compares the creation date with the local today. A file whose time cannot be read counts
        /// as not from today, so it is hidden while the box is checked.
        /// </summary>
        private static bool IsFileFromToday(string path)
        {
            try
            {
                return File.GetCreationTime(path).Date == DateTime.Today;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keywords are trimmed before the ordinal comparison, so typing only a trailing space
        /// changes nothing and causes no rebuild.
        /// </summary>
        private void ApplyFilter()
        {
            string newKeyword = txtFilter.Text == null ? "" : txtFilter.Text.Trim();
            string newExclude = txtExclude.Text == null ? "" : txtExclude.Text.Trim();
            if (string.Equals(filterKeyword, newKeyword, StringComparison.Ordinal)
                && string.Equals(excludeKeyword, newExclude, StringComparison.Ordinal))
                return;

            filterKeyword = newKeyword;
            excludeKeyword = newExclude;
            string[] oldSelection = thumbnailGrid1.GetSelectedPaths();
            RebuildGridDisplay();
            if (oldSelection.Length > 0)
                thumbnailGrid1.SelectFiles(oldSelection);
        }

        private void txtFilter_TextChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        private void txtExclude_TextChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// The keywords are unchanged here, so the grid is rebuilt directly; ApplyFilter's equality
        /// check would skip the rebuild.
        /// </summary>
        private void chkTodayOnly_CheckedChanged(object sender, EventArgs e)
        {
            string[] oldSelection = thumbnailGrid1.GetSelectedPaths();
            RebuildGridDisplay();
            if (oldSelection.Length > 0)
                thumbnailGrid1.SelectFiles(oldSelection);
        }

        /// <summary>
        /// Any field other than the three listed, which includes Name, shows the name label; the
        /// arrow shows the direction.
        /// </summary>
        private string GetSortDescription()
        {
            string fieldName;
            switch (sortField)
            {
                case FileListSortField.Size: fieldName = "大小"; break;
                case FileListSortField.ModifiedDate: fieldName = "修改日期"; break;
                case FileListSortField.CreatedDate: fieldName = "创建日期"; break;
                default: fieldName = "名称"; break;
            }
            return fieldName + (sortAscending ? "↑" : "↓");
        }

        /// <summary>
        /// Asks once for the whole selection, with No as the default button, then deletes file by
        /// file. Empty paths and files that no longer exist go to the failure list without a
        /// reason. Deleted files leave the list, the cache and the grid, and one FileDeleted event
        /// reports all of them.
        /// </summary>
        public void DeleteSelectedFiles()
        {
            string[] paths = thumbnailGrid1.GetSelectedPaths();
            if (paths.Length == 0)
                return;

            string msg;
            if (paths.Length == 1)
                msg = "确定要删除文件 \"" + Path.GetFileName(paths[0]) + "\" 吗？\n此操作不可恢复。";
            else
                msg = "确定要删除选中的 " + paths.Length + " 个文件吗？\n此操作不可恢复。";

            DialogResult result = MessageBox.Show(msg, "确认删除", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes)
                return;

            List<string> deleted = new List<string>();
            List<string> failed = new List<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                string filePath = paths[i];
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    failed.Add(filePath);
                    continue;
                }

                try
                {
                    File.Delete(filePath);
                    deleted.Add(filePath);
                }
                catch (Exception ex)
                {
                    failed.Add(filePath + "（" + ex.Message + "）");
                }
            }

            if (deleted.Count > 0)
            {
                RemoveFilesFromList(deleted.ToArray());
                if (FileDeleted != null)
                    FileDeleted(this, new ImageFileListEventArgs(deleted.ToArray()));
            }

            if (failed.Count > 0)
            {
                MessageBox.Show("以下文件删除失败：\n" + string.Join("\n", failed.ToArray()),
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// For each path, removes at most one matching list entry (ignoring case), disposes its
        /// cached thumbnail and removes the grid item; the status is refreshed once at the end.
        /// </summary>
        private void RemoveFilesFromList(string[] paths)
        {
            for (int p = 0; p < paths.Length; p++)
            {
                string filePath = paths[p];
                for (int i = filePaths.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(filePaths[i], filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        filePaths.RemoveAt(i);
                        break;
                    }
                }

                Image thumb;
                if (thumbCache.TryGetValue(filePath, out thumb))
                {
                    thumbCache.Remove(filePath);
                    if (thumb != null)
                        thumb.Dispose();
                }

                thumbnailGrid1.RemoveItem(filePath);
            }
            UpdateStatusText();
        }

        /// <summary>
        /// Hovering focuses the grid, except while IsRenaming is true.
        /// </summary>
        private void thumbnailGrid1_MouseEnter(object sender, EventArgs e)
        {
            if (!thumbnailGrid1.IsRenaming)
                thumbnailGrid1.Focus();
        }

        /// <summary>
        /// The public entry point clears both keywords.
        /// </summary>
        public void LoadDirectory(string folderPath)
        {
            LoadDirectory(folderPath, true);
        }

        /// <summary>
        /// Lists only the top level of the folder, keeps the files IsImageFile accepts and sorts
        /// them. A missing or empty path does nothing and keeps the previous folder. When
        /// clearFilter is false the keywords stay, which RefreshCurrentDirectory relies on.
        /// </summary>
        private void LoadDirectory(string folderPath, bool clearFilter)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return;

            currentFolder = folderPath;
            lblFolder.Text = folderPath;
            if (clearFilter)
            {
                txtFilter.Text = "";
                filterKeyword = "";
                txtExclude.Text = "";
                excludeKeyword = "";
            }

            filePaths.Clear();
            try
            {
                string[] files = Directory.GetFiles(folderPath);
                for (int i = 0; i < files.Length; i++)
                {
                    if (YmImageLoader.IsImageFile(files[i]))
                        filePaths.Add(files[i]);
                }
                SortFilePaths();
            }
            catch (Exception ex)
            {
                // The grid, the cache and any running load of the previous folder go too, so
                // nothing of it stays on show to be renamed or deleted.
                CancelLoading();
                // currentFolder already holds the failed path at this point, so a later refresh
                // retries that folder.
                ClearThumbnailViews();
                UpdateStatusText();
                MessageBox.Show("读取目录失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The status counts files before any thumbnail arrives. StartLoadThumbnails then adds
            // name-only items, and SelectFirstVisibleFile picks the top one in sort order.
            UpdateStatusText();
            StartLoadThumbnails();
            SelectFirstVisibleFile();
        }

        private void SelectFirstVisibleFile()
        {
            List<string> visible = GetFilteredPaths();
            if (visible == null || visible.Count == 0)
                return;
            thumbnailGrid1.SelectFile(visible[0]);
        }

        /// <summary>
        /// Patches one renamed file in place. The first list entry that equals oldPath (ignoring
        /// case) is replaced. The cache entry is moved, unless newPath already has one, in which
        /// case the moved image is disposed. The grid item is updated too. A file whose new name
        /// fails the filter leaves the grid but stays in filePaths.
        /// </summary>
        public void UpdateFilePath(string oldPath, string newPath)
        {
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath))
                return;

            for (int i = 0; i < filePaths.Count; i++)
            {
                if (string.Equals(filePaths[i], oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    filePaths[i] = newPath;
                    break;
                }
            }

            Image thumb;
            if (thumbCache.TryGetValue(oldPath, out thumb))
            {
                thumbCache.Remove(oldPath);
                if (!thumbCache.ContainsKey(newPath))
                    thumbCache[newPath] = thumb;
                else if (thumb != null)
                    thumb.Dispose();
            }

            thumbnailGrid1.UpdateItemPath(oldPath, newPath, Path.GetFileNameWithoutExtension(newPath));
            if (!PathMatchesFilter(newPath))
                thumbnailGrid1.RemoveItem(newPath);
            // Only a name sort depends on the new name, so only then are the list and the grid
            // reordered.
            if (sortField == FileListSortField.Name)
            {
                SortFilePaths();
                RebuildGridDisplay();
            }
        }

        public void SelectFile(string filePath)
        {
            thumbnailGrid1.SelectFile(filePath);
        }

        /// <summary>
        /// Loading is cancelled before the cache is disposed, so later reports from the old worker
        /// no longer match the generation and are discarded.
        /// </summary>
        public void ClearList()
        {
            CancelLoading();
            ClearThumbnailCache();
            thumbnailGrid1.ClearAll();
            filePaths.Clear();
            currentFolder = "";
            lblFolder.Text = "未打开目录";
            txtFilter.Text = "";
            filterKeyword = "";
            txtExclude.Text = "";
            excludeKeyword = "";
            UpdateStatusText();
        }

        private void thumbnailGrid1_SelectionChanged(object sender, EventArgs e)
        {
            UpdateStatusText();
        }

        private void thumbnailGrid1_ItemsOpenRequested(object sender, EventArgs e)
        {
            string[] paths = thumbnailGrid1.GetSelectedPaths();
            if (paths.Length == 0)
                return;

            if (FileOpenRequested != null)
                FileOpenRequested(this, new ImageFileListEventArgs(paths));
        }

        private void thumbnailGrid1_ItemsDeleteRequested(object sender, EventArgs e)
        {
            DeleteSelectedFiles();
        }

        /// <summary>
        /// Turns the grid's inline edit into a real file move. An unchanged name, an invalid name
        /// or an existing target ends without touching the disk. A failed move shows the error and
        /// leaves the list unchanged.
        /// </summary>
        private void thumbnailGrid1_ItemRenamed(object sender, ThumbnailRenameEventArgs e)
        {
            string oldPath = e.OldPath;
            string newNameWithoutExt = e.NewName;

            string newPath = "";
            if (!TryBuildRenamedPath(oldPath, newNameWithoutExt, out newPath))
                return;

            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                File.Move(oldPath, newPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("重命名失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            UpdateFilePath(oldPath, newPath);
            if (FileRenamed != null)
                FileRenamed(this, new ImageFileRenameEventArgs(oldPath, newPath));
        }

        /// <summary>
        /// The grid changes its own size. The value is read back and clamped, written to the grid
        /// again if it was out of range, and thumbnails are rebuilt only on a real change.
        /// </summary>
        private void thumbnailGrid1_ThumbSizeChanged(object sender, EventArgs e)
        {
            int oldSize = thumbSize;
            thumbSize = thumbnailGrid1.ThumbSize;
            if (thumbSize < MinThumbSize)
            {
                thumbSize = MinThumbSize;
                thumbnailGrid1.ThumbSize = thumbSize;
            }
            if (thumbSize > MaxThumbSize)
            {
                thumbSize = MaxThumbSize;
                thumbnailGrid1.ThumbSize = thumbSize;
            }

            if (thumbSize != oldSize)
                RebuildThumbnails();
        }

        /// <summary>
        /// Builds the target in the old folder with the old extension, so a.jpg renamed to b gives
        /// b.jpg. A name identical to the current one, compared case-sensitively, returns oldPath
        /// with true so that the caller does nothing. Any other name whose target already exists is
        /// refused with a message.
        /// </summary>
        private static bool TryBuildRenamedPath(string oldPath, string newNameWithoutExt, out string newPath)
        {
            newPath = "";
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newNameWithoutExt))
            {
                MessageBox.Show("文件名不能为空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                if (newNameWithoutExt.IndexOf(invalidChars[i]) >= 0)
                {
                    MessageBox.Show("文件名包含非法字符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }

            FileInfo oldInfo = new FileInfo(oldPath);
            if (newNameWithoutExt == Path.GetFileNameWithoutExtension(oldInfo.Name))
            {
                newPath = oldPath;
                return true;
            }

            newPath = Path.Combine(oldInfo.DirectoryName, newNameWithoutExt + oldInfo.Extension);
            if (File.Exists(newPath))
            {
                MessageBox.Show(newPath + " 已存在，无法改名。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes every cached image and resets cachedThumbSize to 0, so the next
        /// RebuildThumbnails cannot reuse anything.
        /// </summary>
        private void ClearThumbnailCache()
        {
            foreach (KeyValuePair<string, Image> item in thumbCache)
            {
                if (item.Value != null)
                    item.Value.Dispose();
            }
            thumbCache.Clear();
            cachedThumbSize = 0;
        }

        /// <summary>
        /// Starts a fresh background load. Any running worker is cancelled and the cache and the
        /// grid are emptied. Visible files are added with no image, so their names appear at once.
        /// A worker then makes thumbnails for every file, hidden ones included, so later filter
        /// changes find them cached.
        /// </summary>
        private void StartLoadThumbnails()
        {
            CancelLoading();
            ClearThumbnailViews();

            if (filePaths.Count == 0)
            {
                UpdateStatusText();
                return;
            }

            for (int i = 0; i < filePaths.Count; i++)
            {
                string path = filePaths[i];
                if (!PathMatchesFilter(path))
                    continue;
                thumbnailGrid1.AddOrUpdateItem(path, Path.GetFileNameWithoutExtension(path), null);
            }

            // Each load gets a new generation number from the CancelLoading call above. Progress
            // reports from an older worker compare unequal and are discarded, because CancelAsync
            // only stops that worker at its next loop check and reports already queued still
            // arrive.
            int generation = loadGeneration;
            // The worker gets its own copy of the list and of the size, so later changes on the UI
            // thread do not affect the running loop.
            List<string> pathsToLoad = new List<string>(filePaths);

            loadWorker = new BackgroundWorker();
            loadWorker.WorkerReportsProgress = true;
            loadWorker.WorkerSupportsCancellation = true;

            // Runs on a pool thread. It checks for cancellation before each file and hands each
            // result to the UI thread through ReportProgress; a thumbnail that could not be made
            // is reported as null.
            loadWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                BackgroundWorker bw = (BackgroundWorker)sender;
                ThumbnailLoadContext ctx = (ThumbnailLoadContext)e.Argument;

                for (int i = 0; i < ctx.Paths.Count; i++)
                {
                    if (bw.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    string path = ctx.Paths[i];
                    Image thumb = CreateThumbnail(path, ctx.ThumbSize);
                    bw.ReportProgress(i, new ThumbnailLoadItem(path, thumb, Path.GetFileName(path)));
                }
            };
            // Runs on the UI thread. A report from a superseded load is discarded and its image
            // disposed, since nothing else holds that image.
            loadWorker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                if (generation != loadGeneration)
                {
                    ThumbnailLoadItem oldItem = e.UserState as ThumbnailLoadItem;
                    if (oldItem != null && oldItem.Thumbnail != null)
                        oldItem.Thumbnail.Dispose();
                    return;
                }

                ThumbnailLoadItem item = e.UserState as ThumbnailLoadItem;
                if (item == null)
                    return;

                ApplyLoadedThumbnail(item);
                UpdateStatusText();
            };
            // Sets cachedThumbSize to the current thumbSize, which RebuildThumbnails later
            // compares against, and refreshes the status and the layout.
            loadWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                cachedThumbSize = thumbSize;
                UpdateStatusText();
                thumbnailGrid1.RefreshLayout();
            };

            ThumbnailLoadContext context = new ThumbnailLoadContext();
            context.Paths = pathsToLoad;
            context.ThumbSize = thumbSize;
            loadWorker.RunWorkerAsync(context);
        }

        /// <summary>
        /// With no worker, or an idle one, only the generation changes. Otherwise cancellation is
        /// requested and takes effect at the worker's next loop check.
        /// </summary>
        private void CancelLoading()
        {
            // Reports the cancelled worker has already queued no longer match and are discarded.
            loadGeneration++;
            if (loadWorker != null && loadWorker.IsBusy)
                loadWorker.CancelAsync();
        }

        private void ClearThumbnailViews()
        {
            ClearThumbnailCache();
            thumbnailGrid1.ClearAll();
        }

        /// <summary>
        /// A failed thumbnail is not cached, so the grid keeps its null image. If the path was
        /// cached in the meantime, for example by RefreshThumbnailForPath after a rotate, the
        /// incoming image is disposed and the existing one kept. Hidden files are cached but not
        /// added to the grid.
        /// </summary>
        private void ApplyLoadedThumbnail(ThumbnailLoadItem item)
        {
            if (item.Thumbnail == null)
                return;

            string path = item.FilePath;
            if (thumbCache.ContainsKey(path))
            {
                item.Thumbnail.Dispose();
                return;
            }

            thumbCache[path] = item.Thumbnail;
            if (!PathMatchesFilter(path))
                return;
            thumbnailGrid1.AddOrUpdateItem(item.FilePath, Path.GetFileNameWithoutExtension(item.FileName), item.Thumbnail);
        }

        /// <summary>
        /// Reuses the cache when shrinking. With thumbnails loaded at 128, a new size of 96 only
        /// relays out the grid, while 160, or an empty cache, starts a full reload.
        /// </summary>
        private void RebuildThumbnails()
        {
            UpdateStatusText();
            if (filePaths.Count == 0)
            {
                thumbnailGrid1.RefreshLayout();
                return;
            }

            if (thumbCache.Count > 0 && thumbSize <= cachedThumbSize)
            {
                thumbnailGrid1.RefreshLayout();
                return;
            }

            StartLoadThumbnails();
        }

        /// <summary>
        /// With 10 files, 3 passing the filter and 2 selected, the text uses the "3 of 10" form and
        /// adds the selected count, followed by the sort, the size and the key hints.
        /// GetFilteredPaths runs on every call, so with today-only checked it reads every file's
        /// creation time.
        /// </summary>
        private void UpdateStatusText()
        {
            int selCount = thumbnailGrid1.SelectedCount;
            string selText = selCount > 0 ? " | 已选 " + selCount + " 张" : "";
            int visibleCount = GetFilteredPaths().Count;
            string countText = visibleCount == filePaths.Count
                ? "共 " + filePaths.Count + " 张"
                : "显示 " + visibleCount + " / 共 " + filePaths.Count + " 张";
            lblStatus.Text = countText + selText
                + " | " + GetSortDescription()
                + " | 缩略图 " + thumbSize + "px | 双击打开 | Ctrl+A全选 | F2改名 | Del删除 | Ctrl+滚轮缩放";
            btnSelectAll.Enabled = thumbnailGrid1.ItemCount > 0;
        }

        /// <summary>
        /// Natural order: runs of digits compare by numeric value, and other characters compare one
        /// by one ignoring case; null sorts before any string. Digit runs compare by length once
        /// leading zeros are dropped, then digit by digit, so img2 sorts before img10. Equal values
        /// with different zero padding are ordered by run length, so img7 comes before img007.
        /// </summary>
        private static int CompareNaturalString(string x, string y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            int index1 = 0;
            int index2 = 0;
            while (index1 < x.Length && index2 < y.Length)
            {
                char c1 = x[index1];
                char c2 = y[index2];

                if (char.IsDigit(c1) && char.IsDigit(c2))
                {
                    int digitStart1 = index1;
                    while (index1 < x.Length && char.IsDigit(x[index1])) index1++;
                    int digitStart2 = index2;
                    while (index2 < y.Length && char.IsDigit(y[index2])) index2++;

                    string digits1 = x.Substring(digitStart1, index1 - digitStart1);
                    string digits2 = y.Substring(digitStart2, index2 - digitStart2);

                    int trimZeros1 = 0;
                    while (trimZeros1 < digits1.Length && digits1[trimZeros1] == '0') trimZeros1++;
                    int trimZeros2 = 0;
                    while (trimZeros2 < digits2.Length && digits2[trimZeros2] == '0') trimZeros2++;

                    int len1 = digits1.Length - trimZeros1;
                    int len2 = digits2.Length - trimZeros2;

                    if (len1 == 0 && len2 == 0)
                    {
                        int tie = digits2.Length.CompareTo(digits1.Length);
                        if (tie != 0)
                            return tie;
                        continue;
                    }

                    if (len1 != len2)
                        return len1.CompareTo(len2);

                    for (int i = 0; i < len1; i++)
                    {
                        char d1 = digits1[trimZeros1 + i];
                        char d2 = digits2[trimZeros2 + i];
                        if (d1 != d2)
                            return d1.CompareTo(d2);
                    }

                    if (digits1.Length != digits2.Length)
                        return digits1.Length.CompareTo(digits2.Length);
                }
                else
                {
                    int cmp = char.ToUpperInvariant(c1).CompareTo(char.ToUpperInvariant(c2));
                    if (cmp != 0)
                        return cmp;
                    index1++;
                    index2++;
                }
            }

            // When one string is a prefix of the other, the shorter sorts first, so "a" comes
            // before "a1".
            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// Scales the image to fit a maxSize square while keeping its aspect ratio, enlarging small
        /// images too. Example: 400x200 at 96 takes the smaller factor, 0.24, giving 96x48; each
        /// side is at least 1. Any failure returns null. The source image is disposed in every
        /// case, and the new bitmap only on failure, since on success the caller owns it.
        /// </summary>
        private static Image CreateThumbnail(string filePath, int maxSize)
        {
            Image srcImage = null;
            Bitmap thumb = null;
            try
            {
                srcImage = YmImageLoader.LoadFromPath(filePath);
                if (srcImage == null)
                    return null;

                int w = srcImage.Width;
                int h = srcImage.Height;
                if (w <= 0 || h <= 0)
                    return null;

                double scale = (double)maxSize / w;
                if ((double)maxSize / h < scale)
                    scale = (double)maxSize / h;

                int newW = (int)(w * scale);
                int newH = (int)(h * scale);
                if (newW < 1) newW = 1;
                if (newH < 1) newH = 1;

                thumb = new Bitmap(newW, newH);
                using (Graphics g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(srcImage, 0, 0, newW, newH);
                }
                return thumb;
            }
            catch
            {
                if (thumb != null)
                    thumb.Dispose();
                return null;
            }
            finally
            {
                if (srcImage != null)
                    srcImage.Dispose();
            }
        }

        /// <summary>
        /// Cancelling first moves the generation on, so reports still queued from the worker
        /// dispose their images instead of using the cleared cache.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelLoading();
                ClearThumbnailCache();
            }
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls added later dock first, so panelTop and panelBottom take the edges before the
        /// grid fills the rest; inside panelTop, lblFolder sits above the filter row and the
        /// exclude row. The today-only box starts checked, so a newly loaded folder shows only
        /// files created today. The context menu is attached to the grid.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFolder = new Label();
            this.lblStatus = new Label();
            this.thumbnailGrid1 = new ThumbnailGridControl();
            this.panelTop = new Panel();
            this.panelExcludeFilter = new Panel();
            this.lblExclude = new Label();
            this.txtExclude = new TextBox();
            this.panelFilter = new Panel();
            this.btnSelectAll = new Button();
            this.chkTodayOnly = new CheckBox();
            this.lblFilter = new Label();
            this.txtFilter = new TextBox();
            this.panelBottom = new Panel();
            this.contextMenuStrip1 = new ContextMenuStrip();
            this.mnuOpen = new ToolStripMenuItem();
            this.mnuSelectAll = new ToolStripMenuItem();
            this.mnuRename = new ToolStripMenuItem();
            this.mnuAutoRename = new ToolStripMenuItem();
            this.mnuRotateRight = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.mnuUploadToGallery = new ToolStripMenuItem();
            this.mnuDelete = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.mnuSort = new ToolStripMenuItem();
            this.mnuSortNameAsc = new ToolStripMenuItem();
            this.mnuSortNameDesc = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.mnuSortSizeAsc = new ToolStripMenuItem();
            this.mnuSortSizeDesc = new ToolStripMenuItem();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.mnuSortModifiedAsc = new ToolStripMenuItem();
            this.mnuSortModifiedDesc = new ToolStripMenuItem();
            this.toolStripSeparator5 = new ToolStripSeparator();
            this.mnuSortCreatedAsc = new ToolStripMenuItem();
            this.mnuSortCreatedDesc = new ToolStripMenuItem();
            this.mnuRefresh = new ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.panelTop.SuspendLayout();
            this.panelExcludeFilter.SuspendLayout();
            this.panelFilter.SuspendLayout();
            this.panelBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.panelExcludeFilter);
            this.panelTop.Controls.Add(this.panelFilter);
            this.panelTop.Controls.Add(this.lblFolder);
            this.panelTop.Dock = DockStyle.Top;
            this.panelTop.Location = new Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new Padding(4, 4, 4, 2);
            this.panelTop.Size = new Size(200, 78);
            this.panelTop.TabIndex = 0;
            // 
            // lblFolder
            // 
            this.lblFolder.Dock = DockStyle.Top;
            this.lblFolder.ForeColor = Color.FromArgb(64, 64, 64);
            this.lblFolder.Location = new Point(4, 4);
            this.lblFolder.Name = "lblFolder";
            this.lblFolder.Size = new Size(192, 20);
            this.lblFolder.TabIndex = 0;
            this.lblFolder.Text = "未打开目录";
            this.lblFolder.TextAlign = ContentAlignment.MiddleLeft;
            this.lblFolder.AutoEllipsis = true;
            // 
            // panelExcludeFilter
            // 
            this.panelExcludeFilter.Controls.Add(this.txtExclude);
            this.panelExcludeFilter.Controls.Add(this.lblExclude);
            this.panelExcludeFilter.Dock = DockStyle.Top;
            this.panelExcludeFilter.Location = new Point(4, 50);
            this.panelExcludeFilter.Name = "panelExcludeFilter";
            this.panelExcludeFilter.Padding = new Padding(0, 2, 0, 0);
            this.panelExcludeFilter.Size = new Size(192, 26);
            this.panelExcludeFilter.TabIndex = 2;
            // 
            // lblExclude
            // 
            this.lblExclude.AutoSize = true;
            this.lblExclude.Dock = DockStyle.Left;
            this.lblExclude.ForeColor = Color.FromArgb(64, 64, 64);
            this.lblExclude.Location = new Point(0, 2);
            this.lblExclude.Name = "lblExclude";
            this.lblExclude.Padding = new Padding(0, 4, 4, 0);
            this.lblExclude.Size = new Size(41, 16);
            this.lblExclude.TabIndex = 0;
            this.lblExclude.Text = "排除:";
            this.lblExclude.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtExclude
            // 
            this.txtExclude.Dock = DockStyle.Fill;
            this.txtExclude.Location = new Point(41, 2);
            this.txtExclude.Name = "txtExclude";
            this.txtExclude.Size = new Size(151, 21);
            this.txtExclude.TabIndex = 1;
            this.txtExclude.TextChanged += new EventHandler(this.txtExclude_TextChanged);
            // 
            // panelFilter
            // 
            this.panelFilter.Controls.Add(this.txtFilter);
            this.panelFilter.Controls.Add(this.chkTodayOnly);
            this.panelFilter.Controls.Add(this.btnSelectAll);
            this.panelFilter.Controls.Add(this.lblFilter);
            this.panelFilter.Dock = DockStyle.Top;
            this.panelFilter.Location = new Point(4, 24);
            this.panelFilter.Name = "panelFilter";
            this.panelFilter.Padding = new Padding(0, 2, 0, 0);
            this.panelFilter.Size = new Size(192, 26);
            this.panelFilter.TabIndex = 1;
            // 
            // btnSelectAll
            // 
            this.btnSelectAll.Dock = DockStyle.Right;
            this.btnSelectAll.Location = new Point(142, 2);
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Size = new Size(50, 24);
            this.btnSelectAll.TabIndex = 2;
            this.btnSelectAll.Text = "全选";
            this.btnSelectAll.UseVisualStyleBackColor = true;
            this.btnSelectAll.Click += new EventHandler(this.btnSelectAll_Click);
            // 
            // chkTodayOnly
            // 
            this.chkTodayOnly.AutoSize = true;
            this.chkTodayOnly.Checked = true;
            this.chkTodayOnly.CheckState = CheckState.Checked;
            this.chkTodayOnly.Dock = DockStyle.Right;
            this.chkTodayOnly.ForeColor = Color.FromArgb(64, 64, 64);
            this.chkTodayOnly.Location = new Point(42, 2);
            this.chkTodayOnly.Name = "chkTodayOnly";
            this.chkTodayOnly.Padding = new Padding(0, 3, 4, 0);
            this.chkTodayOnly.Size = new Size(84, 20);
            this.chkTodayOnly.TabIndex = 3;
            this.chkTodayOnly.Text = "只显示今日";
            this.chkTodayOnly.UseVisualStyleBackColor = true;
            this.chkTodayOnly.CheckedChanged += new EventHandler(this.chkTodayOnly_CheckedChanged);
            // 
            // lblFilter
            // 
            this.lblFilter.AutoSize = true;
            this.lblFilter.Dock = DockStyle.Left;
            this.lblFilter.ForeColor = Color.FromArgb(64, 64, 64);
            this.lblFilter.Location = new Point(0, 2);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Padding = new Padding(0, 4, 4, 0);
            this.lblFilter.Size = new Size(41, 16);
            this.lblFilter.TabIndex = 0;
            this.lblFilter.Text = "过滤:";
            this.lblFilter.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtFilter
            // 
            this.txtFilter.Dock = DockStyle.Fill;
            this.txtFilter.Location = new Point(41, 2);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new Size(151, 21);
            this.txtFilter.TabIndex = 1;
            this.txtFilter.TextChanged += new EventHandler(this.txtFilter_TextChanged);
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.lblStatus);
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Location = new Point(0, 430);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Padding = new Padding(4, 2, 4, 4);
            this.panelBottom.Size = new Size(200, 22);
            this.panelBottom.TabIndex = 1;
            // 
            // lblStatus
            // 
            this.lblStatus.Dock = DockStyle.Fill;
            this.lblStatus.ForeColor = Color.Gray;
            this.lblStatus.Location = new Point(4, 2);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(192, 16);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Ctrl+滚轮 缩放缩略图";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                this.mnuOpen,
                this.mnuSelectAll,
                this.mnuRename,
                this.mnuAutoRename,
                this.mnuRotateRight,
                this.toolStripSeparator1,
                this.mnuUploadToGallery,
                this.mnuDelete,
                this.toolStripSeparator2,
                this.mnuSort,
                this.mnuRefresh});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(153, 142);
            this.contextMenuStrip1.Opening += new CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // mnuOpen
            // 
            this.mnuOpen.Name = "mnuOpen";
            this.mnuOpen.Size = new Size(100, 22);
            this.mnuOpen.Text = "打开";
            this.mnuOpen.Click += new EventHandler(this.mnuOpen_Click);
            // 
            // mnuSelectAll
            // 
            this.mnuSelectAll.Name = "mnuSelectAll";
            this.mnuSelectAll.ShortcutKeys = Keys.Control | Keys.A;
            this.mnuSelectAll.Size = new Size(180, 22);
            this.mnuSelectAll.Text = "全选";
            this.mnuSelectAll.Click += new EventHandler(this.mnuSelectAll_Click);
            // 
            // mnuRename
            // 
            this.mnuRename.Name = "mnuRename";
            this.mnuRename.Size = new Size(100, 22);
            this.mnuRename.Text = "改名";
            this.mnuRename.Click += new EventHandler(this.mnuRename_Click);
            // 
            // mnuAutoRename
            // 
            this.mnuAutoRename.Name = "mnuAutoRename";
            this.mnuAutoRename.Size = new Size(152, 22);
            this.mnuAutoRename.Text = "自动命名...";
            this.mnuAutoRename.Click += new EventHandler(this.mnuAutoRename_Click);
            // 
            // mnuRotateRight
            // 
            this.mnuRotateRight.Name = "mnuRotateRight";
            this.mnuRotateRight.Size = new Size(180, 22);
            this.mnuRotateRight.Text = "向右旋转90°并保存";
            this.mnuRotateRight.Click += new EventHandler(this.mnuRotateRight_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(149, 6);
            // 
            // mnuUploadToGallery
            // 
            this.mnuUploadToGallery.Name = "mnuUploadToGallery";
            this.mnuUploadToGallery.Size = new Size(152, 22);
            this.mnuUploadToGallery.Text = "上传到图集...";
            this.mnuUploadToGallery.Click += new EventHandler(this.mnuUploadToGallery_Click);
            // 
            // mnuDelete
            // 
            this.mnuDelete.Name = "mnuDelete";
            this.mnuDelete.Size = new Size(100, 22);
            this.mnuDelete.Text = "删除";
            this.mnuDelete.Click += new EventHandler(this.mnuDelete_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(149, 6);
            // 
            // mnuSort
            // 
            this.mnuSort.DropDownItems.AddRange(new ToolStripItem[] {
                this.mnuSortNameAsc,
                this.mnuSortNameDesc,
                this.toolStripSeparator3,
                this.mnuSortSizeAsc,
                this.mnuSortSizeDesc,
                this.toolStripSeparator4,
                this.mnuSortModifiedAsc,
                this.mnuSortModifiedDesc,
                this.toolStripSeparator5,
                this.mnuSortCreatedAsc,
                this.mnuSortCreatedDesc});
            this.mnuSort.Name = "mnuSort";
            this.mnuSort.Size = new Size(152, 22);
            this.mnuSort.Text = "排序";
            // 
            // mnuSortNameAsc
            // 
            this.mnuSortNameAsc.Name = "mnuSortNameAsc";
            this.mnuSortNameAsc.Size = new Size(180, 22);
            this.mnuSortNameAsc.Text = "名称 (升序 A→Z)";
            this.mnuSortNameAsc.Click += new EventHandler(this.mnuSortNameAsc_Click);
            // 
            // mnuSortNameDesc
            // 
            this.mnuSortNameDesc.Name = "mnuSortNameDesc";
            this.mnuSortNameDesc.Size = new Size(180, 22);
            this.mnuSortNameDesc.Text = "名称 (降序 Z→A)";
            this.mnuSortNameDesc.Click += new EventHandler(this.mnuSortNameDesc_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(177, 6);
            // 
            // mnuSortSizeAsc
            // 
            this.mnuSortSizeAsc.Name = "mnuSortSizeAsc";
            this.mnuSortSizeAsc.Size = new Size(180, 22);
            this.mnuSortSizeAsc.Text = "大小 (升序 小→大)";
            this.mnuSortSizeAsc.Click += new EventHandler(this.mnuSortSizeAsc_Click);
            // 
            // mnuSortSizeDesc
            // 
            this.mnuSortSizeDesc.Name = "mnuSortSizeDesc";
            this.mnuSortSizeDesc.Size = new Size(180, 22);
            this.mnuSortSizeDesc.Text = "大小 (降序 大→小)";
            this.mnuSortSizeDesc.Click += new EventHandler(this.mnuSortSizeDesc_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(177, 6);
            // 
            // mnuSortModifiedAsc
            // 
            this.mnuSortModifiedAsc.Name = "mnuSortModifiedAsc";
            this.mnuSortModifiedAsc.Size = new Size(180, 22);
            this.mnuSortModifiedAsc.Text = "修改日期 (升序 旧→新)";
            this.mnuSortModifiedAsc.Click += new EventHandler(this.mnuSortModifiedAsc_Click);
            // 
            // mnuSortModifiedDesc
            // 
            this.mnuSortModifiedDesc.Name = "mnuSortModifiedDesc";
            this.mnuSortModifiedDesc.Size = new Size(180, 22);
            this.mnuSortModifiedDesc.Text = "修改日期 (降序 新→旧)";
            this.mnuSortModifiedDesc.Click += new EventHandler(this.mnuSortModifiedDesc_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new Size(177, 6);
            // 
            // mnuSortCreatedAsc
            // 
            this.mnuSortCreatedAsc.Name = "mnuSortCreatedAsc";
            this.mnuSortCreatedAsc.Size = new Size(180, 22);
            this.mnuSortCreatedAsc.Text = "创建日期 (升序 旧→新)";
            this.mnuSortCreatedAsc.Click += new EventHandler(this.mnuSortCreatedAsc_Click);
            // 
            // mnuSortCreatedDesc
            // 
            this.mnuSortCreatedDesc.Name = "mnuSortCreatedDesc";
            this.mnuSortCreatedDesc.Size = new Size(180, 22);
            this.mnuSortCreatedDesc.Text = "创建日期 (降序 新→旧)";
            this.mnuSortCreatedDesc.Click += new EventHandler(this.mnuSortCreatedDesc_Click);
            // 
            // mnuRefresh
            // 
            this.mnuRefresh.Name = "mnuRefresh";
            this.mnuRefresh.Size = new Size(152, 22);
            this.mnuRefresh.Text = "刷新";
            this.mnuRefresh.Click += new EventHandler(this.mnuRefresh_Click);
            // 
            // thumbnailGrid1
            // 
            this.thumbnailGrid1.ContextMenuStrip = this.contextMenuStrip1;
            this.thumbnailGrid1.Dock = DockStyle.Fill;
            this.thumbnailGrid1.Location = new Point(0, 78);
            this.thumbnailGrid1.Name = "thumbnailGrid1";
            this.thumbnailGrid1.Size = new Size(200, 352);
            this.thumbnailGrid1.TabIndex = 2;
            // 
            // ucImageFileList
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(250, 250, 250);
            this.Controls.Add(this.thumbnailGrid1);
            this.Controls.Add(this.panelBottom);
            this.Controls.Add(this.panelTop);
            this.Name = "ucImageFileList";
            this.Size = new Size(200, 452);
            this.panelTop.ResumeLayout(false);
            this.panelExcludeFilter.ResumeLayout(false);
            this.panelExcludeFilter.PerformLayout();
            this.panelFilter.ResumeLayout(false);
            this.panelFilter.PerformLayout();
            this.panelBottom.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Input handed to the worker: its own copy of the paths and the size to render at.
        /// </summary>
        private class ThumbnailLoadContext
        {
            public List<string> Paths;
            public int ThumbSize;
        }

        private enum FileListSortField
        {
            Name,
            Size,
            ModifiedDate,
            CreatedDate
        }

        /// <summary>
        /// Compares file paths by the chosen field and breaks ties by the natural order of the full
        /// path. The whole result is multiplied by direction, so descending order also reverses the
        /// tie-break and the placement of null. Example: for sizes of 10 KB and 20 KB under
        /// descending order, -1 times -1 gives 1, so the larger file comes first.
        /// </summary>
        private class FilePathComparer : IComparer<string>
        {
            private FileListSortField sortField;
            private int direction;

            public FilePathComparer(FileListSortField field, bool ascending)
            {
                sortField = field;
                direction = ascending ? 1 : -1;
            }

            public int Compare(string x, string y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1 * direction;
                if (y == null)
                    return direction;

                int result = 0;
                // Any error while reading either file, such as the length of a file that no longer
                // exists, makes the pair compare by the natural order of the full paths.
                try
                {
                    FileInfo fi1 = new FileInfo(x);
                    FileInfo fi2 = new FileInfo(y);

                    switch (sortField)
                    {
                        case FileListSortField.Size:
                            result = fi1.Length.CompareTo(fi2.Length);
                            break;
                        case FileListSortField.ModifiedDate:
                            result = fi1.LastWriteTime.CompareTo(fi2.LastWriteTime);
                            break;
                        case FileListSortField.CreatedDate:
                            result = fi1.CreationTime.CompareTo(fi2.CreationTime);
                            break;
                        default:
                            result = CompareNaturalString(fi1.Name, fi2.Name);
                            break;
                    }
                }
                catch
                {
                    result = CompareNaturalString(x, y);
                }

                // 主排序字段相同时，再按文件名自然顺序做二次排序，保证稳定性
                if (result == 0)
                    result = CompareNaturalString(x, y);

                return result * direction;
            }
        }

        /// <summary>
        /// One worker result passed through ReportProgress. The UI-thread handler takes over
        /// Thumbnail and either caches or disposes it. FileName includes the extension, which
        /// ApplyLoadedThumbnail strips for display.
        /// </summary>
        private class ThumbnailLoadItem
        {
            public string FilePath;
            public Image Thumbnail;
            public string FileName;

            public ThumbnailLoadItem(string filePath, Image thumbnail, string fileName)
            {
                FilePath = filePath;
                Thumbnail = thumbnail;
                FileName = fileName;
            }
        }
    }
}
