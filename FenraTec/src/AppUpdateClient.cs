/*
 * Checks a JSON endpoint for a newer build of the running application and downloads its package
 * into the per-user application data folder. AppUpdateSettings builds the query URL from an
 * optional key=value text file, with built-in fallbacks. AppUpdateClient.GetLatestVersionInfo
 * turns the reply into an AppUpdateInfo, and DownloadPackage takes that object, writes the file
 * under updates\packages and keeps it only when its SHA-256 matches the metadata.
 * IsNewerThanCurrentVersion compares the parsed version with the assembly version from
 * AppVersionHelper. Both network calls first add TLS 1.2 to the process-wide protocols, and both
 * report failures through an out error string rather than by throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FenraTec
{
    /// <summary>
    /// Carries one release as read from the update endpoint: Version is parsed, VersionText is its
    /// normalized string form (" 2.1 " becomes "2.1"), and DownloadUrl is already absolute.
    /// </summary>
    internal sealed class AppUpdateInfo
    {
        public string AppId;
        public Version Version;
        public string VersionText;
        public string DownloadUrl;
        public string FileName;
        /// <summary>
        /// Expected hex digest of the package, compared case-insensitively with the lowercase hash
        /// computed after download.
        /// </summary>
        public string Sha256;
        public string Notes;
        /// <summary>
        /// True only when the field parses as a boolean true, so "1" or "yes" leave it false.
        /// </summary>
        public bool Force;

        public bool IsNewerThanCurrentVersion()
        {
            return Version != null && Version.CompareTo(AppVersionHelper.CurrentVersion) > 0;
        }
    }

    internal static class AppVersionHelper
    {
        public static Version CurrentVersion
        {
            get
            {
                Version version = typeof(AppUpdateClient).Assembly.GetName().Version;
                return version ?? new Version(1, 0, 0, 0);
            }
        }

        public static string CurrentVersionText
        {
            get { return CurrentVersion.ToString(); }
        }
    }

    /// <summary>
    /// Each property reads the settings file afresh, so edits take effect on the next access
    /// without a restart. A missing file, missing key, blank value or read error each yield the
    /// built-in default.
    /// </summary>
    internal static class AppUpdateSettings
    {
        private const string DefaultBaseUrl = "https://gallery.example";
        private const string DefaultAppId = "FenraTec";
        private const string DefaultLatestPath = "/api/app-updates/latest";
        private const string SettingsFileName = "app_update_settings.txt";

        private static string SettingsFilePath
        {
            get { return Path.Combine(GallerySettings.GetAppDataDir(), SettingsFileName); }
        }

        public static string BaseUrl
        {
            get { return ReadSetting("BaseUrl", DefaultBaseUrl).Trim().TrimEnd('/'); }
        }

        public static string AppId
        {
            get
            {
                string appId = ReadSetting("AppId", DefaultAppId).Trim();
                return appId.Length > 0 ? appId : DefaultAppId;
            }
        }

        public static string LatestPath
        {
            get
            {
                string path = ReadSetting("LatestPath", DefaultLatestPath).Trim();
                if (path.Length == 0) path = DefaultLatestPath;
                // A leading slash is ensured, so "api/latest" becomes "/api/latest" and joins
                // cleanly with BaseUrl.
                if (!path.StartsWith("/")) path = "/" + path;
                return path;
            }
        }

        public static string LatestInfoUrl
        {
            get { return BaseUrl + LatestPath + "?appId=" + Uri.EscapeDataString(AppId); }
        }

        public static string UpdateWorkDir
        {
            get
            {
                // The folder is created on demand at every access, and DownloadPackage nests its
                // packages folder inside it.
                string dir = Path.Combine(GallerySettings.GetAppDataDir(), "updates");
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string ReadSetting(string key, string defaultValue)
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    string[] lines = File.ReadAllLines(SettingsFilePath, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        // Keys match case-insensitively against the trimmed line, and the first
                        // line with a non-empty value wins. "baseurl = x" does not match, because
                        // the space comes before the equals sign.
                        if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = line.Substring(key.Length + 1).Trim();
                            if (value.Length > 0) return value;
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when there is no file, no matching line, only empty values, or an I/O or
            // access error swallowed above.
            return defaultValue;
        }
    }

    internal sealed class AppUpdateClient
    {
        /// <summary>
        /// Returns null both for "no update" and for failure; callers tell them apart by
        /// errorMessage. It stays null when the reply is empty or lacks a version or download URL,
        /// and is set only for an unparsable version or an exception.
        /// </summary>
        public AppUpdateInfo GetLatestVersionInfo(out string errorMessage)
        {
            errorMessage = null;
            try
            {
                EnsureSecurityProtocol();
                string json = DownloadString(AppUpdateSettings.LatestInfoUrl);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                JObject resp = JObject.Parse(json);
                // The release object may sit under "update", under "data", or be the root object
                // itself, tried in that order. A JSON null under "update" is not replaced and ends
                // at the null-type check below.
                JToken update = resp["update"];
                if (update == null)
                    update = resp["data"];
                if (update == null)
                    update = resp;

                if (update == null || update.Type == JTokenType.Null)
                    return null;

                string version = ReadString(update, "version");
                if (string.IsNullOrEmpty(version))
                    return null;

                Version parsedVersion;
                // System.Version needs two to four numeric parts. "2" or "1.0-beta" fail here and
                // set an error message, while "1.5" passes.
                if (!TryParseVersion(version, out parsedVersion))
                {
                    errorMessage = "云端版本号格式不正确：" + version;
                    return null;
                }

                string downloadUrl = ReadString(update, "downloadUrl");
                if (string.IsNullOrEmpty(downloadUrl))
                    return null;

                AppUpdateInfo info = new AppUpdateInfo();
                // An appId missing from the reply falls back to the configured one, which the
                // default file name below depends on.
                info.AppId = ReadString(update, "appId");
                if (string.IsNullOrEmpty(info.AppId))
                    info.AppId = AppUpdateSettings.AppId;
                info.Version = parsedVersion;
                info.VersionText = parsedVersion.ToString();
                // Relative download paths are resolved against the update BaseUrl, not against the
                // request URL.
                info.DownloadUrl = MakeAbsoluteUrl(downloadUrl);
                info.FileName = ReadString(update, "fileName");
                info.Sha256 = ReadString(update, "sha256");
                info.Notes = ReadString(update, "notes");
                info.Force = ReadBool(update, "force");
                if (string.IsNullOrEmpty(info.FileName))
                    info.FileName = info.AppId + "_v" + info.VersionText + ".zip";
                return info;
            }
            catch (WebException wex)
            {
                // The WebException message is passed through as is; the response body is not read.
                errorMessage = wex.Message;
                return null;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns true only when packagePath points to a fully downloaded file whose hash matched.
        /// A file already at the same path is overwritten by the download.
        /// </summary>
        public bool DownloadPackage(AppUpdateInfo info, out string packagePath, out string errorMessage)
        {
            packagePath = null;
            errorMessage = null;
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl))
            {
                errorMessage = "未找到可下载的更新包地址。";
                return false;
            }

            try
            {
                EnsureSecurityProtocol();
                string packageDir = Path.Combine(AppUpdateSettings.UpdateWorkDir, "packages");
                if (!Directory.Exists(packageDir))
                    Directory.CreateDirectory(packageDir);

                string fileName = info.FileName;
                // Repeats the file-name fallback for AppUpdateInfo objects that were not built by
                // GetLatestVersionInfo.
                if (string.IsNullOrEmpty(fileName))
                    fileName = info.AppId + "_v" + info.VersionText + ".zip";
                string targetPath = Path.GetFullPath(Path.Combine(packageDir, fileName));
                // The trailing separator keeps a sibling folder such as "packages2" from passing
                // the prefix test against "packages".
                string baseDir = Path.GetFullPath(packageDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                // A server-supplied name like "..\x.zip", or a rooted path, resolves outside the
                // packages folder and is rejected before anything is written.
                if (!targetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage = "更新包文件名无效。";
                    return false;
                }
                packagePath = targetPath;

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(info.DownloadUrl, packagePath);
                }

                // A package whose metadata carries no checksum is refused like one that fails it,
                // without reading the package for a hash.
                if (string.IsNullOrEmpty(info.Sha256) || !string.Equals(ComputeSha256(packagePath), info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is ignored so that the checksum error, not an I/O error, is
                    // what gets reported.
                    try { File.Delete(packagePath); } catch { }
                    errorMessage = "更新包校验失败，已取消安装。";
                    packagePath = null;
                    return false;
                }

                return true;
            }
            catch (WebException wex)
            {
                errorMessage = wex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        private static string DownloadString(string url)
        {
            // HTTP error statuses arrive as a WebException from GetResponse and are handled by the
            // caller's catch. The body is decoded as UTF-8 whatever charset the server declares.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string ReadString(JToken source, string name)
        {
            // Missing and JSON-null fields both become an empty string. Numbers come back as their
            // text, so a numeric version 1.5 reads as "1.5".
            JToken token = source[name];
            if (token == null || token.Type == JTokenType.Null)
                return "";
            return token.ToString().Trim();
        }

        private static bool ReadBool(JToken source, string name)
        {
            JToken token = source[name];
            if (token == null || token.Type == JTokenType.Null)
                return false;
            bool value;
            // A JSON true renders as "True", which bool.TryParse accepts; strings like "1" or
            // "yes" do not parse and give false.
            if (bool.TryParse(token.ToString(), out value))
                return value;
            return false;
        }

        private static string MakeAbsoluteUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";
            // Absolute http and https URLs are kept verbatim. Anything else, such as
            // "files/a.zip", becomes BaseUrl + "/files/a.zip".
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            if (!url.StartsWith("/"))
                url = "/" + url;
            return AppUpdateSettings.BaseUrl + url;
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            try
            {
                // The Version constructor throws on malformed text, and the catch turns that into
                // a false result.
                version = new Version(text.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string ComputeSha256(string filePath)
        {
            // FileShare.ReadWrite lets the hash be read even while another handle still has the
            // file open for writing.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, giving 64 characters for
                    // SHA-256's 32 bytes.
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static void EnsureSecurityProtocol()
        {
            // OR-ing keeps any protocols already enabled. The setting is process-wide and affects
            // every later ServicePointManager-based connection.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
