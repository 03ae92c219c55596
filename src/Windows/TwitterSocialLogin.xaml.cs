/*
 * Runs Twitter's PIN-based OAuth sign-in inside an embedded browser. When the window loads, it
 * gets a request token and opens the authenticate page. Each finished page load is searched for
 * the PIN, which is exchanged for an access token. The token and user details are written to the
 * SocialLogin and SocialNetwork statics, then the main window's Login is called and this window
 * closes. The same Manager must keep the request token from loading until the exchange.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using quadeZa.classes;

namespace quadeZa.Windows
{
    public partial class TwitterSocialLogin : Window
    {
        /// <summary>
        /// Static, so the last PIN read is shared by all instances and stays readable after the
        /// window closes.
        /// </summary>
        public static string pin
        {
            get;
            set;
        }

        private Manager oAuth = new Manager();

        public TwitterSocialLogin()
        {
            InitializeComponent();
        }

        private void WBrowser_OnNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

        }

        private void WBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The document is dynamic, so its members are resolved at runtime.
            dynamic doc = WBrowser.Document;
            
            if (doc != null)
            {
                string html = doc.documentElement.InnerHtml;

                // If the marker is missing, LastIndexOf returns -1, giving pinStart = -1 + 20 =
                // 19, which fails the check below.
                int pinStart = html.LastIndexOf("<div id=\"oauth_pin\">") + "<div id=\"oauth_pin\">".Length;

                // Pages that fail this check are ignored, and the handler checks again on the next
                // load.
                if (pinStart > 1000)
                {
                    string afterMarker = html.Substring(pinStart);
                    // Keeps only the first run of digits after the marker, e.g. "\n
                    // <code>4821937</code>" becomes "4821937".
                    pin = Regex.Replace(afterMarker, @"(?s)[^0-9]*([0-9]+).*", "$1").Trim();

                    OAuthResponse oauthResponse = oAuth.AcquireAccessToken("https://api.twitter.com/oauth/access_token", "POST", pin);

                    SocialLogin.AccessToken = oauthResponse["oauth_token"];
                    SocialLogin.SocialNetworkType = "Twitter";
                    SocialNetwork._id = oauthResponse["user_id"];
                    SocialNetwork._name = oauthResponse["screen_name"];

                    // Takes the most recently opened MainWindow. If there is none, Login is
                    // skipped but this window still closes.
                    MainWindow window = Application.Current.Windows.OfType<MainWindow>().LastOrDefault();
                    
                    if (window != null)
                        window.Login(null, null);
                    
                    Close();
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Request Token
            oAuth["consumer_key"] = "YOUR_TWITTER_CONSUMER_KEY";
            oAuth["consumer_secret"] = "YOUR_TWITTER_CONSUMER_SECRET";
            oAuth.AcquireRequestToken("https://api.twitter.com/oauth/request_token", "POST");
            WBrowser.Navigate(new Uri("https://api.twitter.com/oauth/authenticate?oauth_token=" + oAuth["token"]).AbsoluteUri); 
        }

        private void WBrowser_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
