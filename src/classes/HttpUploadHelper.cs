/*
 * Sends a file to the server as a multipart/form-data POST and reads back a JSON Message, and
 * downloads an image from a URL into memory. HttpUploadFile builds the body itself: one part named
 * file, then the raw file bytes streamed from disk, then the closing boundary. The proxy and the
 * auth key come from the program's settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using quavoLix;

namespace quadeZa.classes
{
    static class HttpUploadHelper
    {
        public static Message HttpUploadFile(string url, string filePath, bool tokenValid)
        {
            try
            {
                // The boundary is dashes plus the current tick count in hex, so each upload gets a
                // different boundary.
                var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                var request = (HttpWebRequest)WebRequest.Create(url);
                // A null Proxy sends the request directly, past the system default proxy, unless
                // both proxyUrl and proxyPort are set.
                request.Proxy = null;
                if (!String.IsNullOrEmpty(Properties.Settings.Default.proxyUrl) && !String.IsNullOrEmpty(Properties.Settings.Default.proxyPort))
                {
                    // The proxy address is host:port from settings, and the true argument lets
                    // local addresses bypass the proxy.
                    request.Proxy = new WebProxy(Properties.Settings.Default.proxyUrl + ":" + Properties.Settings.Default.proxyPort, true);
                }
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // The token header is added only when the caller passes true, so an upload can
                // also go out without it.
                if (tokenValid)
                {
                    request.Headers.Add("Authorization: Token token=" + Properties.Settings.Default.key);
                }

                // Part header: the boundary line, the form field file with the bare file name and
                // no directory, an octet-stream type, and the blank line that ends the headers.
                var header = Encoding.UTF8.GetBytes("--" + boundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n");
                // The trailer ends the file bytes with CRLF and closes the body with the boundary
                // followed by two dashes.
                var trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                // Both streams are disposed before GetResponse, which finishes the request body
                // first.
                using (var requestStream = request.GetRequestStream())
                using (var file = File.OpenRead(filePath))
                {
                    requestStream.Write(header, 0, header.Length);
                    file.CopyTo(requestStream);
                    requestStream.Write(trailer, 0, trailer.Length);
                }

                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject<Message>(reader.ReadToEnd());
                }
            }
            catch (Exception)
            {
                // Every failure yields null instead of an exception. That includes an error
                // status, which GetResponse throws as WebException, a missing file and an
                // unreadable JSON answer.
                return null;
            }
        }

        /// <summary>
        /// Unlike HttpUploadFile, this uses the default proxy rather than the one in settings and
        /// catches nothing, so a failed download throws to the caller.
        /// </summary>
        public static Image GetImageFromUrl(string url)
        {
            var memory = new MemoryStream();
            using (var response = WebRequest.Create(url).GetResponse())
            using (var stream = response.GetResponseStream())
            {
                stream.CopyTo(memory);
            }
            // Image keeps reading from its stream, so the memory stream stays open with it
            return Image.FromStream(memory);
        }
    }
}
