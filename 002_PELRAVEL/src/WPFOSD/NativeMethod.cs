using System;
using System.Runtime.InteropServices;

namespace WPFOSD
{
    /// <summary>
    /// user32 calls with which a second SCM finds the first one's window and signals it.
    /// </summary>
    public static class NativeMethod
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(int hWnd, int Msg, int wParam, int lParam);
    }
}
