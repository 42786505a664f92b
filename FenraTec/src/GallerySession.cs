/*
 * Keeps the gallery login token and user in static memory and mirrors them to a JSON file in the
 * application data folder. Load restores them, Save replaces them after a login, and Clear logs
 * out. IsLoggedIn and DisplayText read only the in-memory copy, so a file changed on disk is
 * noticed only after the next Load.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace FenraTec
{
    public static class GallerySession
    {
        private static string SessionFilePath
        {
            get { return Path.Combine(GallerySettings.GetAppDataDir(), "gallery_session.json"); }
        }

        public static string Token { get; private set; }
        public static GalleryUserInfo User { get; private set; }

        public static bool IsLoggedIn
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        public static void Load()
        {
            // State is reset first, so a missing or corrupt file leaves the session logged out.
            Token = null;
            User = null;
            try
            {
                if (!File.Exists(SessionFilePath)) return;
                string json = File.ReadAllText(SessionFilePath, System.Text.Encoding.UTF8);
                JObject resp = JObject.Parse(json);
                Token = resp.Value<string>("token");
                JObject userObj = resp["user"] as JObject;
                if (userObj != null)
                {
                    User = new GalleryUserInfo();
                    User.Id = userObj.Value<string>("id");
                    User.Email = userObj.Value<string>("email");
                    User.DisplayName = userObj.Value<string>("displayName");
                }
            }
            catch
            {
                Token = null;
                User = null;
            }
        }

        public static void Save(string token, GalleryUserInfo user)
        {
            // Memory is updated before the file is written, so the token is still held in memory
            // even if the write throws.
            Token = token;
            User = user;
            JObject root = new JObject();
            root["token"] = token == null ? "" : token;
            JObject u = new JObject();
            // Null fields are stored as empty strings, and an empty user object is written even
            // for a null user.
            if (user != null)
            {
                u["id"] = user.Id == null ? "" : user.Id;
                u["email"] = user.Email == null ? "" : user.Email;
                u["displayName"] = user.DisplayName == null ? "" : user.DisplayName;
            }
            root["user"] = u;
            File.WriteAllText(SessionFilePath, root.ToString(), System.Text.Encoding.UTF8);
        }

        public static void Clear()
        {
            Token = null;
            User = null;
            try
            {
                if (File.Exists(SessionFilePath))
                    File.Delete(SessionFilePath);
            }
            catch
            {
            }
        }

        public static string DisplayText
        {
            get
            {
                // The fallback order is display name, then email, then a generic logged-in text.
                // An email of "" still counts, because only null is checked.
                if (!IsLoggedIn || User == null) return "未登录";
                if (!string.IsNullOrEmpty(User.DisplayName)) return User.DisplayName;
                if (User.Email != null) return User.Email;
                return "已登录";
            }
        }
    }
}
