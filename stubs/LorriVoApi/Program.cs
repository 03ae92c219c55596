// Stand-in for the LorriVo web service, which can't be had here, and for Twitter's OAuth sign-in,
// which is not rebuilt: it answers the two token steps plainly once their HMAC-SHA1 signature
// checks out against the consumer secret it was started with.
// It serves the API that the program calls on the HttpListener prefix given as its first argument
// and keeps users, devices and clipboards in memory:
//   LorriVoApi.exe http://127.0.0.1:PORT/ [twitter consumer secret]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorriVoApi
{
    public static class Program
    {
        // Twitter's clients sign the address they call, which is this host's, not the stand-in's
        private const string TwitterBase = "https://api.twitter.com";

        private class UserRecord
        {
            public int id { get; set; }
            public string email { get; set; }
            public string full_name { get; set; }
            [JsonIgnore] public string password { get; set; }
            [JsonIgnore] public string social_id { get; set; }
        }

        private class DeviceRecord
        {
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string kind { get; set; }
            public string auth_key { get; set; }
            public int user_id { get; set; }
        }

        private class ClipboardRecord
        {
            public int id { get; set; }
            public string type { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public string text { get; set; }
            public string file_url { get; set; }
            public string content_type { get; set; }
            public string file_size { get; set; }
            public int device_id { get; set; }
            [JsonIgnore] public int user_id { get; set; }
            [JsonIgnore] public byte[] data { get; set; }
        }

        private class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body = new byte[0];
        }

        private static readonly object Gate = new object();
        private static readonly List<UserRecord> Users = new List<UserRecord>();
        private static readonly List<DeviceRecord> Devices = new List<DeviceRecord>();
        private static readonly List<ClipboardRecord> Clipboards = new List<ClipboardRecord>();
        private static readonly Dictionary<string, string> RequestTokens = new Dictionary<string, string>();
        private static int _lastId;
        private static string _prefix;
        private static string _consumerSecret;

        public static void Main(string[] args)
        {
            _prefix = args[0].EndsWith("/") ? args[0] : args[0] + "/";
            _consumerSecret = args.Length > 1 ? args[1] : "";
            var listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            listener.Start();
            Console.WriteLine("LorriVo service stand-in on " + _prefix);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var body = ReadAll(context.Request.InputStream);
                lock (Gate)
                {
                    reply = Route(context.Request, body);
                }
            }
            catch (Exception ex)
            {
                reply = Json(500, new { error = ex.Message });
            }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        }

        private static Reply Route(HttpListenerRequest request, byte[] body)
        {
            var method = request.HttpMethod;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (path == "" && method == "GET") return Text(200, "1");
            if (path == "/v1/users" && method == "POST") return Register(Input(body)["user"]);
            if (path == "/v1/users/social" && method == "POST") return SocialLogin(Input(body)["user"]);
            if (path == "/users/password" && method == "POST")
            {
                var email = (string)Input(body).SelectToken("user.email");
                return Users.Any(user => user.email == email) ? Json(200, new { message = "sent" }) : Json(404, new { error = "not found" });
            }
            if (path == "/v1/devices" && method == "POST") return Login(request, Input(body)["device"]);
            if (path == "/oauth/request_token" && method == "POST") return RequestToken(request);
            if (path == "/oauth/access_token" && method == "POST") return AccessToken(request);
            if (parts.Length == 3 && parts[0] == "files" && method == "GET")
            {
                var file = Clipboards.FirstOrDefault(clipboard => clipboard.id.ToString() == parts[1] && clipboard.data != null);
                if (file == null) return Json(404, new { error = "not found" });
                return new Reply { ContentType = file.content_type, Body = file.data };
            }

            var device = Devices.FirstOrDefault(item => request.Headers["Authorization"] == "Token token=" + item.auth_key);
            if (device == null) return Json(401, new { error = "unauthorized" });
            var owner = Users.First(user => user.id == device.user_id);
            var own = Clipboards.Where(clipboard => clipboard.user_id == owner.id).OrderByDescending(clipboard => clipboard.id).ToList();

            if (path == "/v1/devices" && method == "GET")
                return Json(200, Devices.Where(item => item.user_id == owner.id).Select(item => new { item.id, item.name, item.os }));
            if (path == "/v1/clipboards/latest" && method == "GET")
            {
                int latestId;
                int.TryParse(request.QueryString["latest_id"], out latestId);
                var latest = own.FirstOrDefault();
                return latest != null && latest.id > latestId ? Json(200, new[] { latest }) : new Reply { Status = 304 };
            }
            if (path == "/v1/clipboards/clear" && method == "DELETE")
            {
                Clipboards.RemoveAll(clipboard => clipboard.user_id == owner.id);
                return Json(200, new { success = true });
            }
            if (path == "/v1/text_clipboards" && method == "POST")
                return Json(200, Store(device, "TextClipboard", (string)Input(body).SelectToken("text_clipboard.text"), null, null));
            if (path == "/v1/image_clipboards/upload" && method == "POST") return Upload(request, body, device);

            if (parts.Length >= 3 && parts[0] == "v1")
            {
                int id;
                if (!int.TryParse(parts[2], out id)) return Json(404, new { error = "not found" });
                if (parts[1] == "users") return Account(method, Input(body)["user"], owner, id);
                if (parts[1] == "devices") return DeviceRoute(method, parts, Input(body)["device"], owner, id);
                if ((parts[1] == "text_clipboards" || parts[1] == "image_clipboards") && method == "DELETE")
                {
                    var type = parts[1] == "text_clipboards" ? "TextClipboard" : "ImageClipboard";
                    var removed = Clipboards.RemoveAll(clipboard => clipboard.id == id && clipboard.type == type && clipboard.user_id == owner.id);
                    return removed > 0 ? Json(200, new { success = true }) : Json(404, new { error = "not found" });
                }
            }
            return Json(404, new { error = "no such route" });
        }

        private static Reply Register(JToken user)
        {
            var email = ((string)user["email"] ?? "").Trim();
            var password = (string)user["password"] ?? "";
            var errors = new Dictionary<string, string[]>();
            if (email == "")
                errors["email"] = new[] { "can't be blank" };
            else if (Users.Any(item => item.email == email))
                errors["email"] = new[] { "has already been taken" };
            if (password.Length < 8)
                errors["password"] = new[] { "is too short (minimum is 8 characters)" };
            if (errors.Count > 0) return Json(422, errors);

            var created = new UserRecord { id = ++_lastId, email = email, password = password, full_name = (string)user["full_name"] };
            Users.Add(created);
            var devices = (user["devices_attributes"] ?? new JArray()).Select(attributes => AddDevice(created, attributes)).ToList();
            return Json(200, new { created.id, created.email, created.full_name, devices });
        }

        private static Reply SocialLogin(JToken user)
        {
            var socialId = (string)user["provider"] + ":" + (string)user["social_id"];
            if (String.IsNullOrEmpty((string)user["provider"]) || String.IsNullOrEmpty((string)user["social_id"]))
                return Json(422, new { social_id = new[] { "can't be blank" } });
            var found = Users.FirstOrDefault(item => item.social_id == socialId);
            if (found == null)
            {
                found = new UserRecord { id = ++_lastId, full_name = (string)user["full_name"], social_id = socialId };
                Users.Add(found);
            }
            return Json(200, AddDevice(found, (user["devices_attributes"] ?? new JArray()).FirstOrDefault()));
        }

        private static Reply Login(HttpListenerRequest request, JToken attributes)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic ")) return Json(401, new { error = "unauthorized" });
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            var user = Users.FirstOrDefault(item => item.email == credentials[0] && credentials.Length == 2 && item.password == credentials[1]);
            if (user == null) return Json(401, new { error = "Invalid email or password" });
            return Json(200, AddDevice(user, attributes));
        }

        private static DeviceRecord AddDevice(UserRecord user, JToken attributes)
        {
            attributes = attributes ?? new JObject();
            var device = new DeviceRecord
            {
                id = ++_lastId,
                name = (string)attributes["name"],
                os = (string)attributes["os"],
                kind = (string)attributes["kind"],
                auth_key = Guid.NewGuid().ToString("N"),
                user_id = user.id
            };
            Devices.Add(device);
            return device;
        }

        private static Reply Account(string method, JToken changes, UserRecord owner, int id)
        {
            if (id != owner.id) return Json(403, new { error = "forbidden" });
            switch (method)
            {
                case "GET":
                    return Json(200, owner);
                case "DELETE":
                    Users.Remove(owner);
                    Devices.RemoveAll(device => device.user_id == owner.id);
                    Clipboards.RemoveAll(clipboard => clipboard.user_id == owner.id);
                    return Json(200, new { success = true });
                case "PUT":
                    var email = (string)changes["email"] ?? owner.email;
                    var password = (string)changes["password"];
                    if (password != null && password != (string)changes["password_confirmation"])
                        return Json(422, new { password_confirmation = new[] { "doesn't match Password" } });
                    if (password != null && password.Length < 8)
                        return Json(422, new { password = new[] { "is too short (minimum is 8 characters)" } });
                    if (Users.Any(user => user != owner && user.email == email))
                        return Json(422, new { email = new[] { "has already been taken" } });
                    owner.email = email;
                    owner.full_name = (string)changes["full_name"] ?? owner.full_name;
                    owner.password = password ?? owner.password;
                    return Json(200, owner);
            }
            return Json(405, new { error = "method not allowed" });
        }

        private static Reply DeviceRoute(string method, string[] parts, JToken changes, UserRecord owner, int id)
        {
            var device = Devices.FirstOrDefault(item => item.id == id && item.user_id == owner.id);
            if (device == null) return Json(404, new { error = "not found" });
            if (parts.Length == 4 && parts[3] == "clipboards" && method == "GET")
                return Json(200, Clipboards.Where(clipboard => clipboard.device_id == id).OrderByDescending(clipboard => clipboard.id));
            if (parts.Length == 3 && method == "PUT")
            {
                device.name = (string)changes["name"];
                return Json(200, new { device.id, device.name, device.os });
            }
            if (parts.Length == 3 && method == "DELETE")
            {
                Devices.Remove(device);
                Clipboards.RemoveAll(clipboard => clipboard.device_id == id);
                return Json(200, new { success = true });
            }
            return Json(404, new { error = "no such route" });
        }

        private static ClipboardRecord Store(DeviceRecord device, string type, string text, string fileName, byte[] data)
        {
            var now = DateTime.UtcNow.ToString("o");
            var clipboard = new ClipboardRecord
            {
                id = ++_lastId,
                type = type,
                text = text,
                created_at = now,
                updated_at = now,
                device_id = device.id,
                user_id = device.user_id,
                data = data
            };
            if (data != null)
            {
                clipboard.file_url = _prefix + "files/" + clipboard.id + "/" + Uri.EscapeDataString(fileName);
                clipboard.content_type = "application/octet-stream";
                clipboard.file_size = data.Length.ToString();
            }
            Clipboards.Add(clipboard);
            return clipboard;
        }

        private static Reply Upload(HttpListenerRequest request, byte[] body, DeviceRecord device)
        {
            var contentType = request.ContentType ?? "";
            var at = contentType.IndexOf("boundary=", StringComparison.Ordinal);
            if (at < 0) return Json(422, new { file = new[] { "can't be blank" } });
            var delimiter = Encoding.ASCII.GetBytes("--" + contentType.Substring(at + 9).Trim('"'));

            // every part lies between two delimiters: its headers, a blank line, then its bytes and a CRLF
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                var next = IndexOf(body, delimiter, start + delimiter.Length);
                if (next < 0) break;
                var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headersEnd < 0 || headersEnd > next) break;
                var headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
                var name = headers.IndexOf("filename=\"", StringComparison.Ordinal);
                if (name >= 0)
                {
                    name += 10;
                    var fileName = headers.Substring(name, headers.IndexOf('"', name) - name);
                    var data = new byte[next - 2 - (headersEnd + 4)];
                    Array.Copy(body, headersEnd + 4, data, 0, data.Length);
                    return Json(200, Store(device, "ImageClipboard", null, Path.GetFileName(fileName), data));
                }
                start = next;
            }
            return Json(422, new { file = new[] { "can't be blank" } });
        }

        /// <summary>
        /// In this stub, oauth_callback is read for the signature only and never checked. Any
        /// consumer key passes that signs with the one secret given at start, unlike Twitter, which
        /// signs with the secret of the named app and refuses unknown keys.
        /// </summary>
        private static Reply RequestToken(HttpListenerRequest request)
        {
            var oauth = OAuthParameters(request);
            if (oauth == null || !SignatureMatches(request, oauth, "")) return Text(401, "Could not authenticate you.");
            var token = Guid.NewGuid().ToString("N");
            RequestTokens[token] = Guid.NewGuid().ToString("N");
            return Text(200, "oauth_token=" + token + "&oauth_token_secret=" + RequestTokens[token] + "&oauth_callback_confirmed=true");
        }

        private static Reply AccessToken(HttpListenerRequest request)
        {
            var oauth = OAuthParameters(request);
            string tokenSecret;
            // Any non-empty oauth_verifier is accepted here, while Twitter requires the PIN it
            // showed the user for this request token.
            if (oauth == null || !oauth.ContainsKey("oauth_token") || !RequestTokens.TryGetValue(oauth["oauth_token"], out tokenSecret)
                || String.IsNullOrEmpty(oauth.ContainsKey("oauth_verifier") ? oauth["oauth_verifier"] : null)
                || !SignatureMatches(request, oauth, tokenSecret))
                return Text(401, "Invalid request token.");
            RequestTokens.Remove(oauth["oauth_token"]);
            // user_id and screen_name are made up from the next record id, while Twitter returns
            // those of the account that signed in.
            var userId = ++_lastId;
            // The access token and secret are kept nowhere, so nothing in this stub accepts them
            // later, while Twitter's work for signed API calls.
            return Text(200, "oauth_token=" + userId + "-" + Guid.NewGuid().ToString("N") + "&oauth_token_secret=" + Guid.NewGuid().ToString("N")
                + "&user_id=" + userId + "&screen_name=twitter_user_" + userId);
        }

        private static Dictionary<string, string> OAuthParameters(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("OAuth ")) return null;
            return header.Substring(6).Split(',').Select(pair => pair.Trim().Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1].Trim('"')));
        }

        private static bool SignatureMatches(HttpListenerRequest request, Dictionary<string, string> oauth, string tokenSecret)
        {
            string signature;
            // Neither oauth_timestamp nor oauth_nonce is checked in this stub, while Twitter
            // refuses a timestamp too far from its own clock.
            if (!oauth.TryGetValue("oauth_signature", out signature) || !oauth.ContainsKey("oauth_consumer_key")) return false;
            var signed = oauth.Where(pair => pair.Key != "oauth_signature")
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))
                .OrderBy(pair => pair, StringComparer.Ordinal);
            var baseString = request.HttpMethod + "&" + Uri.EscapeDataString(TwitterBase + request.Url.AbsolutePath) + "&"
                + Uri.EscapeDataString(String.Join("&", signed));
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(_consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))) == signature;
            }
        }

        private static JObject Input(byte[] body)
        {
            return body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static Reply Json(int status, object value)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
        }

        private static Reply Text(int status, string text)
        {
            return new Reply { Status = status, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(text) };
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
