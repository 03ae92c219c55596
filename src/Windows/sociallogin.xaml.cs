/*
 * Signs the user in with Facebook in an embedded browser using the token-in-fragment flow. It also
 * holds the static AccessToken and SocialNetworkType that the Google login sets too. On reaching
 * the login success page it takes the token from the URL fragment and requests the profile with
 * it. It then asks the last open MainWindow to log in and closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using quadeZa.classes;
using Newtonsoft.Json;


namespace quadeZa.Windows
{
    public partial class SocialLogin
    {
        public SocialLogin()
        {
            InitializeComponent();
            WBrowser.Navigate(new Uri("https://graph.facebook.com/oauth/authorize?client_id=YOUR_FACEBOOK_APP_ID&redirect_uri=http://www.facebook.com/connect/login_success.html&type=user_agent&display=popup").AbsoluteUri);
        }

        public static string AccessToken { get; set; }
        public static string SocialNetworkType { get; set; }

        private void WBrowser_OnNavigated(object sender, NavigationEventArgs e)
        {
                if (!e.Uri.ToString().StartsWith("http://www.facebook.com/connect/login_success.html"))
                    return;
                // For a fragment "#access_token=abc&expires_in=60", the first '&' part is
                // "#access_token=abc", leaving "abc".
                AccessToken = e.Uri.Fragment.Split('&')[0].Replace("#access_token=", "");
                if (AccessToken == "#_=_")
                {
                    this.Close();
                    return;
                }
                var apiRequest = new ApiRequest();
                var profile = apiRequest.Request("https://graph.facebook.com/me?access_token=" + AccessToken, null, "GET",false, false, false);
                // A failed profile request returns null and leaves the window open.
                if (profile == null) return;
                 JsonConvert.DeserializeObject<SocialNetwork.Facebook>(profile);
                SocialNetworkType = "facebook";

                var window =
                    System.Windows.Application.Current.Windows.OfType<MainWindow>().LastOrDefault();
                if (window != null)
                {
                    window.Login(null,null);
                }


                this.Close();
        }
    }
}
