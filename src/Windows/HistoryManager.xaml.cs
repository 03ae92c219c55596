/*
 * Shows the clipboard history stored for a chosen device alongside the account's device list, and
 * lets the user copy, open, delete, rename and sync entries through the web API. Loading waits for
 * the window's Loaded event, which fills both list views and closes the window when no internet
 * connection is found. Clicking a device swaps in that device's history, and the device, history
 * and sync actions all read the current selection in one of the two list views. Copying an image
 * downloads it on a BackgroundWorker and puts a temp-file drop list on the clipboard once it
 * finishes, while opening an image downloads it on a separate thread instead. The sync check box
 * flips a saved setting and its icon through CheckSync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using quadeZa.classes;
using Hardcodet.Wpf.TaskbarNotification;

namespace quadeZa.Windows
{
    /// <summary>
    /// Interaction logic for HistoryManager.xaml
    /// </summary>
    public partial class HistoryManager
    {
        /// <summary>
        /// History entries currently bound to ListViewMain, replaced whenever another device is
        /// selected, so delete actions always act on the list that is showing.
        /// </summary>
        private NotifyManagerCollection _history;
        /// <summary>
        /// One rename window, created once and reused for every rename, so its text box and
        /// DeviceId hold whatever was last put in them.
        /// </summary>
        private readonly EditDeviceName _window = new EditDeviceName();
        /// <summary>
        /// Downloads the image for a copy; its completion handler runs back on the UI thread, which
        /// is where the clipboard must be set.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Vector path data given to the sync check box while sync is on.
        /// </summary>
        private const string PathPause = "F1 M 22,38L 27,38L 27,57L 22,57L 22,38 Z M 31,38L 36,38L 36,57L 31,57L 31,38 Z M 49.0833,28.5C 53.4555,28.5 57,32.0445 57,36.4167C 57,40.7889 53.9046,43.9999 49.5,44L 37,44L 37,37L 30,37L 30,44L 28,44L 28,37L 22.25,37L 22.1667,35.6249C 22.1667,32.6493 24.5123,30.2213 27.4553,30.0889C 28.7579,26.3962 32.2783,23.7499 36.4167,23.7499C 40.3459,23.7499 43.7179,26.1353 45.1637,29.5369C 46.3193,28.877 47.6573,28.5 49.0833,28.5 Z M 19,40.375C 19,39.08 20.0386,37.7221 21,37L 21,44C 20.0386,43.2778 19,41.67 19,40.375 Z ";
        /// <summary>
        /// Vector path data given to the sync check box while sync is paused.
        /// </summary>
        private const string PathPlay = "F1 M 23,37L 33.5,47.5L 23,58L 23,37 Z M 49.0833,28.5C 53.4555,28.5 57,32.0445 57,36.4167C 57,40.7889 53.4045,43.9999 49,44L 32.5,44L 22.7419,34.5753C 23.3431,32.2729 24.992,30.1997 27.4553,30.0889C 28.7579,26.3962 32.2783,23.7499 36.4167,23.7499C 40.3459,23.7499 43.7179,26.1353 45.1637,29.5369C 46.3193,28.877 47.6573,28.5 49.0833,28.5 Z M 19,40.375C 19,38.4599 20.1932,36.8667 22,36.5L 22,44C 20.1932,43.6332 19,42.29 19,40.375 Z ";
        /// <summary>
        /// Shared request object whose StatusCode is read right after each Request call, so every
        /// check reflects the most recent call made through it.
        /// </summary>
        private readonly ApiRequest _apiRequest = new ApiRequest();
        private HistoryManagerCollection _historyManagerCollection;

        public HistoryManager()
        {
            InitializeComponent();
            // A saved sync-off state shows the play icon at startup and sets status, which
            // CheckSync later reads.
            if (!Properties.Settings.Default.syncStatus)
            {
                status = true;
                CustomCheckBoxClass.SetIsCheckedOffData(SyncCheckBox, PathPlay);
            }
            Loaded += Window_Loaded;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
        }

        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Nothing is written until a copy has set _imageUrl, which is always assigned before
            // this handler can run.
            if (_imageUrl == null) return;
            if (e.Error != null)
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            string path;
            // Disposing the downloaded image after it is saved releases it, because from here on
            // only the saved file is used.
            using (var image = (System.Drawing.Image)e.Result)
            {
                path = TempImagePath(_imageUrl, image);
                image.Save(path);
            }
            var fileToCopy = new StringCollection { path };
            byte[] dropEffect = { 0x02, 0x00, 0x00, 0x00 };
            var stream = new MemoryStream();
            stream.Write(dropEffect, 0, dropEffect.Length);
            var dataObject = new DataObject();
            dataObject.SetFileDropList(fileToCopy);
            // The clipboard gets only the file drop list, and passing true keeps that data on the
            // clipboard after the window closes.
            Clipboard.Clear();
            Clipboard.SetDataObject(dataObject, true);
        }

        private static void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var url = (string)e.Argument;
            // Runs on a pool thread, and an exception thrown by the download reaches the completed
            // handler as e.Error.
            e.Result = HttpUploadHelper.GetImageFromUrl(url);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // History starts with the device id stored in settings, so the current device's
            // entries show before any device is clicked.
            _history = new NotifyManagerCollection(Properties.Settings.Default.id);
            _historyManagerCollection = new HistoryManagerCollection();

            ListViewMain.ItemsSource = _history;
            ListViewDevice.ItemsSource = _historyManagerCollection;

            // Owning the rename window ties it to this window, so it stays above this one and is
            // closed along with it.
            _window.Owner = this;
            var isConnect = InternetConnectionCheck.IsConnectedToInternet();
            if (isConnect == false)
            {
                MessageBox.Show((string)Application.Current.FindResource("checkInternetConnection"), "LorriVo", MessageBoxButton.OK, MessageBoxImage.Hand);
                Close();
            }
        }

        private void Rename()
        {
            try
            {
                var selectedItems = ListViewDevice.SelectedItems.Cast<object>().ToList();

                // Each selected device overwrites the shared rename window's fields, so with
                // several selected the window shows the last one.
                foreach (var item in selectedItems.Cast<DeviceList>().Where(item => item != null))
                {
                    _window.DeviceNameTextBox.Text = item.Name;
                    _window.DeviceId = item.Id;
                    _window.Show();
                }
            }
            catch (WebException) { }
        }

        private void Delete()
        {
            var selectedItems = ListViewDevice.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedItems.Cast<DeviceList>().Where(item => item != null))
            {
                // Meeting the current device stops the whole loop, not only that item, so any
                // devices selected after it are not offered for deletion either.
                if (item.Id.Equals(Properties.Settings.Default.id))
                {
                    MessageBox.Show((string)Application.Current.FindResource("defaultDeviceDelete"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Answering anything but Yes also ends the loop for the rest of the selection.
                if (MessageBox.Show((string)Application.Current.FindResource("deleteDeviceQuestion") + item.Name + "?", "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    _apiRequest.Request("https://webapi.cloudclip.example/v1/devices/" + item.Id, null, "DELETE", false, true, false);
                    // A device leaves the list only when the server answers 200 OK; other codes
                    // and WebException keep it and show an error.
                    if (_apiRequest.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        _historyManagerCollection.Remove(item);
                    }
                }
                catch (WebException)
                {
                    MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Although the name suggests a selection change, this runs on a mouse event, and with
        /// several devices selected the last one's history is the one left showing.
        /// </summary>
        private void DevicesListBox_SelectionChanged(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            try
            {
                var selectedItems = ListViewDevice.SelectedItems.Cast<object>().ToList();

                foreach (var item in selectedItems.Cast<DeviceList>().Where(item => item != null))
                {
                    _history = new NotifyManagerCollection(item.Id);
                    ListViewMain.ItemsSource = _history;
                }
            }
            catch (Exception)
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void RenameContextMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            Rename();
        }

        private void DeleteContextMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            Delete();
        }

        private void DeleteAllHistoryMenuItem_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            routedEventArgs.Handled = true;
            if (MessageBox.Show((string)Application.Current.FindResource("deleteAllHistoryQuestion"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                _apiRequest.Request("https://webapi.cloudclip.example/v1/clipboards/clear", null, "DELETE", false, true, false);
            }
            catch (WebException)
            {
                // not sent: the status code stays unset and the error below is shown
            }
            // The local list is cleared only after a 200 OK reply, so a failed request leaves the
            // displayed history unchanged.
            if (_apiRequest.StatusCode == HttpStatusCode.OK)
            {
                _history.Clear();
                return;
            }
            MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// URL of the image being copied, read by the completion handler to build the temp file
        /// name.
        /// </summary>
        private string _imageUrl;

        private void CopyMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedItems = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedItems.Cast<History>().Where(item => item != null))
            {
                // Text entries go straight onto the clipboard, and any other type is treated as an
                // image to download.
                if (item.Type == "TextClipboard")
                {
                    Clipboard.SetDataObject(item.Text);
                }
                else
                {
                    try
                    {
                        // RunWorkerAsync throws when a copy is already in progress, which happens
                        // with a second selected image; the catch shows an error and _imageUrl
                        // keeps the earlier value.
                        _worker.RunWorkerAsync(item.FileUrl);
                        _imageUrl = item.FileUrl;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        private void DeleteMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedItems = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedItems.Cast<History>().Where(item => item != null))
            {
                // The entry type selects the endpoint, text or image, that the delete request is
                // sent to.
                if (item.Type == "TextClipboard")
                {
                    var request = new BackgroundApiRequest
                    {
                        url = "https://webapi.cloudclip.example/v1/text_clipboards/" + item.Id,
                        json = null,
                        method = "DELETE",
                        keyValid = false,
                        tokenValid = true,
                        addIfModifiedSince = false
                    };
                    // The request is handed to BackgroundApiRequest and not awaited, so the result
                    // of the server call is not checked here.
                    BackgroundApiRequest.Run(request);
                }
                else
                {
                    var request = new BackgroundApiRequest
                    {
                        url = "https://webapi.cloudclip.example/v1/image_clipboards/" + item.Id,
                        json = null,
                        method = "DELETE",
                        keyValid = false,
                        tokenValid = true,
                        addIfModifiedSince = false
                    };
                    BackgroundApiRequest.Run(request);
                }
                // The entry is removed from the visible list right away, whatever the server later
                // answers.
                _history.Remove(item);
            }
        }

        private void SaveAsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedItems = ListViewMain.SelectedItems.Cast<object>().ToList();

            foreach (var item in selectedItems.Cast<History>().Where(item => item != null))
            {
                if (item.Type == "TextClipboard")
                {
                    // The single | evaluates all three prefix tests, and text matching any of them
                    // is passed to the shell to open as a link.
                    if (item.Text.StartsWith("www.") | item.Text.StartsWith("http://") | item.Text.StartsWith("https://"))
                    {
                        Process.Start(new ProcessStartInfo(item.Text));
                    }
                    else
                        if (History.IsValidEmail(item.Text))
                        {
                            Process.Start(new ProcessStartInfo("mailto:" + item.Text));
                        }
                        else
                        {
                            // Every plain-text entry is written to the same temp file name, so
                            // each open replaces the previous contents.
                            var path = Path.Combine(Path.GetTempPath(), "LorriVo.txt");
                            File.WriteAllText(path, item.Text);
                            Process.Start(path);
                        }
                }
                else
                {
                    // The download happens off the UI thread so the window stays responsive, and
                    // each selected image gets its own thread.
                    ThreadStart myThreadStarter = () => OpenImage(item.FileUrl);
                    var myThread = new Thread(myThreadStarter);
                    myThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs on the thread started by SaveAsMenuItem_OnClick: it downloads the image, saves it
        /// under a temp name and opens the file with its default program; download, save and open
        /// failures all end in the general error message.
        /// </summary>
        private static void OpenImage(string fileUrl)
        {
            if (fileUrl == null) return;
            try
            {
                using (var image = HttpUploadHelper.GetImageFromUrl(fileUrl))
                {
                    var path = TempImagePath(fileUrl, image);
                    image.Save(path);
                    Process.Start(path);
                }
            }
            catch (Exception)
            {
                MessageBox.Show((string)Application.Current.FindResource("generalError"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Builds a temp path whose extension matches the encoder for the image's real format. The
        /// URL's file name is kept when its extension is in that encoder's list, otherwise it is
        /// replaced by the first listed extension in lower case. For example, with a list
        /// "*.JPG;*.JPEG", the entries become [".JPG", ".JPEG"]; "a.jpeg" matches
        /// case-insensitively and is kept, while "a.bmp" becomes "a.jpg".
        /// </summary>
        private static string TempImagePath(string fileUrl, System.Drawing.Image image)
        {
            var name = Path.GetFileName(fileUrl);
            var extension = Path.GetExtension(name);
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == image.RawFormat.Guid);
            var extensions = codec != null
                ? codec.FilenameExtension.Split(';').Select(x => x.Trim().TrimStart('*')).Where(x => x.Length > 0).ToList()
                : new List<string>();
            // With no matching encoder, or an empty extension list, .png is used so that
            // extensions[0] below always exists.
            if (extensions.Count == 0)
                extensions.Add(".png");
            if (!extensions.Any(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase)))
                name = Path.GetFileNameWithoutExtension(name) + extensions[0].ToLowerInvariant();
            return Path.Combine(Path.GetTempPath(), name);
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The About window is not shown at all while the settings page is open.
            if (IsPageOpeningClass.IsSettingsPageOpen) return;
            // A window already open with the About title is brought forward instead of opening a
            // second one.
            var aboutWindow = IsPageOpeningClass.IsPageOpening((string)Application.Current.FindResource("AboutBehtclipTitle"));
            if (aboutWindow != null)
            {
                aboutWindow.Activate();
            }
            else
            {
                var about = new About();
                about.ShowDialog();
            }
            
        }

        private void SettingsButton_OnClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same reuse-or-open rule as for About, matched on the localized settings title.
            var settingsWindow = IsPageOpeningClass.IsPageOpening((string)Application.Current.FindResource("SettingsTitle"));
            if (settingsWindow != null)
            {
                settingsWindow.Activate();
            }
            else
            {
                var settingsw = new Settings();
                settingsw.ShowDialog();
            }
        }

        /// <summary>
        /// Set only in the constructor when sync starts out off, and it decides which check box
        /// data CheckSync uses when sync is turned back on.
        /// </summary>
        bool status = false;
        /// <summary>
        /// Flips the saved syncStatus on every call: off becomes on with the pause icon, set as
        /// checked-on data only when status is true, and on becomes off with the play icon. The
        /// setting is then saved, so the choice persists across runs.
        /// </summary>
        private void CheckSync()
        {
            if (!Properties.Settings.Default.syncStatus)
            {
                if (status)
                {
                    
                    CustomCheckBoxClass.SetIsCheckedOnData(SyncCheckBox, PathPause);
                    Properties.Settings.Default.syncStatus = true;
                }
                else
                {
                    CustomCheckBoxClass.SetIsCheckedOffData(SyncCheckBox, PathPause);
                    Properties.Settings.Default.syncStatus = true;
                }
            }
            else
            {
                CustomCheckBoxClass.SetIsCheckedOffData(SyncCheckBox, PathPlay);
                Properties.Settings.Default.syncStatus = false;
            }
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Both the checked and the unchecked events call CheckSync, so each click toggles the
        /// setting once whichever state the box moves to.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckSync();
        }

        private void SyncCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckSync();
        }

        private void WindowSize_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void WindowCloseImage_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void HistoryManager_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, as WPF throws when it runs without the
            // left button pressed.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // A fresh collection reloads the device list, and the history list keeps showing the
            // previously chosen device.
            _historyManagerCollection = new HistoryManagerCollection();
            ListViewDevice.ItemsSource = _historyManagerCollection;
        }

        private void ListViewDevice_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                Delete();
        }

        private void ListViewMain_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            if (MessageBox.Show((string)Application.Current.FindResource("deleteSelectedItem"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The handler reads only ListViewMain's selection, so passing the key event as sender
            // and null as arguments is enough; confirmation was asked here instead of in the
            // handler.
            DeleteMenuItem_OnClick(e, null);
        }
    }
}
