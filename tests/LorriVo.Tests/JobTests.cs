/*
 * Integration tests that drive the live web service the way the client does. Service.Register
 * gives each test a fresh account. The tests then call ApiRequest, HttpUploadHelper, the history
 * collections and Manager, and check the bodies, the null results and the StatusCode values that
 * come back. They read and write the shared quadeZa.Properties.Settings.Default instance, so a
 * value set in one test, such as password or key, stays set for the tests that follow. Some steps
 * depend on order: a message must be sent before it is fetched or deleted, and uploads happen
 * before history is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using quadeZa.classes;
using quavoLix;
using Xunit;

namespace LorriVo.Tests
{
    public class JobTests
    {
        private const string Api = "https://webapi.lorrivo.example/v1/";

        /// <summary>
        /// JavaScriptSerializer writes the anonymous type's properties in declaration order, which
        /// gives a body of the form device: {name, os, kind}. The history test later expects the
        /// device name "PC".
        /// </summary>
        private static string DeviceBody()
        {
            return new JavaScriptSerializer().Serialize(new { device = new { name = "PC", os = "windows", kind = "pc" } });
        }

        [Fact]
        public void Login_gives_a_device_key_and_refuses_a_wrong_password()
        {
            var account = Service.Register();

            var login = new ApiRequest { Username = account.email, Password = "password123" };
            // The three flags follow the order that BackgroundApiRequest names them: keyValid,
            // tokenValid, addIfModifiedSince.
            var device = JsonConvert.DeserializeObject<Device>(login.Request(Api + "devices", DeviceBody(), "POST", true, false, false));
            Assert.Equal(account.id, device.user_id);
            Assert.False(string.IsNullOrEmpty(device.auth_key));
            // Each login creates a new device with its own key, so the key differs from the one
            // the registration device was given.
            Assert.NotEqual(account.devices[0].auth_key, device.auth_key);

            // Login keeps the password to sign in again when the key is refused, but not as plain text
            var settings = quadeZa.Properties.Settings.Default;
            settings.password = "password123";
            // The indexer returns the raw stored entry, the Base64 DPAPI blob, while the property
            // decrypts that blob back to the clear text.
            Assert.NotEqual("password123", (string)settings["password"]);
            Assert.Equal("password123", settings.password);

            var wrong = new ApiRequest { Username = account.email, Password = "wrong-password" };
            // A refused login makes Request return null rather than throw.
            Assert.Null(wrong.Request(Api + "devices", DeviceBody(), "POST", true, false, false));
        }

        [Fact]
        public void Register_creates_the_account_with_its_device_and_refuses_a_taken_email()
        {
            var account = Service.Register();
            Assert.Single(account.devices);
            Assert.Equal(account.id, account.devices[0].user_id);

            var again = new quadeZa.classes.Registration.RootObject
            {
                user = new quadeZa.classes.Registration.User { email = account.email, password = "password123" }
            };
            var request = new ApiRequest();
            // A taken email also gives null, and StatusCode still holds the 422 from the failed
            // call, so callers can tell why it failed.
            Assert.Null(request.Request(Api + "users", new JavaScriptSerializer().Serialize(again), "POST", false, false, false));
            Assert.Equal((HttpStatusCode)422, request.StatusCode);
        }

        [Fact]
        public void Forgotten_password_is_sent_for_a_registered_email_only()
        {
            var account = Service.Register();
            var known = new ApiRequest();
            // This address is written out in full, not built from Api.
            known.Request("https://webapi.lorrivo.example/users/password",
                new JavaScriptSerializer().Serialize(new UserRootObject { user = new User { email = account.email } }), "POST", false, false, false);
            Assert.Equal(HttpStatusCode.OK, known.StatusCode);

            var unknown = new ApiRequest();
            unknown.Request("https://webapi.lorrivo.example/users/password",
                new JavaScriptSerializer().Serialize(new UserRootObject { user = new User { email = "nobody@example.com" } }), "POST", false, false, false);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public void Sent_text_comes_back_as_latest_until_it_is_the_latest_known()
        {
            Service.Register();
            var sent = Service.SendText("hello from the other device");
            Assert.Equal("TextClipboard", sent.type);

            // Asking with latest_id one below the new id returns just that message. For example,
            // with sent.id 42 and latest_id 41, the body is an array holding message 42. Asking
            // with 42 itself returns null because nothing is newer.
            var latest = new ApiRequest().Request(Api + "clipboards/latest?latest_id=" + (sent.id - 1), null, "GET", false, true, true);
            var message = JsonConvert.DeserializeObject<Message[]>(latest).Single();
            Assert.Equal(sent.id, message.id);
            Assert.Equal("hello from the other device", message.text);

            Assert.Null(new ApiRequest().Request(Api + "clipboards/latest?latest_id=" + sent.id, null, "GET", false, true, true));
        }

        [Fact]
        public void An_image_file_is_uploaded_as_the_command_line_sends_it_and_downloaded_again()
        {
            Service.Register();
            // A fixed temp path, so each run overwrites the previous 3×2 PNG.
            var path = Path.Combine(Path.GetTempPath(), "lorrivo-test-picture.png");
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.Save(path, ImageFormat.Png);
            }

            var message = HttpUploadHelper.HttpUploadFile("https://webapi.clipsync.example/v1/image_clipboards/upload", path, true);
            Assert.Equal("ImageClipboard", message.type);
            // The stored file keeps the uploaded file name, and the history test relies on that
            // name as the item text.
            Assert.Equal("lorrivo-test-picture.png", Path.GetFileName(message.file_url));

            using (var image = HttpUploadHelper.GetImageFromUrl(message.file_url))
            {
                // Matching format and size show that the downloaded bytes are the PNG that was
                // uploaded.
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(3, 2), image.Size);
            }

            quadeZa.Properties.Settings.Default.key = "not-a-key";
            Assert.Null(HttpUploadHelper.HttpUploadFile("https://webapi.clipsync.example/v1/image_clipboards/upload", path, true));
        }

        [Fact]
        public void History_lists_the_devices_and_a_device_clipboards_newest_first()
        {
            var account = Service.Register();
            var path = Path.Combine(Path.GetTempPath(), "lorrivo-history.png");
            using (var bitmap = new Bitmap(1, 1))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            var text = Service.SendText("first");
            var image = HttpUploadHelper.HttpUploadFile("https://webapi.lorrivo.example/v1/image_clipboards/upload", path, true);

            var history = new NotifyManagerCollection(account.devices[0].id);
            // Items come newest first: the image is uploaded after the text, so its id comes
            // first.
            Assert.Equal(new[] { image.id, text.id }, history.Select(item => item.Id));
            Assert.Equal("lorrivo-history.png", history[0].Text);
            Assert.Equal("ImageClipboard", history[0].Type);
            Assert.Equal("first", history[1].Text);

            var devices = new HistoryManagerCollection();
            // With no argument the collection lists the account's devices, and a fresh account has
            // exactly one.
            Assert.Equal(account.devices[0].id, devices.Single().Id);
            Assert.Equal("PC", devices.Single().Name);
        }

        [Fact]
        public void History_items_are_deleted_through_the_background_request()
        {
            var account = Service.Register();
            var text = Service.SendText("to be deleted");
            Service.SendText("to be kept");

            // Only tokenValid is set, so json is null and the other two flags are false.
            BackgroundApiRequest.Run(new BackgroundApiRequest
            {
                url = "https://webapi.cloudclip.example/v1/text_clipboards/" + text.id,
                method = "DELETE",
                tokenValid = true
            });

            // Run returns before the DELETE is sent. The loop therefore rebuilds the list every 50
            // ms for up to 10 seconds. If the deletion never lands, Single fails because two items
            // remain.
            var watch = Stopwatch.StartNew();
            var left = new NotifyManagerCollection(account.devices[0].id);
            while (left.Count > 1 && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
                left = new NotifyManagerCollection(account.devices[0].id);
            }
            Assert.Equal("to be kept", left.Single().Text);
        }

        [Fact]
        public void Account_details_are_read_changed_and_deleted_as_the_settings_window_does()
        {
            var account = Service.Register();
            var userUrl = "https://webapi.clipsync.example/v1/users/" + account.id;
            var request = new ApiRequest();

            // The three-argument overload is the call the settings window uses for reading,
            // changing and deleting the account.
            Assert.Equal(account.email, JsonConvert.DeserializeObject<RootObjectClass>(request.Request(userUrl, null, "GET")).email);

            var change = new UserRootObject { user = new User { email = account.email, full_name = "New Name", password = "newpassword1", password_confirmation = "newpassword1" } };
            request.Request(userUrl, new JavaScriptSerializer().Serialize(change), "PUT");
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            Assert.Equal("New Name", JsonConvert.DeserializeObject<RootObjectClass>(request.Request(userUrl, null, "GET")).full_name);

            // A password confirmation that differs from the password is refused with 422, and the
            // first change is left as it was.
            var mismatch = new UserRootObject { user = new User { email = account.email, password = "newpassword1", password_confirmation = "otherpassword" } };
            request.Request(userUrl, new JavaScriptSerializer().Serialize(mismatch), "PUT");
            Assert.Equal((HttpStatusCode)422, request.StatusCode);

            request.Request(userUrl, null, "DELETE");
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            // Once the account is deleted, reading it gives null.
            Assert.Null(request.Request(userUrl, null, "GET"));
        }

        [Fact]
        public void Twitter_sign_in_signs_both_token_steps()
        {
            // AcquireRequestToken stores the temporary token in the "token" entry.
            // AcquireAccessToken, given the verifier, replaces it with the access token and
            // returns the answer fields that the test checks.
            var oAuth = new Manager();
            oAuth["consumer_key"] = "YOUR_TWITTER_CONSUMER_KEY";
            oAuth["consumer_secret"] = Service.TwitterConsumerSecret;
            oAuth.AcquireRequestToken("https://api.twitter.com/oauth/request_token", "POST");
            Assert.False(string.IsNullOrEmpty(oAuth["token"]));

            var answer = oAuth.AcquireAccessToken("https://api.twitter.com/oauth/access_token", "POST", "1234567");
            Assert.False(string.IsNullOrEmpty(answer["oauth_token"]));
            Assert.Equal("twitter_user_" + answer["user_id"], answer["screen_name"]);
            Assert.Equal(answer["oauth_token"], oAuth["token"]);

            // then MainWindow.Login(null, null) signs in with what the social window found
            var social = new quadeZa.classes.Registration.RootObject
            {
                user = new quadeZa.classes.Registration.User
                {
                    full_name = answer["screen_name"],
                    provider = "Twitter",
                    social_id = answer["user_id"],
                    token = answer["oauth_token"],
                    devices_attributes = new List<quadeZa.classes.Registration.DevicesAttribute>
                    {
                        new quadeZa.classes.Registration.DevicesAttribute { name = "PC", kind = "pc", os = "windows" }
                    }
                }
            };
            // The social sign-up posts the screen name, user id and access token from the answer,
            // together with one device, and gets back a device with its own auth_key.
            var device = JsonConvert.DeserializeObject<Device>(new ApiRequest().Request(Api + "users/social", new JavaScriptSerializer().Serialize(social), "POST", false, false, false));
            Assert.False(string.IsNullOrEmpty(device.auth_key));

            var wrongSecret = new Manager();
            wrongSecret["consumer_key"] = "YOUR_TWITTER_CONSUMER_KEY";
            wrongSecret["consumer_secret"] = "another secret";
            // With the wrong consumer secret the signature is refused. Unlike ApiRequest, Manager
            // lets the WebException through instead of returning null.
            Assert.Throws<WebException>(() => wrongSecret.AcquireRequestToken("https://api.twitter.com/oauth/request_token", "POST"));
        }
    }
}
