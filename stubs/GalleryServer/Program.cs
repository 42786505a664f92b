// Stand-in for the online gallery and update service, which can't be had here: a small working
// server on HttpListener, written from what GalleryApiClient and AppUpdateClient send and read.
// Start: GalleryServer.exe --port 5080 --data DIR [--updates DIR] --user EMAIL:PASSWORD[:NAME] ...
//        [--topic SLUG:TITLE ...]
// Accounts and topics come from the command line; collections are kept in memory per user, and
// uploaded files are saved under DIR/<user>/<collection>/. The update offered for an appId is the
// newest <appId>_v<version>.zip in the updates folder, with the text of <zip>.txt as its notes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GalleryServer
{
    internal static class Program
    {
        private sealed class User
        {
            public string Id;
            public string Email;
            public string Password;
            public string DisplayName;
        }

        private sealed class Collection
        {
            public int Id;
            public User Owner;
            public string Title;
            public bool IsPublic;
            public string TopicSlug;
            public readonly List<string> Files = new List<string>();
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) { Status = status; }
        }

        private static readonly List<User> users = new List<User>();
        private static readonly List<string[]> topics = new List<string[]>();
        private static readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        private static readonly List<Collection> collections = new List<Collection>();
        private static string dataDir = "data";
        private static string updatesDir = "updates";

        private static int Main(string[] args)
        {
            int port = 5080;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] parts = args[i + 1].Split(new[] { ':' }, 3);
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": dataDir = args[i + 1]; break;
                    case "--updates": updatesDir = args[i + 1]; break;
                    case "--user":
                        users.Add(new User { Id = (users.Count + 1).ToString(), Email = parts[0], Password = parts.Length > 1 ? parts[1] : "",
                            DisplayName = parts.Length > 2 ? parts[2] : parts[0] });
                        break;
                    case "--topic": topics.Add(new[] { parts[0], parts.Length > 1 ? parts[1] : parts[0] }); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("gallery stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (HttpError ex)
                {
                    WriteJson(context, ex.Status, new JObject { ["error"] = ex.Message });
                }
                catch (Exception ex)
                {
                    WriteJson(context, 500, new JObject { ["error"] = ex.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string method = request.HttpMethod;
            Match match;

            if (method == "POST" && path == "/api/auth/login")
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                User user = users.Find(u => u.Email == (string)body["email"] && u.Password == (string)body["password"]);
                if (user == null)
                    throw new HttpError(401, "邮箱或密码错误");
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = user;
                WriteJson(context, 200, new JObject
                {
                    ["token"] = token,
                    ["user"] = new JObject { ["id"] = user.Id, ["email"] = user.Email, ["displayName"] = user.DisplayName }
                });
            }
            else if (method == "GET" && path == "/api/health")
            {
                WriteJson(context, 200, new JObject { ["ok"] = true, ["backend"] = "gallery stand-in" });
            }
            else if (method == "GET" && path == "/api/topics")
            {
                JArray list = new JArray();
                for (int i = 0; i < topics.Count; i++)
                    list.Add(new JObject { ["id"] = i + 1, ["slug"] = topics[i][0], ["title"] = topics[i][1], ["isOpen"] = true });
                WriteJson(context, 200, new JObject { ["topics"] = list });
            }
            else if (method == "GET" && path == "/api/collections/mine")
            {
                User user = Authorize(request);
                JArray list = new JArray();
                foreach (Collection c in collections.FindAll(c => c.Owner == user))
                    list.Add(new JObject { ["id"] = c.Id, ["title"] = c.Title, ["isPublic"] = c.IsPublic, ["count"] = c.Files.Count });
                WriteJson(context, 200, new JObject { ["collections"] = list });
            }
            else if (method == "POST" && path == "/api/collections")
            {
                User user = Authorize(request);
                List<KeyValuePair<string, object>> form = ReadMultipart(request);
                string title = ((string)Field(form, "title") ?? "").Trim();
                if (title.Length == 0)
                    throw new HttpError(400, "图集标题不能为空");
                Collection collection = new Collection
                {
                    Id = collections.Count + 1,
                    Owner = user,
                    Title = title,
                    IsPublic = (string)Field(form, "isPublic") == "true",
                    TopicSlug = (string)Field(form, "topicSlug")
                };
                collections.Add(collection);
                SaveFiles(context, collection, form);
            }
            else if (method == "POST" && (match = Regex.Match(path, "^/api/collections/(\\d+)/images$")).Success)
            {
                User user = Authorize(request);
                Collection collection = collections.Find(c => c.Id == int.Parse(match.Groups[1].Value));
                if (collection == null)
                    throw new HttpError(404, "图集不存在");
                if (collection.Owner != user)
                    throw new HttpError(403, "不能向他人的图集追加图片");
                SaveFiles(context, collection, ReadMultipart(request));
            }
            else if (method == "GET" && (match = Regex.Match(path, "^/g/(\\d+)$")).Success)
            {
                Collection collection = collections.Find(c => c.Id == int.Parse(match.Groups[1].Value));
                if (collection == null)
                    throw new HttpError(404, "图集不存在");
                WriteBytes(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body><h1>"
                    + WebUtility.HtmlEncode(collection.Title) + "</h1><p>" + collection.Files.Count + " 张</p><p>"
                    + WebUtility.HtmlEncode(collection.TopicSlug ?? "") + "</p></body></html>"));
            }
            else if (method == "GET" && path == "/api/app-updates/latest")
            {
                WriteJson(context, 200, new JObject { ["update"] = LatestUpdate(request.QueryString["appId"] ?? "") });
            }
            else if (method == "GET" && path.StartsWith("/updates/"))
            {
                string file = Path.Combine(updatesDir, Path.GetFileName(path));
                if (!File.Exists(file))
                    throw new HttpError(404, "更新包不存在");
                WriteBytes(context, 200, "application/zip", File.ReadAllBytes(file));
            }
            else
            {
                throw new HttpError(404, "not found");
            }
        }

        private static User Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            User user;
            lock (tokens)
            {
                if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header.Substring(7), out user))
                    throw new HttpError(401, "未登录或登录已失效");
            }
            return user;
        }

        private static object Field(List<KeyValuePair<string, object>> form, string name)
        {
            KeyValuePair<string, object> field = form.Find(f => f.Key == name);
            return field.Value;
        }

        /// <summary>
        /// Each "images" file is followed by its "imagePublic" field; the files are saved under the
        /// data folder and the reply counts those of this request.
        /// </summary>
        private static void SaveFiles(HttpListenerContext context, Collection collection, List<KeyValuePair<string, object>> form)
        {
            string dir = Path.Combine(dataDir, collection.Owner.Id, collection.Id.ToString());
            Directory.CreateDirectory(dir);
            int count = 0;
            foreach (KeyValuePair<string, object> field in form)
            {
                KeyValuePair<string, byte[]>? file = field.Value as KeyValuePair<string, byte[]>?;
                if (field.Key != "images" || file == null)
                    continue;
                string target = Path.Combine(dir, (collection.Files.Count + 1) + "_" + Path.GetFileName(file.Value.Key));
                File.WriteAllBytes(target, file.Value.Value);
                collection.Files.Add(target);
                count++;
            }
            WriteJson(context, 200, new JObject { ["id"] = collection.Id, ["count"] = count });
        }

        /// <summary>
        /// Fields come back as strings, files as file name and bytes, in the order sent.
        /// </summary>
        private static List<KeyValuePair<string, object>> ReadMultipart(HttpListenerRequest request)
        {
            Match boundaryMatch = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!boundaryMatch.Success)
                throw new HttpError(400, "需要 multipart/form-data");
            MemoryStream ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundaryMatch.Groups[1].Value);

            List<KeyValuePair<string, object>> form = new List<KeyValuePair<string, object>>();
            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
                    break;
                int next = IndexOf(body, delimiter, start);
                if (next < 0)
                    break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                int contentStart = headerEnd + 4;
                byte[] content = new byte[Math.Max(0, next - 2 - contentStart)];
                Array.Copy(body, contentStart, content, 0, content.Length);
                string name = Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value;
                Match fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (fileName.Success)
                    form.Add(new KeyValuePair<string, object>(name, new KeyValuePair<string, byte[]>(fileName.Groups[1].Value, content)));
                else
                    form.Add(new KeyValuePair<string, object>(name, Encoding.UTF8.GetString(content)));
                pos = next;
            }
            return form;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private static JToken LatestUpdate(string appId)
        {
            string best = null;
            Version bestVersion = null;
            if (Directory.Exists(updatesDir))
            {
                foreach (string file in Directory.GetFiles(updatesDir, appId + "_v*.zip"))
                {
                    string text = Path.GetFileNameWithoutExtension(file).Substring(appId.Length + 2);
                    Version version;
                    if (Version.TryParse(text, out version) && (bestVersion == null || version > bestVersion))
                    {
                        best = file;
                        bestVersion = version;
                    }
                }
            }
            if (best == null)
                return JValue.CreateNull();

            string sha256;
            using (SHA256 sha = SHA256.Create())
                sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(best))).Replace("-", "").ToLowerInvariant();
            return new JObject
            {
                ["appId"] = appId,
                ["version"] = bestVersion.ToString(),
                ["downloadUrl"] = "/updates/" + Path.GetFileName(best),
                ["fileName"] = Path.GetFileName(best),
                ["sha256"] = sha256,
                ["notes"] = File.Exists(best + ".txt") ? File.ReadAllText(best + ".txt", Encoding.UTF8) : "",
                ["force"] = false
            };
        }

        private static void WriteJson(HttpListenerContext context, int status, JObject json)
        {
            WriteBytes(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString()));
        }

        private static void WriteBytes(HttpListenerContext context, int status, string contentType, byte[] data)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
