/*
 * Sends a password-reset request for the email address typed into the window and reports the
 * result in a message box. The address is wrapped in a user object, serialized to JSON and POSTed
 * through ApiRequest. The HTTP status then decides which localized message is shown and whether
 * the window closes.
 */
using System;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using quadeZa.classes;
using quavoLix;

namespace quadeZa.Windows
{
    public partial class ForgettenPassword : Window
    {
        public ForgettenPassword()
        {
            InitializeComponent();
        }

        private void SendEmail_OnClick(object sender, RoutedEventArgs e)
        {
            ApiRequest apiRequest = new ApiRequest();

            // An empty box puts focus back on the field and sends nothing.
            if (string.IsNullOrEmpty(TbUserEmail.Text))
            {
                TbUserEmail.Focus();
                return;
            }

            // The initializer names give the JSON shape, {"user":{"email":"..."}}, with
            // surrounding spaces trimmed from the address.
            UserRootObject user = new UserRootObject
            {
                user = new User
                {
                    email = TbUserEmail.Text.Trim()
                }
            };

            string json = new JavaScriptSerializer().Serialize(user);

            try
            {
                apiRequest.Request(@"https://webapi.lorrivo.example/users/password", json, "POST", false, false, false);

                // Only an OK status counts as success. Any other status shows the general error
                // and leaves the window open for another try.
                if (apiRequest.StatusCode == HttpStatusCode.OK)
                {
                    MessageBox.Show(
                        (string)Application.Current.FindResource("hasbeenSent"),
                        "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);

                    Close();
                }
                else
                {
                    MessageBox.Show(
                        (string)Application.Current.FindResource("generalError"),
                        "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                // Exceptions from the request or the resource lookups end up here. This message
                // box has no caption or icon, unlike the other two.
                MessageBox.Show((string)Application.Current.FindResource("generalError"));
            }
        }
    }
}
