/*
 * Renames one device. The caller sets DeviceId, the user edits the text box, and Save sends a PUT
 * whose body carries the trimmed name. On success, and whenever the user closes it, the window
 * only hides, so the same instance can be shown again.
 */
using System.ComponentModel;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows;
using quadeZa.classes;
using quavoLix;

namespace quadeZa.Windows
{
    public partial class EditDeviceName
    {
        public int DeviceId { get; set; }

        public EditDeviceName()
        {
            InitializeComponent();
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Leading and trailing spaces are removed before sending, so "  Laptop " is sent as
            // "Laptop". A name made only of spaces is sent as an empty string.
            var device = new RootObject { device = new DeviceName { name = DeviceNameTextBox.Text.Trim() } };
            var api = new ApiRequest();
            try
            {
                api.Request("https://webapi.lorrivo.example/v1/devices/" + DeviceId, new JavaScriptSerializer().Serialize(device), "PUT");
            }
            catch (WebException)
            {
                // not sent: the status code stays unset and the error below is shown
            }
            // A non-OK answer, or no answer at all, leaves the window open with the edited text in
            // place so the user can retry.
            if (api.StatusCode != HttpStatusCode.OK)
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            Hide();
        }

        private void EditDeviceName_OnClosing(object sender, CancelEventArgs e)
        {
            // HistoryManager shows this one window again for every rename
            e.Cancel = true;
            Hide();
        }
    }
}
