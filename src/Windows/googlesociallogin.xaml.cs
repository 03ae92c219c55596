/*
 * Signs the user in with Google through an embedded browser using the authorization-code flow. The
 * constructor opens the consent page. Each finished page load is checked for a title carrying the
 * code. That code is exchanged for an access token, and the tokeninfo endpoint is then asked for
 * the user id. The token and network type go into SocialLogin's static properties and the id into
 * SocialNetwork._id. Only then is the last open MainWindow asked to log in and this window closed;
 * any failed step just returns and leaves this window open.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Navigation;
using quadeZa.classes;
using Newtonsoft.Json;
using RestSharp;


namespace quadeZa.Windows
{
    public partial class GoogleSocialLogin
    {
        public GoogleSocialLogin()
        {
            InitializeComponent();
            // The redirect_uri here must match the percent-encoded one sent in the token exchange
            // below, or the code is refused.
            WBrowser.Navigate(new Uri("https://accounts.google.com/o/oauth2/v2/auth?scope=email%20profile&redirect_uri=urn:ietf:wg:oauth:2.0:oob:auto&response_type=code&client_id=YOUR_GOOGLE_CLIENT_ID").AbsoluteUri);
        }

        private void WBrowser_OnNavigated(object sender, NavigationEventArgs e)
        {
        }
        
        /// <summary>
        /// Runs after every page load, including the consent pages themselves, so the title check
        /// lets only the final result page through.
        /// </summary>
        private void WBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            var returnTitle =
                (string)WBrowser.InvokeScript("eval", new object[] { "document.title.toString()" });
            if (!returnTitle.StartsWith("Success code=")) return;
            // For a title of "Success code=abc", the split gives "abc".
            var code = returnTitle.Split('=')[1];
            if (String.IsNullOrWhiteSpace(code)) return;

            var tokenClient = new RestClient("https://www.googleapis.com/oauth2/v4/token");
            var tokenRequest = new RestRequest(Method.POST);
            tokenRequest.AddHeader("content-type", "application/x-www-form-urlencoded");
            tokenRequest.AddHeader("cache-control", "no-cache");
            tokenRequest.AddParameter("application/x-www-form-urlencoded",
                "code=" + code +
                "&client_id=YOUR_GOOGLE_CLIENT_ID&client_secret=YOUR_GOOGLE_CLIENT_SECRET&redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob%3Aauto&grant_type=authorization_code", ParameterType.RequestBody);
            IRestResponse response = tokenClient.Execute(tokenRequest);
            // A non-200 reply ends the handler with nothing stored and the window still open.
            if (response.StatusCode != HttpStatusCode.OK) return;
            var data = JsonConvert.DeserializeObject<SocialNetwork.GooglePlus>(response.Content);
            SocialLogin.AccessToken = data.access_token;
            SocialLogin.SocialNetworkType = "GooglePlus";

            var tokenInfoClient =
                new RestClient("https://www.googleapis.com/oauth2/v1/tokeninfo?access_token=" +
                               SocialLogin.AccessToken);
            var tokenInfoRequest = new RestRequest(Method.GET);
            tokenInfoRequest.AddHeader("cache-control", "no-cache");
            IRestResponse tokenInfoResponse = tokenInfoClient.Execute(tokenInfoRequest);
            if (tokenInfoResponse.StatusCode != HttpStatusCode.OK) return;
            var tokenInfo = JsonConvert.DeserializeObject<googleplusUserDetail>(tokenInfoResponse.Content);
            SocialNetwork._id = tokenInfo.user_id;

            var window =
                System.Windows.Application.Current.Windows.OfType<MainWindow>().LastOrDefault();
            if (window != null)
            {
                window.Login(null,null);
            }


            this.Close();
        }
        /// <summary>
        /// Maps the tokeninfo JSON, with property names matching its keys; only user_id is read.
        /// </summary>
        public class googleplusUserDetail
        {
            public string issued_to { get; set; }

            public string audience { get; set; }

            public string user_id { get; set; }

            public string scope { get; set; }

            public int expires_in { get; set; }
            
            public string email { get; set; }

            public bool verified_email { get; set; }

            public string access_type { get; set; }
        }
    }
}
