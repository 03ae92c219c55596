/*
 * Shows the About window: the constructor loads its XAML and fills VersionText from
 * CurrentVersion.GetCurrentVersion, and the OK button closes the window.
 */
using System.Windows;
using quadeZa.classes;

namespace quadeZa.Windows
{
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            VersionText.Text = CurrentVersion.GetCurrentVersion;
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
