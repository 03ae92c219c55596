/*
 * Looks through the application's open windows: for the first whose Title equals the given text
 * exactly (null if none), and for whether any Settings window is open.
 */
using System.Linq;
using System.Windows;

namespace quadeZa.classes
{
    static class IsPageOpeningClass
    {
        public static Window IsPageOpening(string title)
        {
            return Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window.Title == title);
        }

        public static bool IsSettingsPageOpen
        {
            get { return Application.Current.Windows.OfType<Windows.Settings>().Any(); }
        }
    }
}
