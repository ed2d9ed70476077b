using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.Utilities
{
    class WindowForeground
    {
        const int VK_LCONTROL = 0xA2;

        const int EXTENDEDKEY = 0x0001;
        const int KEYUP = 0x0002;       //Release the key

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags,
            int dwExtraInfo);


        /// <summary>
        /// This function is used to bring the window on top.
        /// </summary>
        /// <param name="winForm"></param>
        /// <returns>true if the window already was the foreground window, otherwise false</returns>
        public static bool BringToFront(Form winForm)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Enter into BringToFront", DebugLog.IndentType.None);
            // Returns true only when the form is already the foreground window; nothing else is
            // done in that case.
            try
            {
                if (GetForegroundWindow() == winForm.Handle) return true;
            }
            // No user32 (Mono): the Form calls below still raise the window.
            catch (TypeLoadException) { }
            // A minimized form is left as it is, and the method returns false without trying to
            // raise it.
            if (winForm.WindowState != FormWindowState.Minimized)
            {
                winForm.Show();
                winForm.Focus();
                winForm.Activate();
                // A key press and release is simulated first, so that this process counts as
                // having received the last input, which Windows requires before it lets
                // SetForegroundWindow take effect.
                try
                {
                    keybd_event(VK_LCONTROL, 0x45,
                    EXTENDEDKEY, 0);
                    keybd_event(VK_LCONTROL, 0x45,
                    EXTENDEDKEY | KEYUP, 0);
                    SetForegroundWindow(winForm.Handle);
                }
                catch (TypeLoadException) { }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("BringToFront Executed", DebugLog.IndentType.None);
            }
            // False is returned even after the form has been raised, because it was not the
            // foreground window on entry.
            return false;
        }
    }
}
