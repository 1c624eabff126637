using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WinRansomProtect.UI
{
    /// <summary>
    /// Entry point of the app: sets it up, reports unhandled exceptions and starts it in the tray
    /// under --autostart.
    /// </summary>
    internal static class Program
    {
        /// <summary>WM_SHOW_ME message id, sent to wake the window of the instance already running.</summary>
        public const int WM_SHOW_ME = 0x0464; // WM_USER + 100

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // The named mutex is owned from creation and held for the whole run; a second launch
            // sees createdNew false and only wakes the first instance.
            using (var mutex = new Mutex(true, "WinRansomProtect_UI_SingleInstance", out createdNew))
            {
                // Returning inside the using releases the handle, and this process never owned the
                // mutex, so the running instance keeps it.
                if (!createdNew)
                {
                    // An instance is already running: wake it, then exit this process
                    ActivateExistingWindow();
                    return;
                }

                // Global exception handling
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Handlers are attached before any form is created so that errors in the MainForm
                // constructor are also reported.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    MessageBox.Show("Fatal error: " + ex?.Message + "\n\n" + ex?.StackTrace,
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };

                Application.ThreadException += (sender, e) =>
                {
                    MessageBox.Show("UI Exception: " + e.Exception.Message + "\n\n" + e.Exception.StackTrace,
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The autostart flag is matched case-insensitively anywhere in the argument list,
                // e.g. "--AutoStart" counts.
                bool isAutoStart = args != null &&
                    args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase));

                var mainForm = new MainForm(isAutoStart);

                // Under autostart the form is handed to the tray context instead of being run
                // directly, so the app starts in the tray.
                if (isAutoStart)
                {
                    Application.Run(new TrayApplicationContext(mainForm));
                }
                else
                {
                    Application.Run(mainForm);
                }

                // Keeps the mutex object reachable until Application.Run returns, so it is not
                // collected mid-run and the single-instance lock is not lost.
                GC.KeepAlive(mutex);
            }
        }

        /// <summary>
        /// Best-effort: any lookup or send failure is swallowed, and the new process exits either
        /// way.
        /// </summary>
        private static void ActivateExistingWindow()
        {
            try
            {
                // Find the running instance's window by its title and send it the wake-up message
                string windowTitle = "WinRansomProtect V2.1 - Offline Anti-Ransomware";
                IntPtr hWnd = FindWindow(null, windowTitle);

                if (hWnd == IntPtr.Zero)
                {
                    // Fallback: the main windows of the app's other processes
                    int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    // The fallback skips the current process and any instance without a main
                    // window handle, such as one showing only a tray icon.
                    foreach (var proc in System.Diagnostics.Process.GetProcessesByName("WinRansomProtect.UI"))
                    {
                        if (proc.Id != currentPid && proc.MainWindowHandle != IntPtr.Zero)
                        {
                            hWnd = proc.MainWindowHandle;
                            break;
                        }
                    }
                }

                if (hWnd == IntPtr.Zero)
                {
                    // No window found: this instance just exits
                    return;
                }

                // SendMessage waits until the target window has handled WM_SHOW_ME before this
                // process exits.
                SendMessage(hWnd, WM_SHOW_ME, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // Sending failed: this instance just exits
            }
        }
    }
}
