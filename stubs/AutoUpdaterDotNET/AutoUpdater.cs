// Stand-in for the AutoUpdater.NET package, which no registry serves here: only the Start(url)
// that LorriVo calls. It reads the update XML (item/version, item/url) off the UI thread and,
// when that version is newer than the running program's, asks the user and opens the download.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string appCastUrl)
        {
            var program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var installed = program.GetName();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var document = new XmlDocument();
                    document.Load(appCastUrl);
                    var version = new Version(document.SelectSingleNode("item/version").InnerText.Trim());
                    var downloadUrl = document.SelectSingleNode("item/url").InnerText.Trim();
                    if (version <= installed.Version) return;
                    if (MessageBox.Show(installed.Name + " " + version + " is available. Download it now?", installed.Name,
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        Process.Start(downloadUrl);
                    }
                }
                catch (Exception)
                {
                    // no update information: the program goes on as it is
                }
            });
        }
    }
}
