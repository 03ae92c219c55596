/*
 * Checks client-side rules against known inputs. The rules covered are History's choice of text
 * and icon, image format detection from a file's first bytes, Facebook JSON filling
 * SocialNetwork's static login fields, and ApiRequest clearing the saved proxy only when a request
 * gets no answer. The proxy test reads Service.BaseUrl, which starts the local service before the
 * first request is sent.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using quadeZa.classes;
using Xunit;

namespace LorriVo.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("TextClipboard", "plain words", null, "plain words", @"\images\TextGreen.png")]
        [InlineData("TextClipboard", "https://example.com/page", null, "https://example.com/page", @"\images\globe.ico")]
        [InlineData("TextClipboard", "ann@example.com", null, "ann@example.com", @"\images\mail.png")]
        [InlineData("ImageClipboard", null, "http://host/files/7/photo.jpg", "photo.jpg", @"\images\image.png")]
        [InlineData("ImageClipboard", "", "http://host/files/8/scan.png", "scan.png", @"\images\image.png")]
        public void History_picks_its_icon_and_falls_back_to_the_file_name(string type, string text, string fileUrl, string shown, string icon)
        {
            // Object initializers assign in the written order, so Type and FileUrl are already set
            // when Text is assigned. For the image rows a null or empty text reads back as the
            // last path segment of FileUrl, for example "photo.jpg".
            var item = new History { Type = type, FileUrl = fileUrl, Text = text };
            Assert.Equal(shown, item.Text);
            // Plain text, a URL and an email address each get their own icon. Image rows get the
            // image icon whatever their text.
            Assert.Equal(icon, item.DataTypeIcon);
        }

        [Theory]
        [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 }, "Png")]
        [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "Jpeg")]
        [InlineData(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }, "Gif")]
        [InlineData(new byte[] { 0x42, 0x4D, 0, 0 }, "Bmp")]
        [InlineData(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, "Tiff")]
        [InlineData(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, "Tiff")]
        [InlineData(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 }, "Icon")]
        [InlineData(new byte[] { 0x68, 0x65, 0x6C, 0x6C, 0x6F }, null)]
        [InlineData(new byte[] { 0x89, 0x50 }, null)]
        public void Image_type_is_read_from_the_first_bytes(byte[] header, string expected)
        {
            // GetTempFileName creates an empty file, which WriteAllBytes then fills with only the
            // header bytes under test.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, header);
            // GetImageType gives null when no header matches, and also for the two-byte row, which
            // holds only the start of a longer header.
            var format = GetImageTypeClass.GetImageType(path);
            // The result is compared by name, so the rows need no reference to the format type.
            Assert.Equal(expected, format == null ? null : format.ToString());
        }

        [Fact]
        public void Facebook_answer_fills_the_social_login_fields()
        {
            // The returned object is thrown away; the assertions read SocialNetwork's static
            // fields, which the deserialization is expected to set.
            JsonConvert.DeserializeObject<SocialNetwork.Facebook>("{\"id\":\"1029384756\",\"name\":\"Ann Example\"}");
            Assert.Equal("1029384756", SocialNetwork._id);
            Assert.Equal("Ann Example", SocialNetwork._name);
        }

        [Fact]
        public void A_get_drops_the_proxy_settings_only_when_nothing_answers()
        {
            // Settings.Default is one shared instance, so values written here stay for the later
            // requests and tests.
            var settings = quadeZa.Properties.Settings.Default;
            settings.proxyUrl = "http://127.0.0.1";
            settings.proxyPort = "3128";
            settings.key = "not-a-key";
            // Reading Service.BaseUrl starts the service. The key is rejected, so Request returns
            // null, yet the proxy settings must stay as written.
            Assert.Null(new ApiRequest().Request(Service.BaseUrl + "v1/devices", null, "GET"));
            Assert.Equal("3128", settings.proxyPort);

            // The listener takes a free loopback port and stops at once, so nothing is listening
            // when the request is sent.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // With no answer at all, Request returns null and also clears proxyUrl and proxyPort.
            Assert.Null(new ApiRequest().Request("http://127.0.0.1:" + port + "/", null, "GET"));
            Assert.Null(settings.proxyUrl);
            Assert.Null(settings.proxyPort);
        }
    }
}
