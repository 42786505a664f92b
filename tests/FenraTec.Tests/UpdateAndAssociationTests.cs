/*
 * Exercises the program's links to the outside world. These are registry keys for file
 * associations, an argument file left next to the executable by another launch, and self-update
 * from version lookup through download and hash check to the separate updater. The window tests
 * run on Ui's UI thread and answer dialogs through Ui.WithDialogs. The registry they write is
 * Mono's, kept under the run's own folder that Ui's static constructor sets. The update tests
 * publish zip packages into a GalleryStandIn's UpdatesDir, and the updater test starts
 * FenraTec.Updater.exe as a child process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FenraTec.Tests
{
    /// <summary>
    /// File associations, arguments passed on by a later launch, and self-update.
    /// </summary>
    public class UpdateAndAssociationTests
    {
        private static string MakePackage(string dir, string version, params string[] files)
        {
            string zip = Path.Combine(dir, "FenraTec_v" + version + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                    archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), "app/" + file);
            }
            return zip;
        }

        /// <summary>
        /// Clicks the update-check menu item, answers every box with reply, and returns the one
        /// message shown; Single throws if there were none or several.
        /// </summary>
        private static string CheckUpdateMessage(Ymain main, DialogResult reply)
        {
            Ui.WithDialogs(form => Ui.Reply(form, reply),
                delegate { Ui.Field<ToolStripMenuItem>(main, "mnuCheckUpdate").PerformClick(); });
            return Ui.Messages.Single();
        }

        [Fact]
        public void AssociationDialogWritesTheKeysOfACheckedTypeAndRemovesThemWhenUnchecked()
        {
            Ui.Run(delegate
            {
                using (Ymain main = new Ymain())
                {
                    main.Show();
                    // The first pass checks jpg, the second unchecks it.
                    foreach (bool check in new[] { true, false })
                    {
                        Ui.WithDialogs(delegate(Form form)
                        {
                            Ui.Find<CheckBox>(form, "jpg").Checked = check;
                            Ui.Click(form, "btnOK");
                        }, delegate { Ui.Field<ToolStripMenuItem>(main, "mnuFileAssociation").PerformClick(); });

                        using (RegistryKey exec = Registry.ClassesRoot.OpenSubKey("Exec\\shell\\open\\command"))
                        {
                            if (check)
                            {
                                // The command is the quoted executable path followed by a quoted
                                // "%1".
                                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", exec.GetValue(""));
                                // The default value of .jpg names the class whose open command is
                                // checked next.
                                string title = (string)Registry.ClassesRoot.OpenSubKey(".jpg").GetValue("");
                                string command = (string)Registry.ClassesRoot.OpenSubKey(title + "\\Shell\\Open\\Command").GetValue("");
                                Assert.Matches("^\".*FenraTec.exe\" \"%1\"$", command);
                                // Another program's type, which unchecking must leave to it.
                                using (RegistryKey gif = Registry.ClassesRoot.CreateSubKey(".gif"))
                                    gif.SetValue("", "giffile");
                            }
                            else
                            {
                                // After unchecking, the Exec command key is gone and .jpg keeps
                                // its key but loses its default value.
                                Assert.Null(exec);
                                Assert.Null(Registry.ClassesRoot.OpenSubKey(".jpg").GetValue(""));
                            }
                        }
                    }
                    // .png was never checked, so no key was made, and .gif still names the class
                    // set for it.
                    Assert.Null(Registry.ClassesRoot.OpenSubKey(".png"));
                    Assert.Equal("giffile", Registry.ClassesRoot.OpenSubKey(".gif").GetValue(""));
                    main.Close();
                }
            });
        }

        [Fact]
        public void ArgumentFileOfALaterLaunchOpensItsFilesAndIsRemoved()
        {
            string dir = Ui.NewFolder();
            foreach (string name in new[] { "a.png", "b.png" })
            {
                using (Bitmap bmp = new Bitmap(8, 8))
                    bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }
            Ui.Run(delegate
            {
                using (Ymain main = new Ymain())
                {
                    main.Show();
                    TabControl tabs = Ui.Field<TabControl>(main, "tabPages");
                    // Written as Program.HandleRunningInstance writes it.
                    string bin = Path.Combine(Application.StartupPath, DateTime.Now.Ticks + ".bin");
                    // Two paths joined by '|', with a trailing separator and a newline.
                    File.WriteAllText(bin, Path.Combine(dir, "a.png") + "|" + Path.Combine(dir, "b.png") + "|" + Environment.NewLine);

                    // Polled because the window picks the file up on its own; it must open both
                    // paths and delete the file within Pump's 20 s.
                    Assert.True(Ui.Pump(() => !File.Exists(bin) && tabs.TabCount == 2));
                    Assert.Equal(new[] { "a.png  ", "b.png  " }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                    // The last path opened is the selected page.
                    Assert.Equal(Path.Combine(dir, "b.png"), (string)tabs.SelectedTab.Tag);
                    main.Close();
                }
            });
        }

        [Fact]
        public void NewerPackageIsFoundDownloadedAndCheckedAndOneWithAnotherHashIsRefused()
        {
            // Drops saved update settings so the defaults apply; the default address must be
            // HTTPS.
            File.Delete(Path.Combine(GallerySettings.GetAppDataDir(), "app_update_settings.txt"));
            Assert.StartsWith("https://", AppUpdateSettings.LatestInfoUrl);
            using (GalleryStandIn server = new GalleryStandIn())
            {
                string zip = MakePackage(server.UpdatesDir, "2.0.0.0", "FenraTec.exe");
                MakePackage(server.UpdatesDir, "1.5.0.0", "FenraTec.exe");
                File.WriteAllText(zip + ".txt", "修复若干问题");
                AppUpdateClient client = new AppUpdateClient();
                string error;

                AppUpdateInfo info = client.GetLatestVersionInfo(out error);
                Assert.Null(error);
                Assert.Equal("2.0.0.0", info.VersionText);
                Assert.Equal("修复若干问题", info.Notes);
                Assert.True(info.IsNewerThanCurrentVersion());

                string packagePath;
                Assert.True(client.DownloadPackage(info, out packagePath, out error));
                // The download is byte for byte the published zip.
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(packagePath));

                // Each of these two hashes fails to match the package, and each must make the
                // download fail with the same message.
                foreach (string sha256 in new[] { new string('0', 64), "" })
                {
                    info.Sha256 = sha256;
                    Assert.False(client.DownloadPackage(info, out packagePath, out error));
                    Assert.Equal("更新包校验失败，已取消安装。", error);
                }
                Assert.False(File.Exists(Path.Combine(AppUpdateSettings.UpdateWorkDir, "packages", "FenraTec_v2.0.0.0.zip")));
            }
        }

        [Fact]
        public void CheckUpdateReportsUpToDateAsksForANewerVersionAndShowsErrors()
        {
            using (GalleryStandIn server = new GalleryStandIn())
            {
                Ui.Run(delegate
                {
                    using (Ymain main = new Ymain())
                    {
                        main.Show();
                        MakePackage(server.UpdatesDir, "1.0.0.0", "FenraTec.exe");
                        Assert.Equal("当前已是最新版本：1.0.0.0", CheckUpdateMessage(main, DialogResult.OK));

                        File.WriteAllText(MakePackage(server.UpdatesDir, "2.0.0.0", "FenraTec.exe") + ".txt", "新功能");
                        // The question carries both versions and the notes; answering No must not
                        // download the package.
                        string question = CheckUpdateMessage(main, DialogResult.No);
                        Assert.Equal("发现新版本：2.0.0.0（当前版本：1.0.0.0）\r\n\r\n新功能\r\n\r\n是否立即更新？", question);
                        Assert.False(File.Exists(Path.Combine(AppUpdateSettings.UpdateWorkDir, "packages", "FenraTec_v2.0.0.0.zip")));

                        // Points BaseUrl at port 1 on the local machine so the request fails and
                        // an error box is shown.
                        File.WriteAllText(Path.Combine(Ui.ConfigDir, "app_update_settings.txt"), "BaseUrl=http://127.0.0.1:1");
                        Assert.StartsWith("检查更新失败：", CheckUpdateMessage(main, DialogResult.OK));
                        main.Close();
                    }
                });
            }
        }

        [Fact]
        public void UpdaterWaitsForTheProgramCopiesThePackageAndStartsTheExe()
        {
            string dir = Ui.NewFolder();
            string target = Path.Combine(dir, "target");
            Directory.CreateDirectory(target);
            // Content unlike the build's exe, so the copy can be checked byte by byte.
            File.WriteAllText(Path.Combine(target, "FenraTec.exe"), "old");
            string zip = MakePackage(dir, "2.0.0.0", "FenraTec.exe", "Newtonsoft.Json.dll");
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenraTec.Updater.exe");

            // sleep 2 takes the running program's place: given its pid, the updater must wait for
            // it to end before copying.
            using (Process program = Process.Start("sleep", "2"))
            using (Process run = Process.Start(new ProcessStartInfo(updater, "--pid \"" + program.Id + "\" --zip \"" + zip
                + "\" --target \"" + target + "\" --exe \"FenraTec.exe\" --version \"2.0.0.0\"") { UseShellExecute = false }))
            {
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                // The updater exits only after the process it waited on has ended.
                Assert.True(program.HasExited);
            }

            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenraTec.exe")),
                File.ReadAllBytes(Path.Combine(target, "FenraTec.exe")));
            Assert.True(File.Exists(Path.Combine(target, "Newtonsoft.Json.dll")));
            Process restarted = null;
            // The updater starts the new exe itself; it is found by scanning each process's /proc
            // cmdline for the target path, for up to 10 s, and then killed.
            Assert.True(Ui.Pump(delegate
            {
                restarted = Process.GetProcesses().FirstOrDefault(p => File.Exists("/proc/" + p.Id + "/cmdline")
                    && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Path.Combine(target, "FenraTec.exe")));
                return restarted != null;
            }, 10000));
            restarted.Kill();

            // Started with only --zip, the updater must exit with code 2.
            using (Process bad = Process.Start(new ProcessStartInfo(updater, "--zip \"" + zip + "\"") { UseShellExecute = false }))
            {
                bad.WaitForExit();
                Assert.Equal(2, bad.ExitCode);
            }
        }
    }
}
