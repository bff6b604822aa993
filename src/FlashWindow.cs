/*
 * Makes a form's title bar and taskbar button flash a given number of times by filling a
 * FLASHWINFO and passing it to the Win32 FlashWindowEx call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace bm95chat
{
    public static class FlashWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        private const uint FLASHW_ALL = 3; // мигают заголовок и кнопка на панели задач

        [DllImport("user32")]
        private static extern int FlashWindowEx(ref FLASHWINFO pwfi);

        public static bool Flash(Form form, uint count)
        {
            FLASHWINFO fi = new FLASHWINFO();
            // cbSize must hold the structure's own marshalled size so the API knows which layout
            // it received.
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            fi.hwnd = form.Handle;
            fi.dwFlags = FLASHW_ALL;
            fi.uCount = count;
            fi.dwTimeout = 0;
            return FlashWindowEx(ref fi) != 0;
        }
    }
}
