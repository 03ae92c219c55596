/*
 * Lists the user's clipboard history from a collection keyed by the saved account id, with
 * context-menu actions on the selected entries and buttons that open the history manager, settings
 * and about windows. Deleting sends one DELETE request per entry and drops it from the bound list
 * at once. Copying puts text straight on the clipboard. Images are instead fetched by a
 * BackgroundWorker, whose completion handler saves them to the temp folder and offers them as a
 * file; imageUrl carries the URL from the click to that handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using quadeZa.classes;

namespace quadeZa.Windows
{
    public partial class NotifyUserControl
    {
        private readonly ApiRequest _apiRequest = new ApiRequest();
        /// <summary>
        /// One worker serves every image copy; calling RunWorkerAsync while it is still busy throws
        /// InvalidOperationException, which the copy handler catches and reports as a general
        /// error.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker _worker = new System.ComponentModel.BackgroundWorker();
        private NotifyManagerCollection _history;
        /// <summary>
        /// URL of the image being copied, read by the completion handler; it stays null until the
        /// first image copy, so the handler does nothing before then.
        /// </summary>
        private string imageUrl;

        public NotifyUserControl()
        {
            InitializeComponent();
            // The history collection is built on Loaded rather than here, so it uses the account
            // id saved when the control appears, and it is rebuilt each time Loaded fires.
            Loaded += NotifyUserControl_Loaded;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
        }

        private void NotifyUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _history = new NotifyManagerCollection(Properties.Settings.Default.id);
            ListViewMain.ItemsSource = _history;
        }

        /// <summary>
        /// Deletes the selected entries on the server and removes them from the list.
        /// </summary>
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing items from the bound collection below
            // changes SelectedItems while it is being iterated.
            var selectedList = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedList.Cast<History>().Where(content => content != null))
            {
                if (item.Type == "TextClipboard")
                {
                    var req = new BackgroundApiRequest
                    {
                        url = "https://webapi.syncboard.example/v1/text_clipboards/" + item.Id + "",
                        json = null,
                        method = "DELETE",
                        keyValid = false,
                        tokenValid = true,
                        addIfModifiedSince = false
                    };
                    BackgroundApiRequest.Run(req);
                }

                else
                {
                    var req = new BackgroundApiRequest
                    {
                        url = "https://webapi.syncboard.example/v1/image_clipboards/" + item.Id + "",
                        json = null,
                        method = "DELETE",
                        keyValid = false,
                        tokenValid = true,
                        addIfModifiedSince = false
                    };
                    BackgroundApiRequest.Run(req);
                }
                // The entry leaves the bound list straight away; nothing from the DELETE call is
                // read, so it is removed whatever the server answers.
                _history.Remove(item);
            }
        }

        private void HistoryManagerButton_OnClick(object sender, MouseButtonEventArgs e)
        {
            // The history manager stays closed while the settings page is open or no key is saved.
            if (IsPageOpeningClass.IsSettingsPageOpen) return;
            if (String.IsNullOrWhiteSpace(Properties.Settings.Default.key)) return;
            var openWindow =
                IsPageOpeningClass.IsPageOpening(
                    (string)System.Windows.Application.Current.FindResource("HistoryManagerTitle"));
            if (openWindow != null)
            {
                // if the window is already open
                openWindow.Activate();
                return;
            }


            var historyManager =  new HistoryManager();
            historyManager.ShowDialog();
        }

        /// <summary>
        /// Unlike the history and about handlers, this one does not check IsSettingsPageOpen.
        /// </summary>
        private void SettingsButton_OnClick(object sender, MouseButtonEventArgs e)
        {
            var openWindow =
                IsPageOpeningClass.IsPageOpening((string) System.Windows.Application.Current.FindResource("SettingsTitle"));
            if (openWindow != null)
            {
                // if the window is already open
                openWindow.Activate();
                return;
            }
            var wnd =  new Settings();
            wnd.ShowDialog();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsPageOpeningClass.IsSettingsPageOpen) return;
            var openWindow =
                IsPageOpeningClass.IsPageOpening(
                    (string)System.Windows.Application.Current.FindResource("AboutBehtclipTitle"));
            if (openWindow != null)
            {
                // if the window is already open
                openWindow.Activate();
                return;
            }

            var wnd =  new About();
            wnd.ShowDialog();
        }

        /// <summary>
        /// With several text entries each replaces the last, so only the final one remains. With
        /// two images, the second RunWorkerAsync finds the worker busy and shows the error, so only
        /// the first is copied.
        /// </summary>
        private void CopyMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedList = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedList.Cast<History>().Where(content => content != null))
            {
                if (item.Type == "TextClipboard")
                {
                    Clipboard.SetDataObject(item.Text);
                }
                else
                {
                    try
                    {
                        _worker.RunWorkerAsync(item.FileUrl);
                        // Assigned only after RunWorkerAsync succeeds; the completion handler is
                        // raised later on this UI thread, so it still sees this value.
                        imageUrl = item.FileUrl;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show((string)System.Windows.Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                           MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Opens each selected entry with the shell's default handler: links in the browser,
        /// addresses in the mail client, other text via a temp file, and images after download.
        /// </summary>
        private void SaveAsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedList = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedList.Cast<History>().Where(content => content != null))
            {
                if (item.Type == "TextClipboard")
                {
                    Uri webUri;
                    Uri mailUri;
                    if ((item.Text.StartsWith("www.") | item.Text.StartsWith("http://") | item.Text.StartsWith("https://")) &&
                        TryGetWebUri(item.Text, out webUri))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(webUri.AbsoluteUri));
                    }
                    else if (History.IsValidEmail(item.Text) &&
                             Uri.TryCreate("mailto:" + item.Text, UriKind.Absolute, out mailUri) &&
                             mailUri.Scheme == Uri.UriSchemeMailto)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailUri.AbsoluteUri));
                    }
                    else
                    {
                        // Every text entry is written to the same temp file name, so each open
                        // overwrites the previous one.
                        var txtfilepath = Path.Combine(Path.GetTempPath(), "LorriVo.txt");
                        File.WriteAllText(txtfilepath, item.Text);
                        System.Diagnostics.Process.Start(txtfilepath);
                    }
                }
                else
                {
                    // Images are downloaded on a separate thread so the UI is not blocked while
                    // fetching.
                    var oThread = new System.Threading.Thread(delegate() { OpenImage(item.FileUrl); });

                    oThread.Start();

                }
            }
          
        }

        private static bool TryGetWebUri(string text, out Uri uri)
        {
            var candidate = text.StartsWith("www.") ? "http://" + text : text;
            return Uri.TryCreate(candidate, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static void OpenImage(string fileUrl)
        {
            try
            {
                using (var image = HttpUploadHelper.GetImageFromUrl(fileUrl))
                {
                    // The temp file takes the URL's last path segment as its name; for example,
                    // ".../img/pic.png" becomes "pic.png".
                    var tempfilepath = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileUrl));
                    image.Save(tempfilepath);
                    System.Diagnostics.Process.Start(tempfilepath);
                }
            }
            catch (Exception)
            {
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                   MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the download; e.Error holds any exception thrown in DoWork,
        /// and otherwise e.Result holds the downloaded image.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (imageUrl != null)
            {
                if (e.Error != null)
                {
                    MessageBox.Show((string)System.Windows.Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK,
                       MessageBoxImage.Error);
                    return;
                }
                var tempfilepath = Path.Combine(Path.GetTempPath(), Path.GetFileName(imageUrl));
                using (var image = (Image)e.Result)
                {
                    image.Save(tempfilepath);
                }
                // The copy is offered as a file drop list holding the temp path, so it pastes as a
                // file.
                var mFileList = new StringCollection {tempfilepath};
                var effect = new byte[4] {2,0,0,0};
                var effectStream = new MemoryStream();
                effectStream.Write(effect, 0, effect.Length);

                var dataObject = new DataObject();
                dataObject.SetFileDropList(mFileList);
                Clipboard.Clear();
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dataObject,true);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; any exception from the download surfaces as e.Error in the
        /// completion handler.
        /// </summary>
        private void _worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string url = (string) e.Argument;
            e.Result = HttpUploadHelper.GetImageFromUrl(url);
        }
    }
}
