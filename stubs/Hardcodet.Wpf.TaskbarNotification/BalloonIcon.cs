// Stand-in for the Hardcodet.Wpf.TaskbarNotification package, which no registry serves here.
// H.NotifyIcon.Wpf maps the XAML namespace http://www.hardcodet.net/taskbar to its own TaskbarIcon;
// this file adds only what LorriVo calls and H.NotifyIcon lacks, and hands the work on to it.
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None = NotificationIcon.None,
        Info = NotificationIcon.Info,
        Warning = NotificationIcon.Warning,
        Error = NotificationIcon.Error
    }

    public static class TaskbarIconExtensions
    {
        public static void ShowBalloonTip(this TaskbarIcon taskbarIcon, string title, string message, BalloonIcon symbol)
        {
            taskbarIcon.ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
