/*
 * Drives MainForm and TrayApplicationContext against the service shared through ServiceFixture,
 * finding each control by its Name. The window test reads the status labels and clicks buttons
 * through their tabs as a user would, then reads the results back from labels and the whitelist.
 * The tray test delivers a wake message straight to the window procedure and checks that closing
 * only hides the window.
 */
using System.Linq;
using System.Windows.Forms;
using WinRansomProtect.UI;
using Xunit;

namespace WinRansomProtect.Tests
{
    /// <summary>
    /// The desktop app's window and tray against the running service (needs a display: xvfb-run).
    /// </summary>
    [Collection("service")]
    public class AppTests
    {
        private readonly ServiceFixture _fx;

        public AppTests(ServiceFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// This subclass exists only to reach the protected WndProc from a test.
        /// </summary>
        private class AppWindow : MainForm
        {
            public AppWindow(bool isAutoStart) : base(isAutoStart) { }
            public void Receive(int msg)
            {
                // Reading Handle creates the window handle if it does not exist yet. Both message
                // parameters are zero, since the wake message carries no data.
                var m = Message.Create(Handle, msg, System.IntPtr.Zero, System.IntPtr.Zero);
                WndProc(ref m);
            }
        }

        /// <summary>
        /// Single throws when no control, or more than one, has the name, so the names the tests
        /// use must be unique across the whole form.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Brings the button's tab to the front first, as a user would: a hidden button can't be clicked.
        /// </summary>
        private static void Click(Form form, string name)
        {
            var button = Find<Button>(form, name);
            Control page = button;
            while (!(page is TabPage)) page = page.Parent;
            ((TabControl)page.Parent).SelectedTab = (TabPage)page;
            // DoEvents lets the tab switch be processed before the click.
            Application.DoEvents();
            button.PerformClick();
        }

        [Fact]
        public void WindowShowsStatusAndReachesTheService()
        {
            // Protection is started through the fixture's client first, so the window's first
            // refresh sees "On" and the start entry in the logs.
            Assert.True(_fx.Client.StartProtection().Success);
            using (var form = new MainForm(false))
            {
                form.Show();
                // DoEvents lets Load run, which fills every tab through RefreshAll.
                Application.DoEvents();
                Assert.Equal("Running", Find<Label>(form, "lblService").Text);
                Assert.Equal("On", Find<Label>(form, "lblProtection").Text);
                Assert.Contains("Protection started by user request", Find<TextBox>(form, "txtLogs").Text);

                Click(form, "btnStopProtection");
                // The label can be checked right after the click because ShowResult refreshes the
                // status before the click returns.
                Assert.Equal("Off", Find<Label>(form, "lblProtection").Text);
                Click(form, "btnStartProtection");
                Assert.Equal("On", Find<Label>(form, "lblProtection").Text);

                Find<TextBox>(form, "txtWhitelistValue").Text = "/opt/trusted-by-ui";
                Click(form, "btnAddWhitelist");
                Assert.Contains("Path: /opt/trusted-by-ui", Find<ListBox>(form, "lstWhitelist").Items.Cast<object>().Select(i => i.ToString()));
                // The entry is removed through the fixture's client so the shared service's
                // whitelist is left as it was.
                Assert.True(_fx.Client.RemoveWhitelist("Path", "/opt/trusted-by-ui"));

                Find<TextBox>(form, "txtLicenseKey").Text = "";
                Click(form, "btnActivate");
                Assert.Contains("No license key provided", Find<Label>(form, "lblMessage").Text);
            }
        }

        /// <summary>
        /// Closing a tray-hosted window hides it rather than disposing it, and a wake message shows
        /// it again.
        /// </summary>
        [Fact]
        public void TrayKeepsTheWindowAndAWakeMessageShowsIt()
        {
            using (var form = new AppWindow(true))
            {
                var tray = new TrayApplicationContext(form);
                Assert.False(form.Visible);
                form.Receive(0x0464); // Program.WM_SHOW_ME, sent by a second launch
                Assert.True(form.Visible);
                // Close raises FormClosing with UserClosing as the reason. The tray handler
                // cancels that and hides the form instead, so the form stays undisposed and
                // becomes invisible.
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
            }
        }
    }
}
