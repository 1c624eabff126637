using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinRansomProtect.UI
{
    /// <summary>
    /// Runs the app from the tray (--autostart): the window starts hidden, the tray menu opens it
    /// or exits the app, and closing the window only hides it again.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private readonly MainForm _form;
        private readonly NotifyIcon _notifyIcon;
        private bool _exiting;

        public TrayApplicationContext(MainForm form)
        {
            _form = form;
            // Creating the hidden window's handle lets a second launch find it by its title.
            _ = _form.Handle;
            _form.FormClosing += (s, e) =>
            {
                if (_exiting || e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                _form.Hide();
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (s, e) => _form.ShowMe());
            menu.Items.Add("Exit", null, (s, e) => Exit());
            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Shield,
                Text = "WinRansomProtect",
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (s, e) => _form.ShowMe();
        }

        private void Exit()
        {
            _exiting = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _form.Close();
            ExitThread();
        }
    }
}
