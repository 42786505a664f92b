/*
 * Shows a folder's image files in a list beside a tab control in which every page holds one
 * picture view. A page's Tag is the full path of its file, and an empty string marks the blank
 * page that new files fill first. Opening files finds or adds pages and selects the last one.
 * Showing a page loads its image and makes the list select that file, loading its folder when
 * needed. Events from the list and the views keep pages and list in step, and a timer picks up
 * files passed on by later launches.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FenraTec
{
    /// <summary>
    /// 主窗口：左侧是目录的缩略图列表，右侧是图片页签。
    /// </summary>
    public class Ymain : Form
    {
        /// <summary>
        /// Paths from the command line, opened in OnShown rather than in the constructor.
        /// </summary>
        private readonly string[] startFiles;

        public Ymain() : this(new string[0])
        {
        }

        public Ymain(string[] argv)
        {
            InitializeComponent();
            startFiles = argv;

            fileList.FileOpenRequested += delegate(object sender, ImageFileListEventArgs e) { OpenFiles(e.FilePaths); };
            fileList.FileRenamed += fileList_FileRenamed;
            fileList.FileDeleted += fileList_FileDeleted;
            fileList.FileContentChanged += fileList_FileContentChanged;
            fileList.GalleryUploadRequested += delegate { ShowGalleryUpload(fileList.GetSelectedFilePathsForUpload()); };
            tabPages.SelectedIndexChanged += delegate { ShowPageFile(tabPages.SelectedTab); };

            GallerySession.Load();
            UpdateGalleryMenu();
            // Creates the blank page, so the tab control never starts empty.
            AddPage("");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The argument file timer starts only after the start files are opened, so files from
            // later launches open after them.
            OpenFiles(startFiles);
            argumentFileTimer.Start();
        }

        /// <summary>
        /// Opens a page per file, or shows the page already open, and shows the last one.
        /// </summary>
        public void OpenFiles(string[] paths)
        {
            TabPage last = null;
            foreach (string arg in paths)
            {
                // Empty entries and paths that are not existing files, such as folders, are
                // skipped silently.
                if (String.IsNullOrEmpty(arg) || !File.Exists(arg))
                {
                    continue;
                }

                // Full paths let the Tag comparison in FindPage match however the file was named,
                // for example relative to the working folder.
                string path = Path.GetFullPath(arg);
                // A file that is already open gets its existing page, so no file is given a second
                // page.
                last = FindPage(path) ?? AddPage(path);
            }

            // Selecting the page that is already selected raises no SelectedIndexChanged, so that
            // page is shown directly. When nothing was opened, last is null and nothing changes.
            if (last == tabPages.SelectedTab)
            {
                ShowPageFile(last);
            }
            else if (last != null)
            {
                // SelectedIndexChanged shows the page.
                tabPages.SelectedTab = last;
            }
        }

        /// <summary>
        /// Makes a page for the file, or fills the empty page when there is one. The image loads
        /// when the page is shown.
        /// </summary>
        private TabPage AddPage(string path)
        {
            // The blank page is reused first; a new page is made only when none is blank.
            TabPage page = FindPage("");
            if (page == null)
            {
                page = new TabPage("未打开文件  ");
                page.Tag = "";
                ucPictureView view = new ucPictureView();
                view.Dock = DockStyle.Fill;
                view.FileNameChanged += view_FileNameChanged;
                view.RequestOpenAdditionalFiles += OpenFiles;
                view.BindFileDrop(Ymain_DragEnter, Ymain_DragDrop);
                // The page follows the file its view shows, also after its own Open button.
                view.txtFileName.TextChanged += delegate { SyncPage(page); };
                page.Controls.Add(view);
                tabPages.TabPages.Add(page);
            }

            // With an empty path this method only makes sure that a blank page exists.
            if (path.Length > 0)
            {
                GetView(page).PrepareFile(path);
                // SyncPage reads the path back from the view, so the Tag holds whatever path the
                // view settled on.
                SyncPage(page);
            }
            return page;
        }

        private void SyncPage(TabPage page)
        {
            string path = GetView(page).PicFilePath;
            if (String.IsNullOrEmpty(path))
            {
                return;
            }

            page.Text = Path.GetFileName(path) + "  ";
            page.Tag = path;
            // Only the selected page drives the list, and only when its file lies in a folder
            // other than the one shown.
            if (page == tabPages.SelectedTab && !IsCurrentFolder(Path.GetDirectoryName(path)))
            {
                ShowPageFile(page);
            }
        }

        private static ucPictureView GetView(TabPage page)
        {
            // Relies on the view being the page's first control, as added in AddPage.
            return (ucPictureView)page.Controls[0];
        }

        private TabPage FindPage(string path)
        {
            foreach (TabPage page in tabPages.TabPages)
            {
                // Case is ignored, so A.JPG and a.jpg share a page, and FindPage("") finds the
                // blank page.
                if (String.Equals((string)page.Tag, path, StringComparison.OrdinalIgnoreCase))
                {
                    return page;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the page's image and selects its file in the list, loading its folder first when
        /// the list shows another one.
        /// </summary>
        private void ShowPageFile(TabPage page)
        {
            if (page == null || String.IsNullOrEmpty((string)page.Tag))
            {
                return;
            }

            string path = (string)page.Tag;
            // Loading waits until this point, so pages opened in a batch load only when they are
            // shown.
            GetView(page).EnsureLoaded();
            string folder = Path.GetDirectoryName(path);
            if (!IsCurrentFolder(folder))
            {
                // The folder is read again only when it differs, so switching pages within one
                // folder leaves the list as it is.
                fileList.LoadDirectory(folder);
            }
            fileList.SelectFile(path);
        }

        private bool IsCurrentFolder(string folder)
        {
            // A list with no folder never matches. Trailing separators are trimmed, so ...\photos\
            // and ...\photos compare equal.
            return fileList.CurrentFolder.Length > 0 && String.Equals(
                Path.GetFullPath(fileList.CurrentFolder).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private void ClosePage(TabPage page)
        {
            // Mono's TabControl fails when the page holding the active control is removed.
            ActiveControl = tabPages;
            // Nor does it show the page taking a selected page's place: select that one first.
            if (page == tabPages.SelectedTab && tabPages.SelectedIndex < tabPages.TabCount - 1)
            {
                tabPages.SelectedIndex++;
            }
            tabPages.TabPages.Remove(page);
            page.Dispose();
            // A page is added back when the last one closes, so the control is never empty.
            if (tabPages.TabCount == 0)
            {
                AddPage("");
            }
        }

        private void fileList_FileRenamed(object sender, ImageFileRenameEventArgs e)
        {
            TabPage page = FindPage(e.OldPath);
            if (page != null)
            {
                // A page showing the old path is pointed at the new path instead of being closed.
                GetView(page).SetFilePath(e.NewPath);
            }
        }

        private void fileList_FileDeleted(object sender, ImageFileListEventArgs e)
        {
            foreach (string path in e.FilePaths)
            {
                // Each deleted file that has a page loses that page, and ClosePage adds a blank
                // page if none remain.
                TabPage page = FindPage(path);
                if (page != null)
                {
                    ClosePage(page);
                }
            }
        }

        private void fileList_FileContentChanged(object sender, ImageFileListEventArgs e)
        {
            foreach (string path in e.FilePaths)
            {
                TabPage page = FindPage(path);
                if (page != null)
                {
                    // The page of a changed file is prepared again, but only the selected page
                    // loads now; other pages load when shown.
                    GetView(page).PrepareFile(path);
                    if (page == tabPages.SelectedTab)
                    {
                        GetView(page).EnsureLoaded();
                    }
                }
            }
        }

        /// <summary>
        /// After a rename the list follows the old path to the new one; after a save that made a
        /// new file in the list's folder, the folder is read again.
        /// </summary>
        private void view_FileNameChanged(object sender, EventArgs e)
        {
            // The sender is the view whose file name changed.
            ucPictureView view = (ucPictureView)sender;
            string oldPath = view.LastRenameOldPath;
            // The list entry moves only when an old path is set and no longer exists. An old path
            // that still exists means the file was not moved.
            if (oldPath.Length > 0 && !File.Exists(oldPath))
            {
                fileList.UpdateFilePath(oldPath, view.PicFilePath);
            }

            // A path that the list lacks but that lies in its folder is a new file, so the folder
            // is listed again.
            if (Array.IndexOf(fileList.GetAllImageFilePaths(), view.PicFilePath) < 0
                && IsCurrentFolder(Path.GetDirectoryName(view.PicFilePath)))
            {
                fileList.RefreshCurrentDirectory();
            }
        }

        private void Ymain_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Dropped files open in pages; a dropped folder loads into the list.
        /// </summary>
        private void Ymain_DragDrop(object sender, DragEventArgs e)
        {
            // Data that is not a file drop gives null and is ignored.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null)
            {
                return;
            }

            foreach (string path in paths)
            {
                // Each dropped folder loads into the list, so with several folders the last one
                // stays shown. OpenFiles then skips the folders because they are not files.
                if (Directory.Exists(path))
                {
                    fileList.LoadDirectory(path);
                }
            }
            OpenFiles(paths);
        }

        private void mnuOpenFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                // The dialog opens at the folder the list shows.
                dlg.SelectedPath = fileList.CurrentFolder;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    fileList.LoadDirectory(dlg.SelectedPath);
                }
            }
        }

        private void mnuClosePage_Click(object sender, EventArgs e)
        {
            // The blank page has an empty Tag and is not closed this way.
            if (tabPages.SelectedTab != null && ((string)tabPages.SelectedTab.Tag).Length > 0)
            {
                ClosePage(tabPages.SelectedTab);
            }
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void mnuFileAssociation_Click(object sender, EventArgs e)
        {
            using (frm_systemset dlg = new frm_systemset())
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// A later launch writes its arguments to "&lt;ticks&gt;.bin" in the startup folder, as
        /// "a.jpg|b.png|" (Program.HandleRunningInstance). Each file is opened and removed.
        /// </summary>
        private void argumentFileTimer_Tick(object sender, EventArgs e)
        {
            // Runs every 1000 ms once OnShown has started the timer.
            foreach (string binPath in Directory.GetFiles(Application.StartupPath, "*.bin"))
            {
                string text;
                try
                {
                    // Deleting right after reading keeps a file from opening twice. A file that
                    // cannot be read or deleted, for example while it is still being written, is
                    // left in place and tried on the next tick.
                    text = File.ReadAllText(binPath);
                    File.Delete(binPath);
                }
                catch
                {
                    continue;
                }
                // Trim drops the line end written by WriteLine, and OpenFiles skips the empty
                // entry after the last "|". For example, "a.jpg|b.png|" gives a.jpg, b.png and "".
                OpenFiles(text.Trim().Split('|'));
            }
        }

        private void UpdateGalleryMenu()
        {
            mnuGalleryUser.Text = GallerySession.DisplayText;
            // Log out is enabled only while a session is logged in.
            mnuGalleryLogout.Enabled = GallerySession.IsLoggedIn;
        }

        private void mnuGalleryLogin_Click(object sender, EventArgs e)
        {
            using (dlgGalleryLogin dlg = new dlgGalleryLogin())
            {
                dlg.ShowDialog(this);
            }
            // The menu is refreshed however the dialog was closed.
            UpdateGalleryMenu();
        }

        private void mnuGalleryLogout_Click(object sender, EventArgs e)
        {
            GallerySession.Clear();
            UpdateGalleryMenu();
        }

        private void mnuGalleryUpload_Click(object sender, EventArgs e)
        {
            string[] paths = fileList.GetSelectedFilePathsForUpload();
            // Selected files are uploaded when there are any, otherwise every image file in the
            // list.
            ShowGalleryUpload(paths.Length > 0 ? paths : fileList.GetAllImageFilePaths());
        }

        private void ShowGalleryUpload(string[] paths)
        {
            using (dlgGalleryUpload dlg = new dlgGalleryUpload(paths))
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Asks the update service for the newest version; a newer one is downloaded, checked and
        /// handed to FenraTec.Updater, and the program exits so that its files can be replaced.
        /// </summary>
        private void mnuCheckUpdate_Click(object sender, EventArgs e)
        {
            AppUpdateClient client = new AppUpdateClient();
            string error;
            AppUpdateInfo info = client.GetLatestVersionInfo(out error);
            // A null result with an error counts as a failed check. A null result without an error
            // is reported as already up to date.
            if (info == null && error != null)
            {
                MessageBox.Show("检查更新失败：" + error, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (info == null || !info.IsNewerThanCurrentVersion())
            {
                MessageBox.Show("当前已是最新版本：" + AppVersionHelper.CurrentVersionText, "检查更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string text = "发现新版本：" + info.VersionText + "（当前版本：" + AppVersionHelper.CurrentVersionText + "）\r\n\r\n" + info.Notes;
            // A forced update only informs the user and goes on, while an optional one stops
            // unless the user answers Yes.
            if (info.Force)
            {
                MessageBox.Show(text + "\r\n\r\n此版本需要立即更新。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (MessageBox.Show(text + "\r\n\r\n是否立即更新？", "检查更新", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            string packagePath;
            // The download runs first and the install start second, and error comes from whichever
            // step failed.
            if (!client.DownloadPackage(info, out packagePath, out error)
                || !AppUpdateInstaller.StartInstall(info, packagePath, out error))
            {
                MessageBox.Show("更新失败：" + error, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The program exits only after the installer has started, so that its files can be
            // replaced.
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the menus and a split container with the file list in the left panel at 320 px
        /// and the tabs in the right. It also sets the argument file timer to 1000 ms; the timer
        /// does not run until OnShown starts it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new MenuStrip();
            this.mnuFile = new ToolStripMenuItem();
            this.mnuOpenFolder = new ToolStripMenuItem();
            this.mnuClosePage = new ToolStripMenuItem();
            this.mnuFileAssociation = new ToolStripMenuItem();
            this.mnuExit = new ToolStripMenuItem();
            this.mnuGallery = new ToolStripMenuItem();
            this.mnuGalleryUser = new ToolStripMenuItem();
            this.mnuGalleryLogin = new ToolStripMenuItem();
            this.mnuGalleryLogout = new ToolStripMenuItem();
            this.mnuGalleryUpload = new ToolStripMenuItem();
            this.mnuHelp = new ToolStripMenuItem();
            this.mnuCheckUpdate = new ToolStripMenuItem();
            this.splitContainer1 = new SplitContainer();
            this.fileList = new ucImageFileList();
            this.tabPages = new TabControl();
            this.argumentFileTimer = new Timer(this.components);
            this.menuStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
                this.mnuFile,
                this.mnuGallery,
                this.mnuHelp});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new ToolStripItem[] {
                this.mnuOpenFolder,
                this.mnuClosePage,
                this.mnuFileAssociation,
                this.mnuExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Text = "文件(&F)";
            // 
            // mnuOpenFolder
            // 
            this.mnuOpenFolder.Name = "mnuOpenFolder";
            this.mnuOpenFolder.ShortcutKeys = Keys.Control | Keys.O;
            this.mnuOpenFolder.Text = "打开文件夹...";
            this.mnuOpenFolder.Click += new EventHandler(this.mnuOpenFolder_Click);
            // 
            // mnuClosePage
            // 
            this.mnuClosePage.Name = "mnuClosePage";
            this.mnuClosePage.ShortcutKeys = Keys.Control | Keys.W;
            this.mnuClosePage.Text = "关闭当前页";
            this.mnuClosePage.Click += new EventHandler(this.mnuClosePage_Click);
            // 
            // mnuFileAssociation
            // 
            this.mnuFileAssociation.Name = "mnuFileAssociation";
            this.mnuFileAssociation.Text = "文件关联...";
            this.mnuFileAssociation.Click += new EventHandler(this.mnuFileAssociation_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Text = "退出";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            // 
            // mnuGallery
            // 
            this.mnuGallery.DropDownItems.AddRange(new ToolStripItem[] {
                this.mnuGalleryUser,
                this.mnuGalleryLogin,
                this.mnuGalleryLogout,
                this.mnuGalleryUpload});
            this.mnuGallery.Name = "mnuGallery";
            this.mnuGallery.Text = "图集(&G)";
            // 
            // mnuGalleryUser
            // 
            this.mnuGalleryUser.Enabled = false;
            this.mnuGalleryUser.Name = "mnuGalleryUser";
            // 
            // mnuGalleryLogin
            // 
            this.mnuGalleryLogin.Name = "mnuGalleryLogin";
            this.mnuGalleryLogin.Text = "登录...";
            this.mnuGalleryLogin.Click += new EventHandler(this.mnuGalleryLogin_Click);
            // 
            // mnuGalleryLogout
            // 
            this.mnuGalleryLogout.Name = "mnuGalleryLogout";
            this.mnuGalleryLogout.Text = "注销";
            this.mnuGalleryLogout.Click += new EventHandler(this.mnuGalleryLogout_Click);
            // 
            // mnuGalleryUpload
            // 
            this.mnuGalleryUpload.Name = "mnuGalleryUpload";
            this.mnuGalleryUpload.Text = "上传到图集...";
            this.mnuGalleryUpload.Click += new EventHandler(this.mnuGalleryUpload_Click);
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new ToolStripItem[] {
                this.mnuCheckUpdate});
            this.mnuHelp.Name = "mnuHelp";
            this.mnuHelp.Text = "帮助(&H)";
            // 
            // mnuCheckUpdate
            // 
            this.mnuCheckUpdate.Name = "mnuCheckUpdate";
            this.mnuCheckUpdate.Text = "检查更新";
            this.mnuCheckUpdate.Click += new EventHandler(this.mnuCheckUpdate_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.fileList);
            this.splitContainer1.Panel2.Controls.Add(this.tabPages);
            this.splitContainer1.Size = new System.Drawing.Size(1000, 676);
            this.splitContainer1.SplitterDistance = 320;
            // 
            // fileList
            // 
            this.fileList.Dock = DockStyle.Fill;
            this.fileList.Name = "fileList";
            // 
            // tabPages
            // 
            this.tabPages.Dock = DockStyle.Fill;
            this.tabPages.Name = "tabPages";
            // 
            // argumentFileTimer
            // 
            this.argumentFileTimer.Interval = 1000;
            this.argumentFileTimer.Tick += new EventHandler(this.argumentFileTimer_Tick);
            // 
            // Ymain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Ymain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FenraTec 图片浏览";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.ComponentModel.IContainer components = null;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuOpenFolder;
        private ToolStripMenuItem mnuClosePage;
        private ToolStripMenuItem mnuFileAssociation;
        private ToolStripMenuItem mnuExit;
        private ToolStripMenuItem mnuGallery;
        private ToolStripMenuItem mnuGalleryUser;
        private ToolStripMenuItem mnuGalleryLogin;
        private ToolStripMenuItem mnuGalleryLogout;
        private ToolStripMenuItem mnuGalleryUpload;
        private ToolStripMenuItem mnuHelp;
        private ToolStripMenuItem mnuCheckUpdate;
        private SplitContainer splitContainer1;
        private ucImageFileList fileList;
        private TabControl tabPages;
        private Timer argumentFileTimer;
    }
}
