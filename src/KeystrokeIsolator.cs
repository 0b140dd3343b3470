using System;
using System.Windows;
using System.Windows.Interop;

namespace KeystrokeIsolator
{
    /// <summary>
    /// A modeless WPF window whose keystrokes stay with it. Visual Studio pre-translates the keys of
    /// every window on its thread into its own commands; while this window is active, the keys sent
    /// to it are dispatched to it directly and marked handled, so Visual Studio never sees them.
    /// </summary>
    public class KeystrokeIsolatedModelessWindow : Window
    {
        private const int WM_KEYFIRST = 0x0100;
        private const int WM_KEYLAST = 0x0109;

        public KeystrokeIsolatedModelessWindow()
        {
            Activated += (sender, e) => ComponentDispatcher.ThreadFilterMessage += FilterMessage;
            Deactivated += (sender, e) => ComponentDispatcher.ThreadFilterMessage -= FilterMessage;
            Closed += (sender, e) => ComponentDispatcher.ThreadFilterMessage -= FilterMessage;
        }

        private void FilterMessage(ref MSG msg, ref bool handled)
        {
            if (handled || msg.message < WM_KEYFIRST || msg.message > WM_KEYLAST)
                return;
            IntPtr window = new WindowInteropHelper(this).Handle;
            if (msg.hwnd != window && !IsChild(window, msg.hwnd))
                return;
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
            handled = true;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpmsg);
    }
}
