/*
 * Runs the two-step out-of-band OAuth sign-in. AcquireRequestToken comes first, then
 * AcquireAccessToken with the PIN the user received. Both go through Send, which signs the oauth
 * parameters, sends them in the Authorization header and stores the returned token pair. Callers
 * must fill consumer_key and consumer_secret through the indexer before the first step. The second
 * step works only after the first has stored the request token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace quadeZa.classes
{
    /// <summary>
    /// OAuth 1.0a client (HMAC-SHA1): keeps consumer_key, consumer_secret, token and token_secret,
    /// and takes the token and secret of each answer for the next step.
    /// </summary>
    class Manager
    {
        /// <summary>
        /// Holds the credentials by name; Send and Signature read consumer_key, consumer_secret,
        /// token and token_secret from here.
        /// </summary>
        private readonly Dictionary<string, string> _params = new Dictionary<string, string>();

        /// <summary>
        /// Reading a name that was never set gives null instead of throwing. Writing null stores
        /// null, which Escape later treats as an empty string.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                return _params.TryGetValue(name, out value) ? value : null;
            }
            set { _params[name] = value; }
        }

        public OAuthResponse AcquireRequestToken(string uri, string method)
        {
            // Clearing the pair makes this step send no oauth_token and sign with an empty token
            // secret, even if an earlier sign-in left them set.
            this["token"] = null;
            this["token_secret"] = null;
            // The value oob asks for the out-of-band flow, where the service shows a PIN instead
            // of redirecting.
            return Send(uri, method, "oauth_callback", "oob");
        }

        public OAuthResponse AcquireAccessToken(string uri, string method, string pin)
        {
            // Signs with the request token and secret that the previous Send stored, so this must
            // follow AcquireRequestToken.
            return Send(uri, method, "oauth_verifier", pin);
        }

        private OAuthResponse Send(string uri, string method, string stepName, string stepValue)
        {
            var oauth = new Dictionary<string, string>
            {
                { "oauth_consumer_key", this["consumer_key"] },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_version", "1.0" },
                { stepName, stepValue }
            };
            // oauth_token is sent only once a token is stored, so the request-token step leaves it
            // out.
            if (!String.IsNullOrEmpty(this["token"]))
                oauth["oauth_token"] = this["token"];
            // The signature is added after it is computed, so it is not part of its own base
            // string. Only these oauth values are signed, no query or body parameters.
            oauth["oauth_signature"] = Signature(method, new Uri(uri), oauth);

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            // Each key and value is percent-encoded and the value quoted, with pairs joined by a
            // comma and a space.
            request.Headers["Authorization"] = "OAuth " + String.Join(", ",
                oauth.Select(pair => Escape(pair.Key) + "=\"" + Escape(pair.Value) + "\""));
            // No body is written, so a POST declares a length of zero.
            if (method == "POST")
                request.ContentLength = 0;

            string text;
            // GetResponse throws WebException on an error status, so a refused step leaves the
            // stored token pair as it was.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                text = reader.ReadToEnd();
            }
            var answer = new OAuthResponse(text);
            // The answer's pair replaces the stored one, and a missing key stores null. After the
            // request step, this makes the access step sign with the request token secret.
            this["token"] = answer["oauth_token"];
            this["token_secret"] = answer["oauth_token_secret"];
            return answer;
        }

        private string Signature(string method, Uri uri, Dictionary<string, string> oauth)
        {
            // Pairs are encoded first and then sorted ordinally as whole key=value strings, so
            // oauth_callback=oob comes before oauth_consumer_key=...
            var normalized = String.Join("&", oauth
                .Select(pair => Escape(pair.Key) + "=" + Escape(pair.Value))
                .OrderBy(pair => pair, StringComparer.Ordinal));
            // The method in upper case, the URL without query or fragment (Authority leaves out a
            // default port) and the encoded parameter string, joined by &.
            var baseString = method.ToUpperInvariant() + "&" +
                Escape(uri.Scheme + "://" + uri.Authority + uri.AbsolutePath) + "&" + Escape(normalized);

            // The key is the encoded consumer secret, an &, and the encoded token secret. With no
            // token secret, it ends in a bare &.
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Escape(this["consumer_secret"]) + "&" + Escape(this["token_secret"]))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }

        private static string Escape(string value)
        {
            // Null becomes an empty string, so unset values are signed and sent as empty ones.
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
