/*
 * Starts the WPF application as a single instance guarded by a named mutex, and can first upload a
 * file passed on the command line. It also decides which localization resource dictionary is
 * merged into the application resources. The constructor publishes the instance and the install
 * folder through static fields. It then loads the en-US dictionary and, over it, the current
 * culture's dictionary. SwitchLanguage later swaps that same merged slot and raises
 * LanguageChangedEvent so listeners can refresh.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using quadeZa.classes;
using quavoLix;
using RestSharp;

namespace quadeZa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Named mutex shared by every process; Main waits up to three seconds for it and exits if
        /// another instance still holds it.
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(false, @"21a1edfa-7382-41e5-ab56-9b1841ed2078");

        /// <summary>
        /// Set in the constructor so other windows can reach SwitchLanguage through App.Instance.
        /// </summary>
        public static App Instance;
        /// <summary>
        /// Folder of the executing assembly; each language's dictionary is looked up in a subfolder
        /// named after the culture.
        /// </summary>
        public static string Directory;

        /// <summary>
        /// Raised only after the thread culture and the merged dictionary have both been replaced.
        /// </summary>
        public event EventHandler LanguageChangedEvent;

        public App()
        {
            Instance = this;

            Directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Loaded first, en-US stays when the current culture has no file; when the culture's
            // file exists it takes the same tagged slot rather than being added beside it.
            SetLanguageResourceDictionary(GetLocXAMLFilePath("en-US"));
            SetLanguageResourceDictionary(GetLocXAMLFilePath(CultureInfo.CurrentCulture.Name));
        }

        public void SwitchLanguage(string inFiveCharLang)
        {
            // Asking for the already active culture name does nothing: no reload and no event.
            if (CultureInfo.CurrentCulture.Name.Equals(inFiveCharLang))
                return;
            // An unknown culture name makes the CultureInfo constructor throw before anything is
            // changed.
            var culture = new CultureInfo(inFiveCharLang);
            // Only the calling thread's culture is set here.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            SetLanguageResourceDictionary(GetLocXAMLFilePath(inFiveCharLang));
            if (LanguageChangedEvent != null) LanguageChangedEvent.Invoke(this, new EventArgs());
        }

        private string GetLocXAMLFilePath(string inFiveCharLang)
        {
            // For example, "de-DE" gives <Directory>\de-DE\LocalizationDictionary.de-DE.xaml.
            string locFile = "LocalizationDictionary." + inFiveCharLang + ".xaml";
            return Path.Combine(App.Directory, inFiveCharLang, locFile);
        }

        private void SetLanguageResourceDictionary(string inFile)
        {
            // A missing file is ignored, so the dictionary already merged stays in effect.
            if (File.Exists(inFile))
            {
                var loc = new ResourceDictionary { Source = new Uri(inFile) };
                int locDictonaryIndex = -1;
                for (int i = 0; i < Resources.MergedDictionaries.Count; i++)
                {
                    ResourceDictionary rd = Resources.MergedDictionaries[i];
                    // A merged dictionary counts as the language slot when its
                    // ResourceDictionaryName value starts with "Loc-"; the first such dictionary
                    // is used.
                    if (rd.Contains("ResourceDictionaryName") && rd["ResourceDictionaryName"].ToString().StartsWith("Loc-"))
                    {
                        locDictonaryIndex = i;
                        break;
                    }
                }

                // With no tagged dictionary the new one is appended; otherwise it replaces the old
                // one in place, keeping one language dictionary at a time.
                if (locDictonaryIndex == -1)
                {
                    Resources.MergedDictionaries.Add(loc);
                }
                else
                {
                    Resources.MergedDictionaries[locDictonaryIndex] = loc;
                }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {

            // The upload runs before the mutex check, so it happens even while another instance is
            // running.
            if (args.Count() > 0)
                SendToLorriVo(args[0]);

            // A false result means the mutex was not obtained within three seconds; this process
            // exits without showing a window.
            if (!Mutex.WaitOne(TimeSpan.FromSeconds(3), false))
                return;

            var app = new App();
            var mainWindow = new MainWindow();
            app.Run(mainWindow);
            // Run blocks until the application shuts down, so the release happens on the same
            // thread that acquired the mutex.
            Mutex.ReleaseMutex();




        }

        /// <summary>
        /// When the upload returns a Message, shows a check mark with the file name and then kills
        /// the process, so Main never goes on. A null result returns and startup continues
        /// normally. Any exception also kills the process, without a message.
        /// </summary>
        private static void SendToLorriVo(string filePath)
        {
            try
            {

                Message message = HttpUploadHelper.HttpUploadFile("https://webapi.clipsync.example/v1/image_clipboards/upload", filePath,true);

                if (message != null)
                {
                    MessageBox.Show("✓ " + Path.GetFileName(filePath), "LorriVo ", MessageBoxButton.OK, MessageBoxImage.Information);
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception)
            {
                Process.GetCurrentProcess().Kill();
            }

        }
    }
}
