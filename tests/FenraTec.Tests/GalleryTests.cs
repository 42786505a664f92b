/*
 * Exercises gallery login, logout and upload through Ymain's menus and dialogs, against a
 * GalleryServer process started by GalleryStandIn. xUnit builds a new instance per test, so each
 * test gets its own server and a folder of three 8x8 PNG files. Start opens the window on a.png,
 * and Dispose closes the window before stopping the server. Dialog handlers answer the forms for
 * which Ui.MessageText gives text, and fill in or click controls by name on the other forms.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace FenraTec.Tests
{
    /// <summary>
    /// Login, logout and upload from Ymain against the gallery stand-in.
    /// </summary>
    public class GalleryTests : IDisposable
    {
        private readonly GalleryStandIn server = new GalleryStandIn();
        private readonly string dir = Ui.NewFolder();
        private Ymain main;

        public GalleryTests()
        {
            foreach (string name in new[] { "a.png", "b.png", "c.png" })
            {
                using (Bitmap bmp = new Bitmap(8, 8))
                    bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
        }

        public void Dispose()
        {
            // main stays null when a test ends before calling Start.
            if (main != null)
                Ui.Run(delegate { main.Close(); main.Dispose(); });
            server.Dispose();
        }

        private void Start()
        {
            main = new Ymain(new[] { Path.Combine(dir, "a.png") });
            main.Show();
            Ui.Pump(() => false, 300);
        }

        private ToolStripMenuItem Menu(object owner, string name)
        {
            return Ui.Field<ToolStripMenuItem>(owner, name);
        }

        [Fact]
        public void LoginChecksTheServiceRefusesAWrongPasswordStaysAcrossStartsAndLogsOut()
        {
            Ui.Run(delegate
            {
                GallerySession.Clear();
                // Removes the address file that GalleryStandIn wrote; the handler types server.Url
                // instead, and a successful login stores it in GallerySettings.ServerUrl, which is
                // checked below.
                File.Delete(Path.Combine(Ui.ConfigDir, "gallery_settings.txt"));
                Start();
                int shown = 0;
                Ui.WithDialogs(delegate(Form form)
                {
                    if (Ui.MessageText(form) != null)
                    {
                        Ui.Reply(form, DialogResult.OK);
                        return;
                    }
                    Ui.Find<TextBox>(form, "txtServer").Text = server.Url;
                    Ui.Find<TextBox>(form, "txtEmail").Text = "me@example.com";
                    // The counter sets the order: the first form gets the service check, the
                    // second a login with a wrong password, and later ones a login with the right
                    // password. Neither the check nor the failed login closes dlgGalleryLogin, so
                    // the same dialog stays open between steps.
                    Ui.Find<TextBox>(form, "txtPassword").Text = shown == 1 ? "wrong" : "secret";
                    Ui.Click(form, shown++ == 0 ? "btnCheck" : "btnLogin");
                }, delegate { Menu(main, "mnuGalleryLogin").PerformClick(); });

                // Only two messages are expected: the check's prefix plus the backend name from
                // the health reply, and the server's error for the wrong password; the successful
                // login shows none.
                Assert.Equal(new[] { "服务正常：gallery stand-in", "邮箱或密码错误" }, Ui.Messages);
                Assert.Equal("Me", Menu(main, "mnuGalleryUser").Text);
                Assert.Equal(server.Url, GallerySettings.ServerUrl);
                main.Close();
                main.Dispose();

                // A fresh window still shows the display name, so the login outlives the window;
                // after logout, Load rereads the stored session and must find it gone.
                Start();
                Assert.Equal("Me", Menu(main, "mnuGalleryUser").Text);
                Menu(main, "mnuGalleryLogout").PerformClick();
                Assert.Equal("未登录", Menu(main, "mnuGalleryUser").Text);
                GallerySession.Load();
                Assert.False(GallerySession.IsLoggedIn);
            });
        }

        [Fact]
        public void UploadMakesACollectionWithATopicThenAppendsToIt()
        {
            Ui.Run(delegate
            {
                string error;
                Assert.True(new GalleryApiClient(server.Url).Login("me@example.com", "secret", out error));
                Start();
                ucImageFileList list = Ui.Field<ucImageFileList>(main, "fileList");
                ThumbnailGridControl grid = Ui.Field<ThumbnailGridControl>(list, "thumbnailGrid1");

                grid.SelectFiles(new[] { Path.Combine(dir, "a.png"), Path.Combine(dir, "b.png") });
                Ui.WithDialogs(delegate(Form form)
                {
                    if (Ui.MessageText(form) != null)
                    {
                        Ui.Reply(form, DialogResult.No);
                        return;
                    }
                    // BeginInvoke queues these steps on the form's thread, so they run after the
                    // handler returns instead of inside it.
                    form.BeginInvoke((Action)delegate
                    {
                        Ui.Find<TextBox>(form, "txtTitle").Text = "假期";
                        Ui.Find<ComboBox>(form, "cboTopic").SelectedIndex = 1;
                        Ui.Find<CheckBox>(form, "chkCollectionPublic").Checked = true;
                        Ui.Find<CheckedListBox>(form, "clbFiles").SetItemChecked(0, true);
                        // Closed while the upload runs, the dialog stays until the upload ends.
                        Ui.Find<Button>(form, "btnUpload").PerformClick();
                        form.Close();
                    });
                }, delegate { Menu(list, "mnuUploadToGallery").PerformClick(); });

                Assert.StartsWith("上传成功！\r\n图集编号：1", Ui.Messages.Single());
                // Folder 1/1 is the server's data folder, then owner Id, then collection Id: the
                // only command-line user has Id 1, and the first collection gets Id 1.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(server.DataDir, "1", "1")).Length);
                // The /g page prints the collection's topic slug, so finding "trips" shows that
                // the chosen topic reached the server.
                Assert.Contains("trips", new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(server.Url + "/g/1"));

                string listed = null;
                grid.SelectFiles(new[] { Path.Combine(dir, "c.png") });
                Ui.WithDialogs(delegate(Form form)
                {
                    if (Ui.MessageText(form) != null)
                    {
                        Ui.Reply(form, DialogResult.No);
                        return;
                    }
                    form.BeginInvoke((Action)delegate
                    {
                        listed = (string)Ui.Find<ComboBox>(form, "cboCollections").Items[0];
                        Ui.Find<RadioButton>(form, "radAppend").Checked = true;
                        Ui.Click(form, "btnUpload");
                    });
                }, delegate { Menu(main, "mnuGalleryUpload").PerformClick(); });

                // The entry shows the title, the 2 files of the first upload and the public flag
                // set at that time.
                Assert.Equal("假期 (2张 · 公开)", listed);
                // c.png joins the same folder; the server prefixes each saved name with the
                // collection's running count (1_, 2_, then 3_), so appended files do not overwrite
                // earlier ones.
                Assert.Equal(3, Directory.GetFiles(Path.Combine(server.DataDir, "1", "1")).Length);
                GalleryCollectionInfo collection = new GalleryApiClient(server.Url).GetMyCollections().Single();
                Assert.Equal(3, collection.Count);
            });
        }

        [Fact]
        public void UploadWhenNotLoggedInEndsInTheClientsMessage()
        {
            Ui.Run(delegate
            {
                GallerySession.Clear();
                Start();
                // With the selection cleared, the upload dialog is expected to list all three
                // images in the folder.
                Ui.Call(Ui.Field<ThumbnailGridControl>(Ui.Field<ucImageFileList>(main, "fileList"), "thumbnailGrid1"), "ClearSelection");
                int files = 0;
                Ui.WithDialogs(delegate(Form form)
                {
                    if (Ui.MessageText(form) != null)
                    {
                        Ui.Reply(form, DialogResult.OK);
                        return;
                    }
                    // Once the count is taken, any further non-message form is cancelled; if the
                    // list were empty, files would stay 0 and upload would be clicked again.
                    if (files > 0)
                    {
                        Ui.Click(form, "btnCancel");
                        return;
                    }
                    files = Ui.Find<CheckedListBox>(form, "clbFiles").Items.Count;
                    Ui.Click(form, "btnUpload");
                }, delegate { Menu(main, "mnuGalleryUpload").PerformClick(); });

                Assert.Equal(3, files);
                Assert.Equal(new[] { "请先登录示例图集账号。" }, Ui.Messages);
            });
        }
    }
}
