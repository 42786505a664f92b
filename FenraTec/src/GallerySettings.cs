/*
 * Owns the per-user application data folder that the gallery and update code share, and the
 * gallery server URL stored in a one-line text file inside it.
 */
using System;
using System.IO;
using System.Text;

namespace FenraTec
{
    public static class GallerySettings
    {
        private const string DefaultServerUrl = "https://gallery.example";
        private const string SettingsFileName = "gallery_settings.txt";

        private static string SettingsFilePath
        {
            get { return Path.Combine(GetAppDataDir(), SettingsFileName); }
        }

        public static string GetAppDataDir()
        {
            // The folder is created on any call if missing, so callers can write into it directly.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenraTec");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        public static string ServerUrl
        {
            get
            {
                try
                {
                    if (File.Exists(SettingsFilePath))
                    {
                        string[] lines = File.ReadAllLines(SettingsFilePath, Encoding.UTF8);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i].Trim();
                            // The first ServerUrl line with a non-empty value wins, matched
                            // case-insensitively, and its trailing slashes are removed. Any read
                            // error falls back to the default.
                            if (line.StartsWith("ServerUrl=", StringComparison.OrdinalIgnoreCase))
                            {
                                string v = line.Substring("ServerUrl=".Length).Trim();
                                if (v.Length > 0) return v.TrimEnd('/');
                            }
                        }
                    }
                }
                catch
                {
                }
                return DefaultServerUrl;
            }
            set
            {
                // Null or blank input stores the default URL.
                string url = value == null ? DefaultServerUrl : value.Trim().TrimEnd('/');
                if (url.Length == 0) url = DefaultServerUrl;
                // The setter rewrites the whole file with a single line, so any other lines in it
                // are lost.
                File.WriteAllText(SettingsFilePath, "ServerUrl=" + url + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
