/*
 * Drives the main window end to end on the single UI thread that Ui.Run supplies. Each test gets a
 * fresh folder holding four images (PNG, JPEG, PSD and WebP) and one text file, starts Ymain, and
 * reaches the private list, grid and tab controls by reflection. It then acts through menu items,
 * grid methods or simulated clicks. Start waits for the list's loadWorker before anything is
 * asserted. Modal boxes are answered through Ui.WithDialogs, whose Messages list the assertions
 * read afterwards. Dispose closes the window on that same UI thread, because WinForms controls
 * belong to the thread that made them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ImageMagick;
using Xunit;

namespace FenraTec.Tests
{
    /// <summary>
    /// The list and the picture pages as Ymain joins them, on a folder of images made here.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// A new temporary folder per test; xUnit builds a new instance for each test, so renames
        /// and deletes in one test never reach another.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Null until Start runs, which Dispose checks so a test failing earlier touches no window.
        /// </summary>
        private Ymain main;
        private ucImageFileList list;
        private TabControl tabs;

        public MainWindowTests()
        {
            // The first call loads Magick.NET's native library as the program does.
            YmImageLoader.IsImageFile("x.png");
            // Sits after the first loader call so any folder set-up that follows can rely on the
            // native library being loaded.
            dir = Ui.NewFolder();
            // 40×20 with a red pixel at (0,0): the width tells which image a page shows, and the
            // red pixel lets the rotate test see where that corner went.
            using (Bitmap bmp = new Bitmap(40, 20))
            {
                bmp.SetPixel(0, 0, Color.Red);
                bmp.Save(Path.Combine(dir, "a1.png"), ImageFormat.Png);
                // The same pixels under an upper-case extension, so listing must accept extensions
                // regardless of case.
                bmp.Save(Path.Combine(dir, "b2.JPG"), ImageFormat.Jpeg);
            }
            // PSD and WebP are written with ImageMagick because System.Drawing has no encoder for
            // either.
            using (MagickImage img = new MagickImage(MagickColors.Green, 30, 30))
            {
                img.Write(Path.Combine(dir, "c3.psd"), MagickFormat.Psd);
                img.Write(Path.Combine(dir, "d4.webp"), MagickFormat.WebP);
            }
            // Not an image, so it must stay out of the listed paths and thumbnails; it is why the
            // expected count is 4 and not 5.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "no image");
        }

        public void Dispose()
        {
            if (main != null)
                Ui.Run(delegate { main.Close(); main.Dispose(); });
        }

        private string P(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Shows a new Ymain with files as its command-line arguments and caches its private list
        /// and tab controls.
        /// </summary>
        private void Start(params string[] files)
        {
            main = new Ymain(files);
            main.Show();
            list = Ui.Field<ucImageFileList>(main, "fileList");
            tabs = Ui.Field<TabControl>(main, "tabPages");
            // With no files nothing is loaded, so the wait is skipped; otherwise the worker must
            // exist and be idle within Pump's default 20 s.
            Assert.True(files.Length == 0 || Ui.Pump(delegate
            {
                BackgroundWorker worker = Ui.Field<BackgroundWorker>(list, "loadWorker");
                return worker != null && !worker.IsBusy;
            }));
            // This condition never becomes true, so it only runs the message loop for 200 ms,
            // letting events the worker posted (thumbnails, status) be handled before assertions.
            Ui.Pump(() => false, 200);
        }

        /// <summary>
        /// Each page holds its ucPictureView as its first control; the cast fails if a page is
        /// built otherwise.
        /// </summary>
        private ucPictureView View(TabPage page)
        {
            return (ucPictureView)page.Controls[0];
        }

        private ThumbnailGridControl Grid
        {
            get { return Ui.Field<ThumbnailGridControl>(list, "thumbnailGrid1"); }
        }

        private void Menu(string name)
        {
            Ui.Field<ToolStripMenuItem>(list, name).PerformClick();
        }

        /// <summary>
        /// Left-clicks the thumbnail at index in the grid's private items list, one pixel inside
        /// its ImageSlotRect so the hit test lands on the image. MouseEventArgs carries no modifier
        /// keys, so Shift is set in Mono's keyboard state instead, and finally releases it so an
        /// exception can't leave Shift held for later clicks.
        /// </summary>
        private void ClickItem(int index, bool shift)
        {
            object item = ((System.Collections.IList)Ui.Field<object>(Grid, "items"))[index];
            Rectangle slot = (Rectangle)item.GetType().GetField("ImageSlotRect").GetValue(item);
            MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, slot.X + 1, slot.Y + 1, 0);
            Ui.Shift(shift);
            try
            {
                // The handlers are protected, so they are called by reflection, down then up as a
                // real click sends them.
                Ui.Call(Grid, "OnMouseDown", click);
                Ui.Call(Grid, "OnMouseUp", click);
            }
            finally
            {
                Ui.Shift(false);
            }
        }

        [Fact]
        public void FileOnCommandLineLoadsItsFolderWithThumbnailsAndStatusAndOpensInAPage()
        {
            Ui.Run(delegate
            {
                // a1.png is passed as a command-line file; the list must open the whole folder it
                // sits in.
                Start(P("a1.png"));

                Assert.Equal(dir, list.CurrentFolder);
                // Sorted because listing order isn't what is checked here; notes.txt must be
                // absent.
                Assert.Equal(new[] { "a1.png", "b2.JPG", "c3.psd", "d4.webp" },
                    list.GetAllImageFilePaths().Select(Path.GetFileName).OrderBy(n => n));
                Dictionary<string, Image> thumbs = Ui.Field<Dictionary<string, Image>>(list, "thumbCache");
                // Every image, PSD and WebP included, must have a thumbnail by the time Start
                // returns.
                Assert.Equal(4, thumbs.Values.Count(t => t != null));
                Assert.StartsWith("共 4 张 | 已选 1 张", Ui.Field<Label>(list, "lblStatus").Text);

                Assert.Equal(1, tabs.TabCount);
                // Page titles are the file name followed by two spaces.
                Assert.Equal("a1.png  ", tabs.SelectedTab.Text);
                // Width 40 shows the page holds a1.png's own pixels.
                Assert.Equal(40, View(tabs.SelectedTab).CurrentImage.Width);
                Assert.Equal(new[] { P("a1.png") }, Grid.GetSelectedPaths());
            });
        }

        [Fact]
        public void OpenFromListMakesOnePagePerFileLoadsLazilyAndClosesPages()
        {
            Ui.Run(delegate
            {
                // Without files the window keeps one empty page whose Tag is "".
                Start();
                Assert.Equal("", (string)tabs.SelectedTab.Tag);

                list.LoadDirectory(dir);
                Grid.SelectFiles(new[] { P("b2.JPG"), P("c3.psd"), P("d4.webp") });
                // Three pages for three files means the empty page was replaced, not kept beside
                // them.
                Menu("mnuOpen");
                Assert.Equal(3, tabs.TabCount);
                TabPage hidden = tabs.TabPages[0], next = tabs.TabPages[1];
                // Only the shown page loads its image; the others wait until they are selected.
                Assert.False(View(hidden).IsImageLoaded || View(next).IsImageLoaded);
                Assert.True(View(tabs.SelectedTab).IsImageLoaded);

                tabs.SelectedTab = hidden;
                Assert.True(View(hidden).IsImageLoaded);
                // Showing a page moves the grid selection to that page's file.
                Assert.Equal(new[] { (string)hidden.Tag }, Grid.GetSelectedPaths());

                // The selection is now a file that already has a page, so opening it adds none.
                Menu("mnuOpen");
                Assert.Equal(3, tabs.TabCount);

                // Closing a selected page that is not the last shows the page taking its place.
                Ui.Field<ToolStripMenuItem>(main, "mnuClosePage").PerformClick();
                Assert.Same(next, tabs.SelectedTab);
                Assert.True(next.Visible && View(next).IsImageLoaded);
                Assert.Equal(new[] { (string)next.Tag }, Grid.GetSelectedPaths());

                // After the last two pages are closed, one empty page is left rather than none.
                Ui.Field<ToolStripMenuItem>(main, "mnuClosePage").PerformClick();
                Ui.Field<ToolStripMenuItem>(main, "mnuClosePage").PerformClick();
                Assert.Equal(1, tabs.TabCount);
                Assert.Equal("", (string)tabs.SelectedTab.Tag);
            });
        }

        [Fact]
        public void RenameInGridMovesFileAndItsPageFollows()
        {
            Ui.Run(delegate
            {
                Start(P("a1.png"));
                TextBox renameBox = Ui.Field<TextBox>(Grid, "renameBox");

                // Asked with several files selected, no rename opens and the grid stays usable.
                Grid.SelectAll();
                Grid.BeginRenameSelected();
                Assert.False(Grid.IsRenaming);
                // Rename works only with exactly one file selected.
                Grid.SelectFile(P("a1.png"));

                // A slash makes the name invalid; OK dismisses the error box, and a1.png must be
                // untouched.
                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.OK), delegate
                {
                    Grid.BeginRenameSelected();
                    renameBox.Text = "bad/name";
                    Ui.Call(Grid, "CommitRenameEdit");
                });
                Assert.Equal(new[] { "文件名包含非法字符。" }, Ui.Messages);
                Assert.True(File.Exists(P("a1.png")));

                Grid.BeginRenameSelected();
                // Only the base name is typed; the .png extension is kept.
                renameBox.Text = "renamed";
                Ui.Call(Grid, "CommitRenameEdit");

                Assert.False(File.Exists(P("a1.png")));
                Assert.True(File.Exists(P("renamed.png")));
                // The open page follows the move: its Tag, title, view path and the list all carry
                // the new name.
                Assert.Equal(P("renamed.png"), (string)tabs.SelectedTab.Tag);
                Assert.Equal("renamed.png  ", tabs.SelectedTab.Text);
                Assert.Equal(P("renamed.png"), View(tabs.SelectedTab).PicFilePath);
                Assert.Contains(P("renamed.png"), list.GetAllImageFilePaths());
            });
        }

        [Fact]
        public void AutoRenameNumbersTheSelectionAndKeepsExtensions()
        {
            Ui.Run(delegate
            {
                // A fifth image, so the selection runs past the four made by the constructor.
                File.Copy(P("a1.png"), P("e5.png"));
                Start(P("a1.png"));
                // Answers the rename dialog with prefix "trip" and start 9; any box with message
                // text is a message box and just gets OK.
                Action<Form> numberFromTrip9 = delegate(Form form)
                {
                    if (Ui.MessageText(form) != null)
                    {
                        Ui.Reply(form, DialogResult.OK);
                        return;
                    }
                    Ui.Find<TextBox>(form, "txtPrefix").Text = "trip";
                    Ui.Find<NumericUpDown>(form, "numStart").Value = 9;
                    Ui.Click(form, "btnOK");
                };

                // The last file of the selection is gone when its turn comes: the files moved
                // before it get their own names back.
                Menu("mnuSortNameAsc");
                // Selected before the delete, so e5.png is still in the selection, last in name
                // order.
                Grid.SelectAll();
                File.Delete(P("e5.png"));
                Ui.WithDialogs(numberFromTrip9, delegate { Menu("mnuAutoRename"); });
                // Exactly one failure box is shown, and every file, notes.txt included, is back
                // under its old name.
                Assert.StartsWith("自动命名失败：", Ui.Messages.Single());
                Assert.Equal(new[] { "a1.png", "b2.JPG", "c3.psd", "d4.webp", "notes.txt" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

                Grid.SelectAll();
                // Second run on the four remaining images, numbered from 9.
                Ui.WithDialogs(numberFromTrip9, delegate { Menu("mnuAutoRename"); });

                string[] names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                // Ordinal order puts trip10–trip12 before trip9, since '1' < '9'. Which file got
                // which number isn't checked, only that 9 to 12 were used and each extension,
                // upper-case .JPG too, survived.
                Assert.Equal(new[] { "notes", "trip10", "trip11", "trip12", "trip9" },
                    names.Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(new[] { ".JPG", ".png", ".psd", ".txt", ".webp" },
                    names.Select(Path.GetExtension).OrderBy(n => n, StringComparer.Ordinal));
                // The selection stays on the four renamed files.
                Assert.Equal(4, Grid.SelectedCount);
                string page = (string)tabs.SelectedTab.Tag;
                // The open page, a1.png before, now points at one of the renamed .png files.
                Assert.True(File.Exists(page) && page.EndsWith(".png") && Path.GetFileName(page).StartsWith("trip"));
            });
        }

        [Fact]
        public void RotateTurnsThePixelsOnDiskReloadsThePageAndListsFailures()
        {
            // A .png name over text content, so it can't be loaded and its rotation can't be
            // saved.
            File.WriteAllText(P("broken.png"), "not a png");
            Ui.Run(delegate
            {
                Start(P("a1.png"));
                Grid.SelectFiles(new[] { P("a1.png"), P("broken.png") });

                // OK dismisses the failure report; a1.png's rotation must still go through.
                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.OK), delegate { Menu("mnuRotateRight"); });

                Assert.Single(Ui.Messages);
                // The report lists only the failed file, one per line after a header.
                Assert.StartsWith("以下文件旋转保存失败：\nbroken.png：", Ui.Messages[0]);
                using (Image rotated = YmImageLoader.LoadFromPath(P("a1.png")))
                {
                    // Turning right maps (x, y) to (h−1−y, x) with h = 20, so 40×20 becomes 20×40
                    // and the red pixel at (0,0) lands at (19,0).
                    Assert.Equal(new Size(20, 40), rotated.Size);
                    Assert.Equal(Color.Red.ToArgb(), ((Bitmap)rotated).GetPixel(19, 0).ToArgb());
                }
                // The page shows the rotated file reloaded from disk.
                Assert.Equal(20, View(tabs.SelectedTab).CurrentImage.Width);
                // The failed file is left as it was, still unreadable.
                Assert.Null(YmImageLoader.LoadFromPath(P("broken.png")));
            });
        }

        [Fact]
        public void DeleteAsksRemovesTheFileAndClosesItsPage()
        {
            Ui.Run(delegate
            {
                Start(P("a1.png"));

                // Answering No keeps both the file and its page.
                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.No), delegate { Menu("mnuDelete"); });
                Assert.True(File.Exists(P("a1.png")));
                Assert.Equal(P("a1.png"), (string)tabs.SelectedTab.Tag);

                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.Yes), delegate { Menu("mnuDelete"); });
                // The one box is the confirmation naming the file, so nothing else is shown after
                // a successful delete.
                Assert.Equal("确定要删除文件 \"a1.png\" 吗？\n此操作不可恢复。", Ui.Messages.Single());
                Assert.False(File.Exists(P("a1.png")));
                Assert.Equal(3, list.GetAllImageFilePaths().Length);
                // The deleted file's page is closed, leaving the single empty page.
                Assert.Equal(1, tabs.TabCount);
                Assert.Equal("", (string)tabs.SelectedTab.Tag);
            });
        }

        [Fact]
        public void ShiftClickSelectsFromTheAnchorAlsoAfterTheAnchorIsDeleted()
        {
            Ui.Run(delegate
            {
                Start(P("a1.png"));
                // Name order makes indexes 0–3 a1.png, b2.JPG, c3.psd, d4.webp.
                Menu("mnuSortNameAsc");
                Label status = Ui.Field<Label>(list, "lblStatus");

                // A plain click on index 3 sets the anchor; shift-click on 1 selects indexes 1
                // through 3.
                ClickItem(3, false);
                ClickItem(1, true);
                Assert.Equal(new[] { P("b2.JPG"), P("c3.psd"), P("d4.webp") }, Grid.GetSelectedPaths());
                Assert.StartsWith("共 4 张 | 已选 3 张", status.Text);

                Grid.SelectFile(P("d4.webp"));
                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.Yes), delegate { Menu("mnuDelete"); });
                // The anchor file d4.webp is now deleted; shift-click on 0 must still select
                // a1.png through c3.psd, the three files left.
                ClickItem(0, true);
                Assert.Equal(new[] { P("a1.png"), P("b2.JPG"), P("c3.psd") }, Grid.GetSelectedPaths());
            });
        }

        [Fact]
        public void ClearingTheListOrOpeningAnUnreadableFolderLeavesNothingOfTheOldFolder()
        {
            // Made before Ui.Run so that only its permissions change later.
            string locked = Ui.NewFolder();
            Ui.Run(delegate
            {
                Start();
                Dictionary<string, Image> thumbs = Ui.Field<Dictionary<string, Image>>(list, "thumbCache");

                // Thumbnails the worker made before the clear are not shown afterwards.
                list.LoadDirectory(dir);
                // Blocking the UI thread for a second lets the worker make thumbnails while the
                // events it posts can't be handled, so ClearList runs with those results still
                // queued.
                System.Threading.Thread.Sleep(1000);
                list.ClearList();
                // Waits for the worker to stop, then pumps 200 ms so the queued events arrive
                // after the clear.
                Assert.True(Ui.Pump(() => !Ui.Field<BackgroundWorker>(list, "loadWorker").IsBusy));
                Ui.Pump(() => false, 200);
                Assert.Equal(0, Grid.ItemCount);
                // Late results are dropped: no items and no cached thumbnails.
                Assert.Empty(thumbs);

                list.LoadDirectory(dir);
                // Refills the cache so there is something of the old folder to lose.
                Assert.True(Ui.Pump(() => thumbs.Count == 4));
                // Mode 000 takes every right from the folder, so a user other than its owner can't
                // list it.
                System.Diagnostics.Process.Start("chmod", "000 " + locked).WaitForExit();
                Ui.WithDialogs(form => Ui.Reply(form, DialogResult.OK),
                    delegate { Ui.AsNobody(delegate { list.LoadDirectory(locked); }); });
                // One error box, after which the old folder's items, thumbnails and paths are all
                // gone rather than kept.
                Assert.StartsWith("读取目录失败：", Ui.Messages.Single());
                Assert.Equal(0, Grid.ItemCount);
                Assert.Empty(thumbs);
                Assert.Empty(list.GetAllImageFilePaths());
            });
        }

        [Fact]
        public void RenameOrSaveAsWebPInThePageMakesTheListFollow()
        {
            Ui.Run(delegate
            {
                Start(P("a1.png"));
                ucPictureView view = View(tabs.SelectedTab);

                // Return in the page's name box renames the file on disk, keeping .png; the title
                // and list follow.
                view.txtFileName.Text = "a0";
                Ui.Call(view, "txtFileName_KeyDown", null, new KeyEventArgs(Keys.Return));
                Assert.True(File.Exists(P("a0.png")));
                Assert.Equal("a0.png  ", tabs.SelectedTab.Text);
                Assert.Contains(P("a0.png"), list.GetAllImageFilePaths());
                Assert.DoesNotContain(P("a1.png"), list.GetAllImageFilePaths());

                // The Save As dialog is found by the combo box showing the current name; a full
                // .webp path is typed and Save pressed.
                Ui.WithDialogs(delegate(Form form)
                {
                    Control name = form.Controls.Cast<Control>().First(c => c is ComboBox && c.Text == "a0.png");
                    name.Text = P("a0.webp");
                    form.Controls.Cast<Control>().OfType<Button>().First(b => b.Text == "Save").PerformClick();
                }, delegate { Ui.Call(view, "btnSaveAs_Click", null, EventArgs.Empty); });

                // The WebP copy keeps the 40×20 size.
                using (Image saved = YmImageLoader.LoadFromPath(P("a0.webp")))
                    Assert.Equal(new Size(40, 20), saved.Size);
                Assert.Equal(P("a0.webp"), (string)tabs.SelectedTab.Tag);
                Assert.Contains(P("a0.webp"), list.GetAllImageFilePaths());
                // Save As leaves the source file in place while the page moves to the new one.
                Assert.True(File.Exists(P("a0.png")));
            });
        }
    }
}
