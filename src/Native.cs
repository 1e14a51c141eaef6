using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaldaRia
{
    // The Win32 calls the window chrome needs.
    internal static class Native
    {
        private const int SpiGetClientAreaAnimation = 0x1042;
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
        private static extern bool SystemParametersInfo(int action, int param, ref int value, int update);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Read on every use, so turning animations off in Windows takes effect at once.
        public static bool Animations
        {
            get
            {
                int on = 1;
                SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref on, 0);
                return on != 0;
            }
        }

        // Hands the mouse to Windows as if the caption bar of the control's form were pressed,
        // which starts a native move of the window.
        public static void Drag(Control control)
        {
            Form form = control.FindForm();
            if (form == null) return;
            ReleaseCapture();
            SendMessage(form.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }
    }
}
