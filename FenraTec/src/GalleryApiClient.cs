/*
 * Talks to the gallery server's JSON API to log in, list collections and open topics, create
 * collections with images, append images and check health. Every request is built against one base
 * URL fixed at construction, and authenticated calls send the bearer token that Login stores
 * through GallerySession. JSON calls go through CreateRequest with GetJson or PostJson. Uploads
 * use PostMultipart, which streams a multipart/form-data body through the nested
 * MultipartFormWriter and then reads the reply. Methods that need a session check GallerySession
 * first and throw when it is empty, and ReadWebException turns HTTP failures into readable text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenraTec
{
    public class GalleryApiClient
    {
        /// <summary>
        /// Holds no trailing slash, so paths starting with "/" can be appended directly.
        /// </summary>
        private readonly string _baseUrl;

        public GalleryApiClient(string baseUrl)
        {
            _baseUrl = baseUrl == null ? GallerySettings.ServerUrl : baseUrl.Trim().TrimEnd('/');
        }

        /// <summary>
        /// On success the token and user are kept in memory and written to the session file. A
        /// reply without a token counts as failure even when the HTTP status was OK. The email is
        /// trimmed, but the password is sent exactly as given.
        /// </summary>
        public bool Login(string email, string password, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                JObject body = new JObject();
                body["email"] = email == null ? "" : email.Trim();
                body["password"] = password == null ? "" : password;
                string json = PostJson("/api/auth/login", body.ToString(), null);
                JObject resp = JObject.Parse(json);
                string token = resp.Value<string>("token");
                if (string.IsNullOrEmpty(token))
                {
                    errorMessage = "登录失败：未返回令牌";
                    return false;
                }
                // A missing or non-object "user" still yields an empty user object rather than
                // null.
                GalleryUserInfo user = ParseUser(resp["user"] as JObject);
                GallerySession.Save(token, user);
                return true;
            }
            catch (WebException wex)
            {
                // HTTP error statuses land here, and the server's JSON error text is extracted
                // when present.
                errorMessage = ReadWebException(wex);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike GetOpenTopics, this method has no catch: network, HTTP and JSON errors propagate
        /// to the caller, as does the not-logged-in exception. A reply without a "collections"
        /// array yields an empty list.
        /// </summary>
        public List<GalleryCollectionInfo> GetMyCollections()
        {
            EnsureLoggedIn();
            string json = GetJson("/api/collections/mine", GallerySession.Token);
            JObject resp = JObject.Parse(json);
            JArray arr = resp["collections"] as JArray;
            List<GalleryCollectionInfo> list = new List<GalleryCollectionInfo>();
            if (arr == null) return list;
            for (int i = 0; i < arr.Count; i++)
            {
                JObject item = arr[i] as JObject;
                // Non-object entries in the array are skipped rather than failing the whole list.
                if (item == null) continue;
                GalleryCollectionInfo info = new GalleryCollectionInfo();
                info.Id = item.Value<int>("id");
                info.Title = item.Value<string>("title");
                info.IsPublic = item.Value<bool>("isPublic");
                info.Count = item.Value<int>("count");
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Sends an anonymous request. Any failure is swallowed and returns the topics collected so
        /// far, which is usually an empty list, so callers cannot tell an error from having no open
        /// topics.
        /// </summary>
        public List<GalleryTopicInfo> GetOpenTopics()
        {
            List<GalleryTopicInfo> list = new List<GalleryTopicInfo>();
            try
            {
                string json = GetJson("/api/topics", null);
                JObject resp = JObject.Parse(json);
                JArray arr = resp["topics"] as JArray;
                if (arr == null) return list;
                for (int i = 0; i < arr.Count; i++)
                {
                    JObject item = arr[i] as JObject;
                    if (item == null) continue;
                    // Only topics flagged open are returned, which is why IsOpen is set to true
                    // unconditionally below.
                    if (!item.Value<bool>("isOpen")) continue;
                    GalleryTopicInfo info = new GalleryTopicInfo();
                    info.Id = item.Value<int>("id");
                    info.Slug = item.Value<string>("slug");
                    info.Title = item.Value<string>("title");
                    info.IsOpen = true;
                    list.Add(info);
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// EnsureLoggedIn runs before the try, so a missing session throws
        /// InvalidOperationException instead of coming back as a failed result. All later errors
        /// are returned inside the result object.
        /// </summary>
        public GalleryUploadResult CreateCollection(string title, string description, string tags,
            bool isPublic, bool isFeatured, string topicSlug,
            IList<GalleryUploadFileItem> files)
        {
            EnsureLoggedIn();
            GalleryUploadResult result = new GalleryUploadResult();
            try
            {
                string url = _baseUrl + "/api/collections";
                // Form order: title, description, tags, the two flags, an optional topic slug,
                // then for each file one images part followed by one imagePublic field.
                string response = PostMultipart(url, GallerySession.Token, delegate(MultipartFormWriter writer)
                {
                    writer.WriteField("title", title);
                    writer.WriteField("description", description == null ? "" : description);
                    writer.WriteField("tags", tags == null ? "" : tags);
                    writer.WriteField("isPublic", isPublic ? "true" : "false");
                    writer.WriteField("isFeatured", isFeatured ? "true" : "false");
                    // An empty slug omits the field entirely rather than sending a blank value.
                    if (!string.IsNullOrEmpty(topicSlug))
                        writer.WriteField("topicSlug", topicSlug);
                    WriteFiles(writer, files);
                });
                return ParseUploadResult(response, result);
            }
            catch (WebException wex)
            {
                result.Success = false;
                result.ErrorMessage = ReadWebException(wex);
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Follows the same error contract as CreateCollection. The form holds only the image
        /// parts, and the collection is addressed by id in the URL, so id 7 posts to
        /// /api/collections/7/images.
        /// </summary>
        public GalleryUploadResult AppendImages(int collectionId, IList<GalleryUploadFileItem> files)
        {
            EnsureLoggedIn();
            GalleryUploadResult result = new GalleryUploadResult();
            try
            {
                string url = _baseUrl + "/api/collections/" + collectionId + "/images";
                string response = PostMultipart(url, GallerySession.Token, delegate(MultipartFormWriter writer)
                {
                    WriteFiles(writer, files);
                });
                return ParseUploadResult(response, result);
            }
            catch (WebException wex)
            {
                result.Success = false;
                result.ErrorMessage = ReadWebException(wex);
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns true only when the reply has ok set to true, with message holding the "backend"
        /// field. Every failure, HTTP errors included, is reported as the raw exception message
        /// without going through ReadWebException.
        /// </summary>
        public bool CheckHealth(out string message)
        {
            message = null;
            try
            {
                string json = GetJson("/api/health", null);
                JObject resp = JObject.Parse(json);
                if (resp.Value<bool>("ok"))
                {
                    message = resp.Value<string>("backend");
                    return true;
                }
                message = "服务不可用";
                return false;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Pairs each file with its visibility flag by order: images and imagePublic parts
        /// alternate, so the nth flag belongs to the nth image. A null list throws here and is
        /// reported through the caller's catch.
        /// </summary>
        private static void WriteFiles(MultipartFormWriter writer, IList<GalleryUploadFileItem> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                GalleryUploadFileItem f = files[i];
                writer.WriteFile("images", f.FilePath);
                writer.WriteField("imagePublic", f.IsPublic ? "true" : "false");
            }
        }

        /// <summary>
        /// Any non-null "error" field means failure, even on a successful HTTP status. On success
        /// the image count comes from "count", or from the length of "images" when count is not
        /// positive; for example, count 0 with three images gives 3.
        /// </summary>
        private GalleryUploadResult ParseUploadResult(string response, GalleryUploadResult result)
        {
            JObject resp = JObject.Parse(response);
            JToken errToken = resp["error"];
            if (errToken != null && errToken.Type != JTokenType.Null)
            {
                result.Success = false;
                result.ErrorMessage = errToken.ToString();
                return result;
            }
            result.Success = true;
            result.CollectionId = resp.Value<int>("id");
            result.ImageCount = resp.Value<int>("count");
            if (result.ImageCount <= 0)
            {
                JArray images = resp["images"] as JArray;
                if (images != null) result.ImageCount = images.Count;
            }
            // The viewer link is built locally from the base URL, so collection 42 gives base +
            // "/g/42".
            result.GalleryUrl = _baseUrl + "/g/" + result.CollectionId;
            return result;
        }

        /// <summary>
        /// A null input gives an empty user with all fields null, never a null reference.
        /// </summary>
        private static GalleryUserInfo ParseUser(JObject userObj)
        {
            GalleryUserInfo user = new GalleryUserInfo();
            if (userObj == null) return user;
            user.Id = userObj.Value<string>("id");
            user.Email = userObj.Value<string>("email");
            user.DisplayName = userObj.Value<string>("displayName");
            return user;
        }

        private string GetJson(string path, string token)
        {
            HttpWebRequest request = CreateRequest(path, "GET", token);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The response is read as UTF-8 regardless of the declared charset.
                return reader.ReadToEnd();
            }
        }

        private string PostJson(string path, string json, string token)
        {
            HttpWebRequest request = CreateRequest(path, "POST", token);
            request.ContentType = "application/json; charset=utf-8";
            byte[] data = Encoding.UTF8.GetBytes(json);
            // ContentLength is the encoded byte count, which exceeds the character count for
            // non-ASCII text such as a non-Latin password.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private string PostMultipart(string url, string token, Action<MultipartFormWriter> buildForm)
        {
            const string boundaryPrefix = "----BraviLix";
            // The boundary is the prefix plus the current tick count in hex, so it differs between
            // calls.
            string boundary = boundaryPrefix + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // This method takes a full URL rather than a path, so it bypasses CreateRequest and
            // sets the bearer header itself; no Accept header is sent.
            if (!string.IsNullOrEmpty(token))
                request.Headers["Authorization"] = "Bearer " + token;

            // The form builder and then the closing boundary are written before the stream is
            // disposed, and GetResponse is called only afterwards, so the whole body goes out
            // first.
            using (Stream requestStream = request.GetRequestStream())
            {
                MultipartFormWriter writer = new MultipartFormWriter(requestStream, boundary);
                buildForm(writer);
                writer.WriteEnd();
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private HttpWebRequest CreateRequest(string path, string method, string token)
        {
            // The path must start with "/", because it is appended directly to the slash-free base
            // URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            if (!string.IsNullOrEmpty(token))
                request.Headers["Authorization"] = "Bearer " + token;
            return request;
        }

        private static void EnsureLoggedIn()
        {
            // Checks only that some token is held in memory, not that the server still accepts it.
            if (!GallerySession.IsLoggedIn)
                throw new InvalidOperationException("请先登录示例图集账号。");
        }

        /// <summary>
        /// Order of preference: the exception message when there is no response, a fixed message
        /// for HTTP 413, the JSON "error" field, the JSON "title" field, and finally the exception
        /// message for empty, non-JSON or unparsable bodies.
        /// </summary>
        private static string ReadWebException(WebException ex)
        {
            if (ex.Response == null) return ex.Message;
            HttpWebResponse httpResp = ex.Response as HttpWebResponse;
            if (httpResp != null && httpResp.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                // The 413 branch closes the response itself because it returns before the reader
                // that would otherwise dispose the stream.
                httpResp.Close();
                return "上传数据过大（HTTP 413）。请减少一次上传的图片数量或体积，或请管理员在服务器 appsettings.json 中增大 Storage:MaxRequestBodyBytes，并同步修改 IIS web.config 的 maxAllowedContentLength。";
            }
            try
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    if (string.IsNullOrEmpty(text)) return ex.Message;
                    // Only bodies that look like a JSON object are parsed; other bodies, such as
                    // HTML error pages, fall through to the exception message.
                    if (text.TrimStart().StartsWith("{"))
                    {
                        JObject obj = JObject.Parse(text);
                        JToken err = obj["error"];
                        if (err != null && err.Type != JTokenType.Null)
                            return err.ToString();
                        JToken title = obj["title"];
                        if (title != null && title.Type != JTokenType.Null)
                            return title.ToString();
                    }
                    return ex.Message;
                }
            }
            catch
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes multipart parts straight to the request stream in call order and holds no buffer.
        /// The caller must finish with WriteEnd and must not write anything after it.
        /// </summary>
        private class MultipartFormWriter
        {
            private readonly Stream _stream;
            private readonly string _boundary;
            private readonly Encoding _encoding = Encoding.UTF8;

            public MultipartFormWriter(Stream stream, string boundary)
            {
                _stream = stream;
                _boundary = boundary;
            }

            public void WriteField(string name, string value)
            {
                // Each part starts with "--" plus the boundary, followed by its headers, a blank
                // line, the content and a closing CRLF.
                WriteRaw("--" + _boundary + "\r\n");
                WriteRaw("Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n");
                WriteRaw(value == null ? "" : value);
                WriteRaw("\r\n");
            }

            public void WriteFile(string name, string filePath)
            {
                // Only the file's name, not its directory, is sent as the filename.
                string fileName = Path.GetFileName(filePath);
                WriteRaw("--" + _boundary + "\r\n");
                WriteRaw("Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\n");
                WriteRaw("Content-Type: application/octet-stream\r\n\r\n");
                byte[] buffer = new byte[8192];
                // The file is copied in 8 KB chunks, so a large image is never held whole in
                // memory here. FileShare.ReadWrite allows reading files that other programs still
                // have open.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int read;
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                        _stream.Write(buffer, 0, read);
                }
                WriteRaw("\r\n");
            }

            public void WriteEnd()
            {
                // The closing delimiter adds "--" after the boundary and ends the body.
                WriteRaw("--" + _boundary + "--\r\n");
            }

            private void WriteRaw(string text)
            {
                // All text, field values and file names included, is sent as UTF-8.
                byte[] data = _encoding.GetBytes(text);
                _stream.Write(data, 0, data.Length);
            }
        }
    }
}
