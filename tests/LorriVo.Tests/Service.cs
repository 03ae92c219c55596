/*
 * Runs the LorriVo API in-process on a loopback port and sends requests for the client's fixed
 * hosts to it. The static constructor picks the port, starts the server thread, registers a
 * redirect for each host prefix, then polls until the root URL answers. Register and SendText
 * serialize their bodies with JavaScriptSerializer and parse replies with Json.NET. Register
 * writes the new device's key, ids and empty proxy values into the shared Settings. The assembly
 * attribute turns off parallel tests because Settings and these static fields are shared.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using quadeZa.classes;
using quavoLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorriVo.Tests
{
    /// <summary>
    /// Starts the service stand-in once on a free loopback port and sends the code's fixed hosts to it.
    /// </summary>
    static class Service
    {
        /// <summary>
        /// Passed to the server's Main as its second argument.
        /// </summary>
        public static readonly string TwitterConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";
        /// <summary>
        /// Ends with "/", so request paths are appended without a leading slash.
        /// </summary>
        public static readonly string BaseUrl;
        /// <summary>
        /// Incremented with Interlocked so that each Register call gets a new email address.
        /// </summary>
        private static int _accounts;

        private class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(BaseUrl + uri.PathAndQuery.TrimStart('/'));
            }
        }

        static Service()
        {
            // Port 0 lets the OS pick a free port. The probe stops so that the server can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var arguments = new[] { "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/", TwitterConsumerSecret };
            probe.Stop();
            BaseUrl = arguments[0];
            // the server thread gets its arguments as locals: a read of this class's fields would wait for this constructor
            new Thread(() => LorriVoApi.Program.Main(arguments)) { IsBackground = true }.Start();
            foreach (var host in new[] { "https://webapi.lorrivo.example/", "https://webapi.clipsync.example/", "https://webapi.cloudclip.example/",
                "https://webapi.syncboard.example/", "https://api.twitter.com/" })
            {
                // WebRequest.Create now calls Redirect for any URL that starts with this prefix,
                // including the HTTPS calls ApiRequest makes.
                WebRequest.RegisterPrefix(host, new Redirect());
            }
            // Tries up to 50 times, 100 ms apart, for about five seconds. An error status also
            // throws WebException, so the wait ends only when the root answers with success.
            for (var tries = 0; tries < 50; tries++)
            {
                try
                {
                    new WebClient().DownloadString(BaseUrl);
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Registers a new account as the register window does and keeps its device key in the settings.</summary>
        public static RootObjectClass Register()
        {
            var user = new quadeZa.classes.Registration.RootObject
            {
                user = new quadeZa.classes.Registration.User
                {
                    email = "user" + Interlocked.Increment(ref _accounts) + "@example.com",
                    password = "password123",
                    devices_attributes = new List<quadeZa.classes.Registration.DevicesAttribute>
                    {
                        new quadeZa.classes.Registration.DevicesAttribute { name = "PC", kind = "pc", os = "windows" }
                    }
                }
            };
            var response = new ApiRequest().Request("https://webapi.lorrivo.example/v1/users", new JavaScriptSerializer().Serialize(user), "POST", false, false, false);
            var account = JsonConvert.DeserializeObject<RootObjectClass>(response);
            // The first registered device supplies the key and id kept in the settings.
            quadeZa.Properties.Settings.Default.key = account.devices[0].auth_key;
            quadeZa.Properties.Settings.Default.id = account.devices[0].id;
            quadeZa.Properties.Settings.Default.user_id = account.id;
            // Clears any proxy values left in the shared settings by another test.
            quadeZa.Properties.Settings.Default.proxyUrl = null;
            quadeZa.Properties.Settings.Default.proxyPort = null;
            return account;
        }

        /// <summary>Sends a text clipboard as MainWindow.PostContent does.</summary>
        public static Message SendText(string text)
        {
            // Produces a body of the form {"text_clipboard":{"text":...}}.
            var body = new JavaScriptSerializer().Serialize(new RootObjectPost { text_clipboard = new TextClipboard { text = text } });
            return JsonConvert.DeserializeObject<Message>(new ApiRequest().Request("https://webapi.lorrivo.example/v1/text_clipboards", body, "POST", false, true, false));
        }
    }
}
