/*
 * Keeps the Windows clipboard in step with a web service from the application's main window, which
 * also serves as the login and registration form. The window joins the Win32 clipboard viewer
 * chain, and WinProc marks every local copy in _contentCopied. A DispatcherTimer then runs one
 * sync cycle per tick: it refreshes the server state quietly, pulls newer server text or images
 * into the local clipboard through CheckWebServer, and sends marked local changes through
 * PostContent. _authC and the _old* fields carry the last web and local content between these
 * steps, so neither side sends back what it has just received. Polling starts only after a login,
 * a registration or a stored key; before that, the constructor can shut the app down after the
 * status check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using AutoUpdaterDotNET;
using quadeZa.classes;
using quadeZa.Windows;
using quavoLix;
using Hardcodet.Wpf.TaskbarNotification;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Windows.Threading;
using quadeZa.classes.Registration;

using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using MenuItem = System.Windows.Controls.MenuItem;
using Message = quavoLix.Message;
using Path = System.IO.Path;

using TextBox = System.Windows.Controls.TextBox;
using Thread = System.Threading.Thread;
using Window = System.Windows.Window;
using System.Linq.Expressions;
using System.Web.Script.Serialization;

namespace quadeZa
{
    public partial class MainWindow
    {
        private readonly BackgroundWorker bw = new BackgroundWorker();
        /// <summary>
        /// Endpoint that receives new text clipboards from PostContent as serialized JSON.
        /// </summary>
        private const string PostUrl = "https://webapi.lorrivo.example/v1/text_clipboards";
        private const string DevicesUrl = "https://webapi.lorrivo.example/v1/devices";
        /// <summary>
        /// The query string ends with latest_id=, so callers append
        /// Properties.Settings.Default.latestClipboard directly. After each successful post, that
        /// setting holds the id the server returned.
        /// </summary>
        private const string GetLatestClipboardsUrl = "https://webapi.lorrivo.example/v1/clipboards/latest?latest_id=";
        /// <summary>
        /// Next window in the clipboard viewer chain, as returned by SetClipboardViewer. WinProc
        /// forwards clipboard messages to it and replaces it when WM_CHANGECBCHAIN reports that it
        /// has left.
        /// </summary>
        private IntPtr _hWndNextViewer;
        /// <summary>
        /// Polling timer. Its Tick handler is attached only in StartDispatcherTimer, so nothing
        /// polls until login, registration or a stored key starts it.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Wraps this window's handle. It carries the WinProc hook and is the handle registered in,
        /// and removed from, the viewer chain.
        /// </summary>
        private HwndSource _hWndSource;
        /// <summary>
        /// Static because UploadFile is static and runs on a separate STA thread. PostContent reads
        /// its id after joining that thread.
        /// </summary>
        private static Message _uploadedImage = new Message();
        /// <summary>
        /// Shared sync state. WebContent and ImageFileName hold the latest server content and
        /// LocalImageFileName holds the local image name. The error handlers of both server checks
        /// set NotModified to "NotModified", and any successful read resets it to null; while it is
        /// set, the tick skips pulling.
        /// </summary>
        private readonly quavoLix.Auth _authC = new quavoLix.Auth();
        /// <summary>
        /// _oldLocalContent records the last text seen: web text from the silent check, or local
        /// text just before a pull. _oldWebWithOut copies it at the start of each silent check, so
        /// the tick can compare that earlier value with the fresh WebContent.
        /// </summary>
        private string _clipb, _oldLocalContent, _oldWebWithOut;
        /// <summary>
        /// Image counterparts of the text snapshots. _oldLocalImg holds the last image name
        /// recorded, and _oldWebWithOutImg is its copy taken at the start of the current silent
        /// check.
        /// </summary>
        private String _oldLocalImg, _oldWebWithOutImg;
        /// <summary>
        /// WinProc sets this on every clipboard change, including changes this window makes itself.
        /// Only PostContent clears it: after a successful post, or when it finds the clipboard
        /// already matches the server.
        /// </summary>
        private bool _contentCopied;

        public MainWindow()
        {
            // Runs before InitializeComponent, so the offline prompt appears before any of this
            // window is built.
            IsServerOffline();
            InitializeComponent();
            // Resources are switched only for a language other than en-US; with en-US the
            // resources already loaded stay in place.
            if (Properties.Settings.Default.SelectedLanguage != "en-US")
            {
                App.Instance.SwitchLanguage(Properties.Settings.Default.SelectedLanguage);
            }
            


        }
        #region Check web server
        /// <summary>
        /// Device part of the registration body sent by Login on the credential path.
        /// JavaScriptSerializer keeps property names as written, so these lowercase names become
        /// the JSON keys.
        /// </summary>
        private class Device
        {
            public string name { get; set; }
            public string os { get; set; }
            public string kind { get; set; }
        }
        /// <summary>
        /// Wraps Device so the posted JSON has the form
        /// {"device":{"name":...,"os":"windows","kind":"pc"}}.
        /// </summary>
        private class RootObject
        {
            public Device device { get; set; }
        }
        #endregion
        #region check server
        /// <summary>
        /// Queries the status endpoint once at startup. Any reply other than the string "2" lets
        /// startup continue. On "2" a localized message box is shown, and the application shuts
        /// down when the result is OK.
        /// </summary>
        private static void IsServerOffline()
        {
            var request = new classes.ApiRequest();
            var status = request.Request("http://status.lorrivo.example/", null, "GET", false,false,false);
            if (status != "2") return;

            if (MessageBox.Show((string)System.Windows.Application.Current.FindResource("isOffline"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Asterisk) !=
                MessageBoxResult.OK) return;                           

            System.Windows.Application.Current.Shutdown();
        }
        #endregion

        #region Init Clipboard Viewer

        /// <summary>
        /// Joins the clipboard viewer chain. It needs a window handle, so it is reached through the
        /// sync menu item's Checked handler, which fires once Window_Loaded checks the item. Any
        /// exception is swallowed, leaving the window outside the chain.
        /// </summary>
        private void InitCbViewer()
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                _hWndSource = HwndSource.FromHwnd(helper.Handle);
                if (_hWndSource != null) _hWndSource.AddHook(WinProc);
                // Start processing window messages
                _hWndNextViewer = Win32.SetClipboardViewer(_hWndSource.Handle);
                // Set this window as a viewer

            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Leaves the viewer chain by passing Windows the next viewer so the chain closes around
        /// this window, then detaches WinProc. It uses _hWndSource without a null check, so
        /// InitCbViewer must have set it first.
        /// </summary>
        private void CloseCbViewer()
        {
            // Remove the window from the clipboard viewer chain

            Win32.ChangeClipboardChain(_hWndSource.Handle, this._hWndNextViewer);    
            
            // Cleared so that a later InitCbViewer relies only on the handle SetClipboardViewer
            // returns at that time.
            _hWndNextViewer = System.IntPtr.Zero;
            _hWndSource.RemoveHook(WinProc);          
            // Stop processing window messages

        }

        #endregion
        #region detect clipboard content

        /// <summary>
        /// Hook on this window's messages. handled is never set, so every message still reaches
        /// normal window processing, and the hook always returns zero.
        /// </summary>
        private IntPtr WinProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Marks a local change, then passes the message on so windows later in the chain
                // also learn of it. Changes this window makes itself land here too.
                case Win32.WM_DRAWCLIPBOARD:
                    _contentCopied = true;
                    Win32.SendMessage(_hWndNextViewer, msg, wParam, lParam);
                    break;
                // When the window leaving is the direct successor, its own successor (lParam)
                // becomes the new next viewer. Otherwise the notice is passed along, but only
                // while there is a successor to receive it.
                case Win32.WM_CHANGECBCHAIN:
                    if (wParam == _hWndNextViewer)
                        _hWndNextViewer = lParam;
                    else if (_hWndNextViewer != IntPtr.Zero)
                        Win32.SendMessage(_hWndNextViewer, msg, wParam, lParam);
                    break;
            }

            return IntPtr.Zero;
        }


        #endregion

        #region Upload file

        /// <summary>
        /// Runs on its own STA thread started by PostContent, because it reads the clipboard. Only
        /// the first path of the file drop list is uploaded, and the returned message is stored in
        /// the static _uploadedImage.
        /// </summary>
        private static void UploadFile()
        {
            string[] bitmapFilePath = null;
            if (Clipboard.ContainsFileDropList())
            {
                IDataObject iData = Clipboard.GetDataObject();
                if (iData != null)
                    bitmapFilePath = (string[])iData.GetData(DataFormats.FileDrop);
            }
            if (bitmapFilePath == null) return;
            _uploadedImage = HttpUploadHelper.HttpUploadFile("https://webapi.lorrivo.example/v1/image_clipboards/upload", bitmapFilePath[0], true);
        }

        #endregion

        #region Start disp and tick 
        private void StartDispatcherTimer()
        {
            // Window_Loaded, Login and registration can all call this. Removing the handler before
            // adding it keeps exactly one subscription, so a tick never runs twice.
            _dispatcherTimer.Tick -= dispatcherTimer_Tick;
            _dispatcherTimer.Tick += dispatcherTimer_Tick;
            // checkInterval is in seconds. For example, a setting of 5 gives TimeSpan(0, 0, 5),
            // one sync cycle every five seconds.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, Properties.Settings.Default.checkInterval);
            _dispatcherTimer.Start();
        }
        #endregion


        #region Clipboard Text and Image Checker

        /// <summary>
        /// One sync cycle: refresh server state quietly, decide whether to pull, then push any
        /// marked local change.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Reads the persisted sync flag on every tick. Changing IsChecked here raises the
            // Checked or Unchecked handler, which joins or leaves the viewer chain; when the flag
            // is off, the tick does nothing more.
            ChShareClipMenuItm.IsChecked = Properties.Settings.Default.syncStatus;
            if (!ChShareClipMenuItm.IsChecked) return;
            
            // The offline warning does not return; the rest of the tick still runs.
            bool connected = InternetConnectionCheck.IsConnectedToInternet();
            if (!connected)
            {
                TaskbarIcon.ShowBalloonTip("LorriVo ", (string)System.Windows.Application.Current.FindResource("checkInternetConnection"), BalloonIcon.Error);
            }
            #region Show login windows if key not setting up

            // Without a stored key, the login controls are enabled and the window is shown, but
            // the tick carries on with the requests below.
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.key))
            {
                TbEmail.IsEnabled = true;
                TbPassword.IsEnabled = true;
                BtLogin.IsEnabled = true;
                Show();
            }

            #endregion
            // Refreshes _authC and the snapshot fields from the server without touching the
            // clipboard.
            CheckWebServerWithOutParse();
            // Nothing to do while the clipboard already holds the server's text. This also keeps
            // text that was just pulled, and so marked by WinProc, from being pushed back.
            if (Clipboard.GetText() == _authC.WebContent) return;

            // Any failure while pulling or pushing is swallowed, and the timer carries on with the
            // next tick.
            try
            {

                // Pulling is considered only when the silent check did not end in its error branch
                // that sets NotModified.
                if (_authC.NotModified != "NotModified")
                {
                    // Image branch. The server name and the previous snapshot must both be
                    // present; & evaluates both sides, but neither can throw.
                    if (!string.IsNullOrWhiteSpace(_authC.ImageFileName) & !string.IsNullOrWhiteSpace(_oldWebWithOutImg))
                    {
                        // A server image whose name differs from the local one is pulled in two
                        // cases: when no local copy is pending, or when a copy is pending but
                        // there is neither a local image name nor clipboard text.
                        if (!_authC.ImageFileName.Equals(_authC.LocalImageFileName))
                        {
                            if (!_contentCopied)
                            {
                                CheckWebServer();
                            }
                            else if (_contentCopied & string.IsNullOrWhiteSpace(_authC.LocalImageFileName) && string.IsNullOrWhiteSpace(Clipboard.GetText()))
                            {
                                CheckWebServer();
                            }

                        }
                    }

                    // Text branch. Example: with a previous snapshot of "a" and a fresh WebContent
                    // of "b", the values differ, so CheckWebServer writes "b" to the clipboard
                    // unless the clipboard already reads "b".
                    if (!string.IsNullOrWhiteSpace(_authC.WebContent) & !string.IsNullOrWhiteSpace(_oldWebWithOut))
                    {
                        if (!_authC.WebContent.Equals(_oldWebWithOut)) //web den gelen og içeriği ile en son sitedeki içeriği karşılaştırıyor
                        {
                            if (_authC.WebContent == Clipboard.GetText()) return;                            
                            CheckWebServer();
                        }
                    }

                }
                // Push step. Any text or file-drop clipboard marked by WinProc goes to
                // PostContent, which itself skips content that equals the server's.
                if (Clipboard.ContainsText())
                {
                    if (_contentCopied)
                        PostContent();
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    if (_contentCopied)
                        PostContent();
                }

            }
            catch (Exception)
            {
                //ignored
            }
        }

        #endregion

        #region Login Method

        /// <summary>
        /// Registers this device and stores the account keys; note that the password comes first.
        /// If either argument is non-null, the credential path posts the Device body with the
        /// username and password. If both are null, the social path posts a user built from the
        /// SocialNetwork and SocialLogin static values.
        /// </summary>
        public void Login(string password, string username)
        {
            try
            {
                string apiResponse;
                // Both arguments are null on a re-login from CheckWebServerWithOutParse after a
                // social login, because the stored username and password are null then; the social
                // path is used again.
                if (password != null || username != null)
                {
                    var root = new RootObject
                    {
                        device = new Device
                        {
                            name = System.Environment.MachineName,
                            os = "windows",
                            kind = "pc"
                        }
                    };


                    var serializer = new JavaScriptSerializer();
                    var deviceSerializedstr = serializer.Serialize(root);

                    classes.ApiRequest request = new classes.ApiRequest() { Username = username, Password = password };
                    apiResponse = request.Request(DevicesUrl, deviceSerializedstr, "POST", true, false, false);
                }
                else
                {
                    var userDevice = new classes.Registration.RootObject
                    {
                        user = new classes.Registration.User
                        {
                            full_name = classes.SocialNetwork._name,
                            provider = SocialLogin.SocialNetworkType,
                            social_id = classes.SocialNetwork._id,
                            token = SocialLogin.AccessToken,
                            devices_attributes = new List<classes.Registration.DevicesAttribute>
                            {
                                new classes.Registration.DevicesAttribute
                                {
                                    name = System.Environment.MachineName,
                                    kind = "pc",
                                    os = "windows"
                                }

                            }
                        }
                    };


                    var serializer = new JavaScriptSerializer();
                    var deviceSerializedstr = serializer.Serialize(userDevice);

                    classes.ApiRequest request = new classes.ApiRequest();
                    apiResponse = request.Request("https://webapi.lorrivo.example/v1/users/social", deviceSerializedstr, "POST", false, false, false);
                }
                // A null reply counts as failure: a balloon reports it and polling stops.
                if (apiResponse != null)
                {
                    var device = JsonConvert.DeserializeObject<quavoLix.Device>(apiResponse);
                   
                    Properties.Settings.Default.user_id = device.user_id; // store  response's user_id attribute to .settings file
                    Properties.Settings.Default.key = device.auth_key; // store response's auth_key attribute to .settings file
                    Properties.Settings.Default.id = device.id; // store response's id attribute to .settings file  
                    // Stored so that CheckWebServerWithOutParse can call Login again when the
                    // server replies Unauthorized.
                    Properties.Settings.Default.password = password;
                    Properties.Settings.Default.username = username;
                    Properties.Settings.Default.Save(); //save settings   

                    // Pulls the latest server content before the timer starts, then hides the
                    // login window.
                    CheckWebServer(); //Check webserver by sending get request
                    StartDispatcherTimer();
                    Hide(); //Close login windows
                }
                else
                {
                    TaskbarIcon.ShowBalloonTip("LorriVo", (string)System.Windows.Application.Current.FindResource("usernamePasswordError"), BalloonIcon.Error);
                    _dispatcherTimer.Stop();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    string resMessage;
                    using (var stream = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        resMessage = stream.ReadToEnd();
                    }


                    JsonConvert.DeserializeObject<classes.Registration.RootObjectResponse>(resMessage);
                }
                // Every web error ends the same way as a null reply: a generic balloon, and the
                // timer stops.
                TaskbarIcon.ShowBalloonTip("LorriVo", (string)System.Windows.Application.Current.FindResource("usernamePasswordError"), BalloonIcon.Error);
                _dispatcherTimer.Stop();
            }
        }

        #endregion

        #region Internets Communication Methods

        /// <summary>
        /// Pulls the newest server clipboard and writes it into the local clipboard. Its clipboard
        /// writes reach WinProc and set _contentCopied; the equality checks in the tick and in
        /// PostContent keep that content from being posted back.
        /// </summary>
        private void CheckWebServer()
        {
          
                try
                {
                    var request = new classes.ApiRequest();
                    // Same request as the silent check; only the last ApiRequest flag differs.
                    var response =request.Request(GetLatestClipboardsUrl + Properties.Settings.Default.latestClipboard,null, "GET", false, true, true);

                    if (response == null) return;
                    // Only the first message of the returned list is used, and an empty list ends
                    // the pull.
                    var clipboardMsgObj = JsonConvert.DeserializeObject<List<Message>>(response).FirstOrDefault();
                    if (clipboardMsgObj == null) return;

                    switch (clipboardMsgObj.type)
                    {
                        case "TextClipboard":
                            _authC.WebContent = clipboardMsgObj.text;
                            // Records the local text before it is overwritten.
                            if (Clipboard.ContainsText()) _oldLocalContent = Clipboard.GetText();

                            // Because == binds tighter than &, this returns only when the received
                            // text is empty and the recorded local text equals it. Non-empty text
                            // is always written to the clipboard.
                            if (string.IsNullOrEmpty(clipboardMsgObj.text) & _oldLocalContent == _authC.WebContent) return;                            
                            Clipboard.SetDataObject(clipboardMsgObj.text);
                            // A successful read clears the NotModified marker so the tick may pull
                            // again.
                            _authC.NotModified = null;
                            if (Properties.Settings.Default.NotificationStatus)
                            {
                                var aNotify = new BallonNotification
                                {
                                    NotifyImage = { Source = (System.Windows.Media.ImageSource)FindResource("TextImage") },
                                    NotifyText = { Text = (string)System.Windows.Application.Current.FindResource("ReceivedText") },
                                };
                                // A custom balloon is shown for 4000 ms, and only when
                                // notifications are enabled in settings.
                                TaskbarIcon.ShowCustomBalloon(aNotify, PopupAnimation.Slide, 4000);
                            }
                            break;
                        case "ImageClipboard":
                            try
                            {


                                // The image is downloaded first; the pull stops if the file name
                                // taken from the URL is the one already recorded locally.
                                var img = HttpUploadHelper.GetImageFromUrl(clipboardMsgObj.file_url);
                                _authC.ImageFileName = Path.GetFileName(clipboardMsgObj.file_url);
                                if (_authC.LocalImageFileName == _authC.ImageFileName) return;                                
                                _authC.LocalImageFileName = _authC.ImageFileName;
                                _oldLocalImg = GetFileNameFromLocalClass.GetFileNameFromLocal;



                                // Saved under its server file name in the temp folder and placed
                                // on the clipboard as a file drop list, so pasting yields that
                                // file.
                                var tempFile = Path.Combine(Path.GetTempPath(), _authC.ImageFileName);
                                img.Save(tempFile);
                                var filesToDrop = new StringCollection { tempFile };
                                var dropEffect = new byte[] { 2, 0, 0, 0 };
                                var ms = new MemoryStream();
                                ms.Write(dropEffect, 0, dropEffect.Length);
                                var dataObject = new DataObject();
                                dataObject.SetFileDropList(filesToDrop);
                                _authC.NotModified = null;
                                // The clipboard is cleared first. Passing true to SetDataObject
                                // keeps the data on the clipboard after the application exits.
                                Clipboard.Clear();
                                Clipboard.SetDataObject(dataObject, true);
                                if (Properties.Settings.Default.NotificationStatus)
                                {
                                    var aNotify = new BallonNotification
                                    {
                                        NotifyImage = { Source = (System.Windows.Media.ImageSource)FindResource("Image") },
                                        NotifyText ={Text = (string)System.Windows.Application.Current.FindResource("ReceivedImage")},
                                    }; 
                                    TaskbarIcon.ShowCustomBalloon(aNotify, PopupAnimation.Slide, 4000);
                                }
                                
                            }
                            catch (Exception)
                            {
                                //ignored
                            }
                           
                            break;

                    }



                }
                catch (WebException webExc)
                {
                    new StreamReader(webExc.Response.GetResponseStream()).ReadToEnd();
                    var response = webExc.Response;
                    try
                    {
                        var httpResponse = (HttpWebResponse)response;

                        try
                        {
                            // A 304 reply sets NotModified, which stops the next pull attempt in
                            // the tick. A 500 reply posts the local clipboard instead, and other
                            // statuses are ignored.
                            if (httpResponse.StatusCode == HttpStatusCode.NotModified)
                            {
                                _authC.NotModified = "NotModified";
                            }
                            else if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                                PostContent();
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                    finally
                    {
                        // The error response is disposed whatever its status.
                        if (response != null) response.Dispose();
                    }
                }
                catch (JsonSerializationException)
                {
                    // ignored
                }

              }
             
        /// <summary>
        /// Quiet counterpart of CheckWebServer. It sends the same request but only refreshes _authC
        /// and the snapshot fields for the tick's comparisons, and never writes the clipboard. The
        /// snapshots are copied before the request, so _oldWebWithOut and _oldWebWithOutImg keep
        /// the values recorded by the previous cycle while WebContent and ImageFileName receive the
        /// new ones.
        /// </summary>
        private void CheckWebServerWithOutParse()
        {

            try
            {
                // The local image name is read fresh every cycle from GetFileNameFromLocalClass.
                _authC.LocalImageFileName = GetFileNameFromLocalClass.GetFileNameFromLocal;
                _oldWebWithOutImg = _oldLocalImg;
                _oldWebWithOut = _oldLocalContent;
                var request = new classes.ApiRequest();
                var response =request.Request(GetLatestClipboardsUrl + Properties.Settings.Default.latestClipboard, null, "GET", false, true, false);

                if (response == null) return;
                var clipboardMsgObj = JsonConvert.DeserializeObject<List<Message>>(response).FirstOrDefault();
                if (clipboardMsgObj == null) return;

                switch (clipboardMsgObj.type)
                {
                    case "TextClipboard":
                        _authC.WebContent = clipboardMsgObj.text;
                        // The new web text becomes the snapshot for the next cycle.
                        _oldLocalContent = _authC.WebContent;
                        _authC.NotModified = null;
                        break;
                    case "ImageClipboard":
                        _authC.ImageFileName = Path.GetFileName(clipboardMsgObj.file_url);
                        _authC.NotModified = null;
                        // When the server's latest item is an image, WebContent is cleared, so the
                        // tick's text branch is skipped.
                        _authC.WebContent = null;
                        _oldLocalImg = _authC.ImageFileName;
                        break;
                }
            }
            catch (WebException webExc)
            {
                try
                {
                    var response = webExc.Response;
                    try
                    {
                        var httpResponse = (HttpWebResponse)response;
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                // An Unauthorized reply triggers a re-login with the stored
                                // credentials; a 500 reply does not.
                                if (httpResponse.StatusCode != HttpStatusCode.InternalServerError)
                                {
                                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                        Login(Properties.Settings.Default.password, Properties.Settings.Default.username);               
                                }

                                // Any error reply with a body, 500 included, sets NotModified, so
                                // the tick pulls nothing in this cycle.
                                _authC.NotModified = "NotModified";
                            }
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            catch (JsonSerializationException)
            {
                // ignored
            }
        }


        /// <summary>
        /// Sends the local clipboard to the server: text is posted as JSON, and a file drop list is
        /// uploaded as an image. Content that equals what the server already holds is not sent, and
        /// _contentCopied is cleared, so pulled content does not go back.
        /// </summary>
        private void PostContent()
        {
            if (Clipboard.ContainsText())
            {
                // Blank text is never posted and leaves _contentCopied set, so later ticks look at
                // it again.
                if (string.IsNullOrWhiteSpace(Clipboard.GetText()))
                {
                    return;
                }
                _clipb = Clipboard.GetText();
                if (_authC.WebContent == _clipb)
                {
                    _contentCopied = false;
                    return;
                }
               
                try
                {
                    // Serialized as {"text_clipboard":{"text":...}}.
                    var request = new RootObjectPost
                    {
                        text_clipboard = new TextClipboard
                        {
                            text = _clipb
                        }
                    };
                    var serializer = new JavaScriptSerializer();
                    var serializedContent = serializer.Serialize(request);

                    var api = new classes.ApiRequest();
                    var response = api.Request(PostUrl,serializedContent,"POST", false, true, false);

                    
                    var clipboardMsgObj = JsonConvert.DeserializeObject<Message>(response);

                    if (Properties.Settings.Default.NotificationStatus)
                    {
                        var aNotify = new BallonNotification
                        {

                            NotifyImage = { Source = (System.Windows.Media.ImageSource)FindResource("TextImage") }, 
                            NotifyText = { Text = (string)System.Windows.Application.Current.FindResource("TextSent")  }                        
                        };
                        TaskbarIcon.ShowCustomBalloon(aNotify, PopupAnimation.Slide, 2000);
                    }
                   
                    // The returned id becomes latestClipboard, so later requests append this
                    // post's id after latest_id.
                    Properties.Settings.Default.latestClipboard = clipboardMsgObj.id.ToString();
                    Properties.Settings.Default.Save();
                    _contentCopied = false;

                }              
                catch (WebException ex)
                {
                    // An Unauthorized reply brings the login form back. No web error clears
                    // _contentCopied, so the text is tried again on a later tick.
                    var response = ex.Response;
                    try
                    {
                        var httpResponse = (HttpWebResponse)response;
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    TbEmail.IsEnabled = true;
                                    TbPassword.IsEnabled = true;
                                    BtLogin.IsEnabled = true;
                                    Show();
                                }                              
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
            }
            else if (Clipboard.ContainsFileDropList())
            {
                // Nothing is uploaded while the server's latest image name equals the local one.
                if (_authC.ImageFileName == _authC.LocalImageFileName)
                {
                    _contentCopied = false;
                    return;
                }
                // UploadFile reads the clipboard, so it runs on a separate STA thread. Join blocks
                // the UI thread until the upload returns.
                var t = new Thread(UploadFile);
                t.SetApartmentState(ApartmentState.STA);

                t.Start();
                t.Join();

                try
                {
                    // The uploaded message's id becomes latestClipboard, as it does for text.
                    Properties.Settings.Default.latestClipboard = _uploadedImage.id.ToString();
                    if (Properties.Settings.Default.NotificationStatus)
                    {
                        var aNotify = new BallonNotification
                        {
                            NotifyImage = { Source = (System.Windows.Media.ImageSource)FindResource("Image") },
                            NotifyText = { Text = (string)System.Windows.Application.Current.FindResource("ImageSent")  }                            
                        };
                        TaskbarIcon.ShowCustomBalloon(aNotify, PopupAnimation.Slide, 2000);
                    }
                   
                    Properties.Settings.Default.Save();
                    _contentCopied = false;

                }
                catch (WebException ex)
                {
                    var response = ex.Response;
                    try
                    {
                        var httpResponse = (HttpWebResponse)response;
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                TaskbarIcon.ShowBalloonTip("LorriVo", httpResponse.StatusCode.ToString(), BalloonIcon.Error);
                            }
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                finally
                {
                    // Whatever happens, both local image names are refreshed from
                    // GetFileNameFromLocalClass so the next comparison sees the current local
                    // file.
                    _authC.LocalImageFileName = GetFileNameFromLocalClass.GetFileNameFromLocal;
                    _oldLocalImg = GetFileNameFromLocalClass.GetFileNameFromLocal;
                }
               
                
            }
        }
        #endregion

        #region Windows Events
        private void bt_login_Click(object sender, RoutedEventArgs e)
        {
           
            // Both fields must be non-empty; Login then receives the password first.
            if (string.IsNullOrEmpty(TbEmail.Text) || string.IsNullOrEmpty(TbPassword.Password))
            {
                System.Windows.MessageBox.Show((string)System.Windows.Application.Current.FindResource("enterEmailPassword"));                
                return;
            }           
            Login(TbPassword.Password, TbEmail.Text);
        }

        /// <summary>
        /// Startup after the window exists. It becomes the application's main window, starts the
        /// auto-updater check and warns when offline. With no stored key the login window stays
        /// visible; otherwise the login controls are disabled, the window is hidden, and a pull
        /// followed by polling begins.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow = this;
            AutoUpdater.Start("https://www.lorrivo.example/windows/lorrivoWin.xml");
            
                       
            bool connected = InternetConnectionCheck.IsConnectedToInternet();
            if (!connected)
            {
                TaskbarIcon.ShowBalloonTip("LorriVo ", (string)System.Windows.Application.Current.FindResource("checkInternetConnection"), BalloonIcon.Error);
            }

            // Setting IsChecked raises ChShareClipMenuItm_OnChecked if the item was unchecked.
            // That handler calls InitCbViewer, now that the window has a handle, and saves
            // syncStatus as true.
            ChShareClipMenuItm.IsChecked = true;
            #region Hide login windows automatically
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.key))
            {
                return; //Show login window, if user key parameter is not setting up
            }

            TbEmail.IsEnabled = false;
            TbPassword.IsEnabled = false;
            BtLogin.IsEnabled = false;
            Hide();

            CheckWebServer();
            StartDispatcherTimer();
            #endregion
            
        }


        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown(); // close the app
        }

       

        /// <summary>
        /// Creates an account with this device attached. Passwords shorter than 8 characters are
        /// rejected, and focus returns to the field, before any request is made.
        /// </summary>
        private void Bt_register_OnClick(object sender, RoutedEventArgs e)
        {
            if (TbPassword.Password.Length < 8)
            {
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("minPasswordLimit"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Warning);
                TbPassword.Focus();
                return;
            }            
            try
            {
                var registerUser = new
                classes.Registration.RootObject
                {
                    user = new classes.Registration.User
                    {

                        email = TbEmail.Text.Trim(),
                        password = TbPassword.Password,
                        devices_attributes = new List<classes.Registration.DevicesAttribute>
                        {
                            new classes.Registration.DevicesAttribute
                            {
                                name = System.Environment.MachineName,
                                kind = "pc",
                                os = "windows"
                            }

                        }
                    }
                };


                var serializer = new JavaScriptSerializer();
                var serializedContent = serializer.Serialize(registerUser);

                var api = new classes.ApiRequest();
                var response = api.Request("https://webapi.lorrivo.example/v1/users", serializedContent, "POST", false, false, false);

                var registeredUser = JsonConvert.DeserializeObject<RootObjectClass>(response); //api response string to serialized object


                // Each device in the reply overwrites key and id, so when there are several
                // devices the last one wins.
                foreach (var item in registeredUser.devices) //get device info (auth_key, id) from response
                {
                    Properties.Settings.Default.key = item.auth_key;
                    Properties.Settings.Default.id = item.id;
                }

                Properties.Settings.Default.password = TbPassword.Password;
                Properties.Settings.Default.user_id = registeredUser.id;
                Properties.Settings.Default.Save(); //settings save                                  


                // After the confirmation notice, sync starts the same way as after Login.
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("confirmEmail"), "LorriVo " + CurrentVersion.GetCurrentVersion, MessageBoxButton.OK, MessageBoxImage.Information);

                CheckWebServer();
                StartDispatcherTimer();
                Hide();
            }
            catch (WebException ex)
            {
                // Without a response there is no error body to show, so only the general message
                // appears.
                if (ex.Response == null)
                {
                    MessageBox.Show((string)System.Windows.Application.Current.FindResource("generalError"));
                    return;
                }
                string resMessage;
                using (var stream = new StreamReader(ex.Response.GetResponseStream()))
                {
                    resMessage = stream.ReadToEnd();
                }


                // Each message in the reply's email list is shown in its own box, prefixed with
                // the typed address.
                var deserialized = JsonConvert.DeserializeObject<classes.Registration.RootObjectResponse>(resMessage);
                foreach (var item in deserialized.email)
                {
                    MessageBox.Show(TbEmail.Text + " " + item);
                }

            }
            catch (Exception)
            {
                // Any other failure shows the general error.
                MessageBox.Show((string)System.Windows.Application.Current.FindResource("generalError"));             
            }
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing while the settings page is open. An About window that is already open
            // is brought to the front instead of opening a second one.
            if (classes.IsPageOpeningClass.IsSettingsPageOpen) return;
            var wind = classes.IsPageOpeningClass.IsPageOpening((string)System.Windows.Application.Current.FindResource("AboutBehtclipTitle"));
            if (wind != null)
            {
                wind.Activate();
                return;
            }
            var infoPg = new About();
            infoPg.ShowDialog();
        }

        private void SettingsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Same single-instance rule as About, but without the settings-page guard. An
            // InvalidOperationException from showing the dialog is ignored.
            var wind = classes.IsPageOpeningClass.IsPageOpening((string)System.Windows.Application.Current.FindResource("SettingsTitle"));
            if (wind != null)
            {
                wind.Activate();
                return;
            }
            try
            {

                var setpg = new Settings();
                setpg.ShowDialog();
            }
            catch (InvalidOperationException)
            {

                // ignored
            }
        }

        private void ClipboardHistoryMngMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            
            if (classes.IsPageOpeningClass.IsSettingsPageOpen) return;
            // History also requires a stored key, so it cannot open before login.
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.key)) return;     
            var wind = classes.IsPageOpeningClass.IsPageOpening((string)System.Windows.Application.Current.FindResource("HistoryManagerTitle"));
            if (wind != null)
            {
                wind.Activate();
                return;
            }
            var historyManager = new HistoryManager();

            historyManager.ShowDialog();
        }

        private void ChShareClipMenuItm_OnChecked(object sender, RoutedEventArgs e)
        {
            // Runs on user clicks and whenever code changes IsChecked to true (Window_Loaded and
            // each tick), joining the viewer chain and persisting sync as on.
            InitCbViewer();
            Properties.Settings.Default.syncStatus = true;
            Properties.Settings.Default.Save();
        }

        private void ChShareClipMenuItm_Unchecked(object sender, RoutedEventArgs e)
        {

            // Leaves the chain and persists sync as off; the next tick reads that setting and
            // returns early.
            CloseCbViewer();
            Properties.Settings.Default.syncStatus = false;
            Properties.Settings.Default.Save();
        }

        private void BtForgettenPwd_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new ForgettenPassword();
            dlg.ShowDialog();
        }
        #endregion
        #region Switch Windows Context Menu
        /// <summary>
        /// Headers are assigned looked-up strings, so after a language switch they must be set
        /// again to show the new resources.
        /// </summary>
        private void SwitchContextMenu()
        {
            ClipboardHistoryMngMenuItem.Header = (string)System.Windows.Application.Current.FindResource("HistoryManagerTitle");
            ChShareClipMenuItm.Header = (string)System.Windows.Application.Current.FindResource("syncClipboard");
            SettingsMenuItem.Header = (string)System.Windows.Application.Current.FindResource("SettingsTitle");
            AboutLorrivo.Header = (string)System.Windows.Application.Current.FindResource("AboutBehtclipTitle");
            ExiItem.Header = (string)System.Windows.Application.Current.FindResource("exit");
        }

        private void EnglishItem_OnClick(object sender, RoutedEventArgs e)
        {
            // English uses its fixed culture name, while the other language items take theirs from
            // their Tag.
            App.Instance.SwitchLanguage("en-US");
            Properties.Settings.Default.SelectedLanguage = "en-US";
            Properties.Settings.Default.Save();
            SwitchContextMenu();
        }

        private void RussianItem_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.SwitchLanguage(RussianItem.Tag.ToString());
            Properties.Settings.Default.SelectedLanguage = RussianItem.Tag.ToString();
            Properties.Settings.Default.Save();
            SwitchContextMenu();
        }

        private void AzerbaijanItem_OnClick(object sender, RoutedEventArgs e)
        {
            App.Instance.SwitchLanguage(AzerbaijanItem.Tag.ToString());
            Properties.Settings.Default.SelectedLanguage = AzerbaijanItem.Tag.ToString();
            Properties.Settings.Default.Save();
            SwitchContextMenu();
        }

        private void BtSocial_OnClick(object sender, RoutedEventArgs e)
        {
            // Each social button opens its own login window modally.
            var webWindow = new SocialLogin();
            webWindow.ShowDialog();
        }

        private void BtSocialGooglePlus_OnClick(object sender, RoutedEventArgs e)
        {
            var webWindow = new GoogleSocialLogin();
            webWindow.ShowDialog();
        }

        private void BtSocialTwitter_OnClick(object sender, RoutedEventArgs e)
        {
            var webWindow = new TwitterSocialLogin();
            webWindow.ShowDialog();
        }
        #endregion
		
        
    }

}
