/*
 * Starts the program: a named mutex allows one instance per session, and a later launch broadcasts
 * a registered window message and exits at once. The first instance declares DPI awareness, sets
 * up Windows Forms rendering and runs the board with a folder under local application data,
 * showing any exception in a message box. The mutex stays held until the board closes, because
 * Application.Run sits inside its using block.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Sada
{
    internal static class Program
    {
        // DPI awareness is declared at runtime.
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();

        // One instance only — but a second launch must bring the running window forward, not vanish
        // quietly: a user tapping the shortcut twice must not look broken.
        // Public so the board can recognise the request for its window.
        public static int ShowMessage = RegisterWindowMessage("Sada.AudioPads.Show.013d8f21");
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string s);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int message, IntPtr w, IntPtr l);

        [STAThread]
        private static void Main()
        {
            bool owner;
            // The "Local\" prefix scopes the mutex to the current session; owner is false when
            // another process already created it.
            using (var guard = new System.Threading.Mutex(true, "Local\\Sada_AudioPads_013d8f21", out owner))
            {
                if (!owner)
                {
                    // HWND_BROADCAST: the running instance's window picks the message up and shows itself.
                    PostMessage((IntPtr)0xFFFF, ShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A failure while building or running the board is reported rather than lost.
                try
                {
                    Application.Run(new Board(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SadaPads"), false));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذّر تشغيل صدى.\n" + ex.Message, "صدى", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
