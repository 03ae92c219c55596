/*
 * Declarations for the user32 clipboard viewer chain. SetClipboardViewer adds a window and returns
 * the next one in the chain. WM_DRAWCLIPBOARD arrives on each clipboard change and
 * WM_CHANGECBCHAIN when the chain changes, SendMessage passes them on, and ChangeClipboardChain
 * takes a window out.
 */
using System;
using System.Runtime.InteropServices;

namespace quadeZa.classes
{
    static class Win32
    {
        public const int WM_DRAWCLIPBOARD = 0x0308;
        public const int WM_CHANGECBCHAIN = 0x030D;

        [DllImport("user32.dll")]
        public static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

        [DllImport("user32.dll")]
        public static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
