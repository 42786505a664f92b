/*
 * Starts GalleryServer.exe as a child process on a free loopback port, with one account and one
 * topic on its command line and DataDir and UpdatesDir as its folders. It then writes the gallery
 * and app-update settings files so that both point at Url. The constructor returns only once the
 * health endpoint answers, and Dispose kills the process and waits for it to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenraTec.Tests
{
    /// <summary>
    /// Starts stubs/GalleryServer on a free loopback port, with the account me@example.com
    /// (password secret, name Me) and the topic trips, and points the program's settings at it.
    /// </summary>
    internal sealed class GalleryStandIn : IDisposable
    {
        private readonly Process process;
        public readonly string Url;
        public readonly string DataDir = Ui.NewFolder();
        public readonly string UpdatesDir = Ui.NewFolder();

        public GalleryStandIn()
        {
            // Binding port 0 lets the system choose a free port; the probe stops before the server
            // starts so that the server can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalleryServer.exe");
            ProcessStartInfo info = new ProcessStartInfo(exe, "--port " + port + " --data \"" + DataDir + "\" --updates \""
                + UpdatesDir + "\" --user me@example.com:secret:Me --topic trips:旅行");
            info.UseShellExecute = false;
            process = Process.Start(info);

            Directory.CreateDirectory(Ui.ConfigDir);
            File.WriteAllText(Path.Combine(Ui.ConfigDir, "gallery_settings.txt"), "ServerUrl=" + Url);
            File.WriteAllText(Path.Combine(Ui.ConfigDir, "app_update_settings.txt"), "BaseUrl=" + Url);
            // Up to 100 attempts 100 ms apart, about ten seconds plus request time, before giving
            // up with an exception.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(Url + "/api/health");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the gallery stand-in did not start");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
