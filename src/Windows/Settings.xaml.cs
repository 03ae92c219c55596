/*
 * Backs the settings window with three stores: Properties.Settings.Default, the current user's Run
 * registry key, and the remote user endpoint reached through ApiRequest. The constructor fills the
 * controls from stored settings and the registry. Window_Loaded requires a stored key and then
 * fetches the user record by user_id. Each handler either saves one setting at once or sends a PUT
 * or DELETE to the same user URL, then reads the shared ApiRequest's StatusCode. A language change
 * goes through App.Instance.SwitchLanguage and then rewrites the main window's menu headers from
 * the new resources.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using quadeZa.classes;
using quadeZa.Properties;
using quavoLix;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;

namespace quadeZa.Windows
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings
    {
        /// <summary>
        /// The stored user_id is appended as is; user_id 42 gives .../users/42, used for GET, PUT
        /// and DELETE alike.
        /// </summary>
        private const string UserDetailUrl = @"https://webapi.clipsync.example/v1/users/";

        /// <summary>
        /// Opened writable when the window is created; OpenSubKey returns null when the key does
        /// not exist, which the click handler checks for.
        /// </summary>
        private readonly RegistryKey _key =
            Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

        /// <summary>
        /// One instance shared by all handlers; its StatusCode reflects only the most recent
        /// Request call.
        /// </summary>
        private readonly ApiRequest _apiRequest;


        public Settings()
        {
            InitializeComponent();
            _apiRequest = new ApiRequest();
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (
                var item in
                    LangBox.Items.Cast<ComboBoxItem>().Where(item => (string) item.Tag == Properties.Settings.Default.SelectedLanguage))
            {
                // Selects the item whose Tag equals the saved language; if none matches, the combo
                // box keeps whatever the XAML selects.
                LangBox.SelectedItem = item;
            }

            // Checked only means a Run value with that name exists; its stored path is not
            // compared with this executable.
            StartWithWinCheckBox.IsChecked = _key.GetValue("LorriVo") != null;
            TurnOnOffNotificationCheckBox.IsChecked = Properties.Settings.Default.NotificationStatus;

            // The proxy boxes are filled only when both URL and port are stored; otherwise they
            // keep their XAML contents.
            if (string.IsNullOrEmpty(Properties.Settings.Default.proxyUrl) || string.IsNullOrEmpty(Properties.Settings.Default.proxyPort))
            {
                return;
            }
            ProxyUrl.Text = Properties.Settings.Default.proxyUrl;
            ProxyPort.Text = Properties.Settings.Default.proxyPort;

        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty stored key means no one is signed in; the window closes once the message is
            // acknowledged.
            if (string.IsNullOrEmpty(Properties.Settings.Default.key))
            {
                if (MessageBox.Show((string)Application.Current.FindResource("askForLogin"),
                    @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Information) ==
                    MessageBoxResult.OK)
                    Close();
            }
            else
            {
                // Formatted with the invariant culture so the digits do not depend on the chosen
                // language.
                TbIntervalSec.Text = Properties.Settings.Default.checkInterval.ToString(CultureInfo.InvariantCulture);
     
                try
                {
                    // A GET with no body; the returned text is deserialized into RootObjectClass
                    // for email and full name.
                    var result = _apiRequest.Request(UserDetailUrl + Properties.Settings.Default.user_id, null, "GET");
                    var user = JsonConvert.DeserializeObject<RootObjectClass>(result);

                    EmailTextBox.Text = user.email;
                    FullNameTextBox.Text = user.full_name;

                    // The status is checked after the fields are filled, so a non-OK response only
                    // adds an error message.
                    if (_apiRequest.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("generalError"),
                                @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
                    }


                    // The password box shows the locally saved password, not anything from the
                    // response.
                    PasswordTextBox.Password = Properties.Settings.Default.password;

                }
                catch (Exception)
                {
                    // Any failure in the request, deserialization or field assignment ends here
                    // with the generic error text.
                    MessageBox.Show((string)Application.Current.FindResource("generalError"),
                                @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
                }




            }
        }


        private void StartWithWinCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; the Run value is written only when it is true and the
            // registry key was opened.
            if (StartWithWinCheckBox.IsChecked != null &&
                ((bool) StartWithWinCheckBox.IsChecked && _key != null))
            {
                // The value is the assembly path, so Windows starts this executable at sign-in.
                _key.SetValue("LorriVo", Assembly.GetExecutingAssembly().Location);
            }
            else
            {
                // Unchecking deletes the value; passing false to DeleteValue means an absent value
                // raises no exception.
                if (StartWithWinCheckBox.IsChecked == null || ( (bool)StartWithWinCheckBox.IsChecked) )
                    return;
                if (_key != null) _key.DeleteValue("LorriVo", false);
            }
        }

        private void UpdateUserDetailButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Needs at least eight characters; a seven-character password is rejected before any
            // request is made.
            if (PasswordTextBox.Password.Length < 8)
            {
                MessageBox.Show((string)Application.Current.FindResource("minPasswordLimit"),
                    @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordTextBox.Focus();
                return;
            }
            try
            {
                // The single password box supplies both password and password_confirmation.
                var userRootObject = new UserRootObject
                {
                    user = new User
                    {
                        email = EmailTextBox.Text,
                        full_name = FullNameTextBox.Text,
                        password = PasswordTextBox.Password,
                        password_confirmation = PasswordTextBox.Password
                    }
                };

                // Serializes to the shape {"user":{"email":...,"password":...,...}} using the
                // property names of User.
                var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(userRootObject);


                _apiRequest.Request(UserDetailUrl + Properties.Settings.Default.user_id, json,"PUT");

                if (_apiRequest.StatusCode == HttpStatusCode.OK)
                {
                    MessageBox.Show((string)Application.Current.FindResource("accountInfoChanged"),
                                @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Information);

                    // The local copy of the password changes only after the server answered OK.
                    Properties.Settings.Default.password = PasswordTextBox.Password;
                    Properties.Settings.Default.Save();

                    Close();
                }
                else
                {
                    MessageBox.Show((string)Application.Current.FindResource("generalError"),
                                @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"),
                            @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteAccountButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (
                MessageBox.Show((string)Application.Current.FindResource("deleteAccountQuestion"),
                    @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.YesNo, MessageBoxImage.Question) !=
                MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Only WebException is caught here; any other exception propagates out of the
                // handler.
                _apiRequest.Request(UserDetailUrl + Properties.Settings.Default.user_id, null, "DELETE");
            }
            catch (WebException)
            {
                // not sent: the status code stays unset and the error below is shown
            }

            if (_apiRequest.StatusCode == HttpStatusCode.OK)
            {
                MessageBox.Show((string)Application.Current.FindResource("accountDeleted"),
                                    @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
                // Reset returns every stored setting to its default, clearing the key and user_id
                // just as sign-out does.
                Properties.Settings.Default.Reset();
                Close();
            }
            else
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"),
                            @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        private void TbIntervalSec_OnMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Requires at least 3 seconds: "2" shows the interval warning and "5" is saved.
                // Text like "abc" or an empty box throws FormatException, which the catch below
                // reports with its own message.
                if (Convert.ToInt32(TbIntervalSec.Text) >= 3)
                {
                    Properties.Settings.Default.checkInterval = Convert.ToInt32(TbIntervalSec.Text);
                    Properties.Settings.Default.Save();
                }
                else
                {
                    MessageBox.Show((string)Application.Current.FindResource("intervalError"),
                                @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Warning);
                    TbIntervalSec.Clear();
                    TbIntervalSec.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                TbIntervalSec.Clear();
                TbIntervalSec.Focus();
            }
        }

        private void CheckForUpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fetches a plain-text version string and trims it before comparing.
                var webRequest = WebRequest.Create("http://clipsync.example/winver.txt");

                string latestVersion = null;
                using (var response = webRequest.GetResponse())
                using (var content = response.GetResponseStream())
                    if (content != null)
                        using (var reader = new StreamReader(content))
                        {
                            latestVersion = reader.ReadToEnd().Trim();
                        }

                // Any difference opens the download page, including a newer local version or a
                // null string when no stream was returned.
                if (CurrentVersion.GetCurrentVersion != latestVersion)
                {
                    Process.Start("http://download.cnet.com/LorriVo/3000-2384_4-76189527.html?tag=bc");
                }
                else
                {
                    MessageBox.Show(@"Your software is up to date", @"LorriVo  " + CurrentVersion.GetCurrentVersion,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(@"Something went wrong. Please try again later.",
                    @"LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SignOut_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears every stored setting, including proxy and language choices, without calling
            // the server.
            Properties.Settings.Default.Reset();
            Close();
        }

        private void TurnOnOffNotificationCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Flips the stored flag rather than reading the checkbox; the two stay in step because
            // the constructor set the checkbox from this same flag.
            if (Properties.Settings.Default.NotificationStatus)
            {
                Properties.Settings.Default.NotificationStatus = false;
                Properties.Settings.Default.Save();
            }
            else
            {
                Properties.Settings.Default.NotificationStatus = true;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Updates every open MainWindow; the headers are read from resources, so this must run
        /// after the new dictionary is merged.
        /// </summary>
        private void SwitchContextMenu()
        {
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (
                var mw in
                    Application.Current.Windows.Cast<Window>()
                        .Where(window => window.GetType() == typeof(MainWindow))
                        .OfType<MainWindow>())
            {
                // FindResource throws when a key is absent from the merged dictionaries, so each
                // key must exist in every language file.
                mw.ClipboardHistoryMngMenuItem.Header = (string) Application.Current.FindResource("HistoryManagerTitle");
                mw.ChShareClipMenuItm.Header = (string)Application.Current.FindResource("syncClipboard");
                mw.SettingsMenuItem.Header = (string) Application.Current.FindResource("SettingsTitle");
                mw.AboutLorrivo.Header = (string) Application.Current.FindResource("AboutBehtclipTitle");
                mw.ExiItem.Header = (string) Application.Current.FindResource("exit");
                
            }

        }

        private void LangBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the window has finished initializing.
            if (!IsInitialized) return;
            
            // Switching comes first so that SwitchContextMenu below reads the strings of the new
            // language.
            App.Instance.SwitchLanguage(((ComboBoxItem) LangBox.SelectedItem).Tag.ToString());

            Properties.Settings.Default.SelectedLanguage = (((ComboBoxItem)LangBox.SelectedItem).Tag.ToString());
            Properties.Settings.Default.Save();

            SwitchContextMenu();
        }

        private void ProxyUrl_OnMouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void ProxyPort_OnMouseLeave(object sender, MouseEventArgs e)
        {


        }

        private void BtApplyProxy_OnClick(object sender, RoutedEventArgs e)
        {
            // Both tests use the non-short-circuit &; since neither has side effects, the result
            // is the same as with &&.
            if (!string.IsNullOrEmpty(ProxyUrl.Text)  & !string.IsNullOrEmpty(ProxyPort.Text))
            {
                // Saved trimmed, so surrounding spaces typed in the boxes are not stored.
                Properties.Settings.Default.proxyUrl = ProxyUrl.Text.Trim();
                Properties.Settings.Default.proxyPort = ProxyPort.Text.Trim();
                Properties.Settings.Default.Save();
            }
            else
            {
                // Reached only when at least one box is empty, so this always holds; a half-filled
                // proxy clears both saved values.
                if (string.IsNullOrEmpty(ProxyUrl.Text) || string.IsNullOrEmpty(ProxyPort.Text))
                {
                    Properties.Settings.Default.proxyUrl = null;
                    Properties.Settings.Default.proxyPort = null;
                    Properties.Settings.Default.Save();
                }

            }
        }
    }
}
