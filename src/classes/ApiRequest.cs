/*
 * Sends a single HTTP request and returns the response body. It returns null when the method is
 * not POST, PUT, DELETE or GET, or when the server answers with an error; StatusCode keeps the
 * status of that attempt. An optional proxy comes from the saved settings. keyValid adds Basic
 * authentication from Username and Password, and tokenValid, which defaults to true, adds a token
 * header from the saved key.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace quadeZa.classes
{
    class ApiRequest
    {
     
        public string Username { get; set; }
        public string Password { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        public string Request(string url, string json, string method, bool keyValid = false, bool tokenValid = true, bool addIfModifiedSince = false)
        {
            string text;
            StatusCode = 0; // a request that gets no answer leaves no earlier status behind
            var objRequest = (HttpWebRequest)WebRequest.Create(url);
            // Clearing the proxy makes the request go direct unless a configured proxy replaces it
            // below.
            objRequest.Proxy = null;
            // Ten-second timeout; a timeout raises a WebException with no response, so the method
            // returns null with StatusCode left at 0.
            objRequest.Timeout = 10000;
            if (!String.IsNullOrEmpty(Properties.Settings.Default.proxyUrl) && !String.IsNullOrEmpty(Properties.Settings.Default.proxyPort))
            {
                try
                {
                    // A malformed proxy address throws here and is ignored, so the request goes
                    // direct.
                    objRequest.Proxy = new WebProxy(Properties.Settings.Default.proxyUrl + ":" + Properties.Settings.Default.proxyPort, true);
                }
                catch (Exception)
                {

                }
            }
            objRequest.ContentType = "application/json";
            objRequest.Method = method;
            if (keyValid)
            {
                var encoded = Username + ":" + Password;
                // For Username "a" and Password "b", "a:b" encodes to "YTpi" using the system
                // default code page.
                encoded = Convert.ToBase64String(Encoding.Default.GetBytes(encoded));
                objRequest.Headers["Authorization"] = "Basic " + encoded;
            }

            if (tokenValid)
            {
                objRequest.Headers.Add("Authorization: Token token=" + Properties.Settings.Default.key);
            }

            switch (objRequest.Method)
            {
                case "POST":
                case "PUT":
                case "DELETE":
                    // Getting the request stream opens the connection; a failure here is not
                    // caught by this method and reaches the caller.
                    using (var sw = new StreamWriter(objRequest.GetRequestStream()))
                    {
                        sw.Write(json);
                        sw.Flush();
                        // The body must be finished before GetResponse is called.
                        sw.Close();

                        try
                        {
                            using (var r = (HttpWebResponse) objRequest.GetResponse())
                            using (var sr = new StreamReader(r.GetResponseStream()))
                            {
                                text = sr.ReadToEnd();
                                StatusCode = r.StatusCode;
                                return text;
                            }
                        }
                            

                        catch (WebException httpWebException)
                        {
                            // Error statuses such as 404 arrive as a WebException; their code is
                            // kept and null is returned.
                            using (var httpWebResponse = (HttpWebResponse) httpWebException.Response)
                                if (httpWebResponse != null)
                                    StatusCode = httpWebResponse.StatusCode;
                        }

                    }
                    break;
                case "GET":
                    try
                    {
                        using (var response = (HttpWebResponse)objRequest.GetResponse())
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            text = sr.ReadToEnd();
                            StatusCode = response.StatusCode;
                        }
                        return text;
                    }
                    catch (WebException ex)
                    {
                        var errorResponse = ex.Response;
                        if (errorResponse != null)
                            using (var responseStream = errorResponse.GetResponseStream())
                            {
                                StatusCode = ((HttpWebResponse) errorResponse).StatusCode;
                                var reader = new StreamReader(responseStream);
                                // The error body is read and discarded; only the status code is
                                // kept.
                                reader.ReadToEnd();
                            }
                        else
                        {
                            // With no response at all, a GET clears and saves any configured
                            // proxy, so later requests go direct.
                            if (!String.IsNullOrEmpty(Properties.Settings.Default.proxyPort) || !String.IsNullOrEmpty(Properties.Settings.Default.proxyUrl))
                            {
                                Properties.Settings.Default.proxyUrl = null;
                                Properties.Settings.Default.proxyPort = null;
                                Properties.Settings.Default.Save();
                            }
                        }
                    }
                    break;
            }
            return null;
        }
    }
}
