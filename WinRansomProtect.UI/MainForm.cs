/*
 * Builds a five-tab window that shows a protection service's state and sends its commands through
 * one IpcClient. The constructor builds the Status, Protection, Whitelist, Settings and License
 * tabs, and each builder stores its controls in fields that the Refresh methods later fill. Load
 * runs every refresh once, and a two-second timer reruns only RefreshStatus. Each button handler
 * calls the client, reports through ShowResult, and usually reloads the tab it changed. ShowResult
 * writes the bottom message line and then refreshes the status. The _loadingItems flag stops tree
 * checks made during a reload from being sent back to the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WinRansomProtect.Core;

namespace WinRansomProtect.UI
{
    /// <summary>
    /// The main window: the service's status and logs, and every service command through IpcClient.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// These are the only plans offered in the combo box. RefreshProtectItems selects the
        /// service's current plan only when its name is one of these, and clears the selection
        /// otherwise.
        /// </summary>
        private static readonly string[] PlanNames = { "Standard Protection", "Enhanced Protection", "Custom Protection" };

        /// <summary>
        /// Every handler and every refresh calls this client directly on the UI thread and waits
        /// for its result before going on.
        /// </summary>
        private readonly IpcClient _client = new IpcClient();
        /// <summary>
        /// This is a Windows Forms timer, so its ticks run on the UI thread. Every 2000 ms it
        /// reruns RefreshStatus, which pings the service and reloads the log text.
        /// </summary>
        private readonly Timer _refreshTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// This is true while RefreshProtectItems rebuilds the tree. The AfterCheck handler checks
        /// it so that it ignores the check states set during the reload and sends nothing to the
        /// service.
        /// </summary>
        private bool _loadingItems;

        /// <summary>
        /// These are assigned by the tab builders, which the constructor runs before any refresh
        /// can read them. lblMessage is the one exception: the constructor creates it right after
        /// the tabs.
        /// </summary>
        private Label lblService, lblProtection, lblTodayBlocks, lblTotalBlocks, lblScore, lblStartTime, lblLicenseStatus, lblMessage;
        private TextBox txtLogs;
        private ComboBox cmbPlan;
        private TreeView treeProtectItems;
        private ListBox lstWhitelist;
        private ComboBox cmbWhitelistType;
        private TextBox txtWhitelistValue;
        private TextBox txtMonitorPaths, txtQuarantinePath;
        private CheckBox chkAutoStartProtect, chkFileMonitorEnabled;
        private Label lblLicenseKey, lblLicenseInfoStatus;
        private TextBox txtLicenseKey;

        public MainForm(bool isAutoStart)
        {
            this.Text = "WinRansomProtect V2.1 - Offline Anti-Ransomware";
            this.Size = new Size(900, 640);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Tabs appear in the order they are added. Each builder also assigns the label and
            // input fields that the refresh methods write to.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildStatusPage());
            tabs.TabPages.Add(BuildProtectionPage());
            tabs.TabPages.Add(BuildWhitelistPage());
            tabs.TabPages.Add(BuildSettingsPage());
            tabs.TabPages.Add(BuildLicensePage());
            lblMessage = new Label { Name = "lblMessage", Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
            // Docked controls are laid out from the last one added back to the first. lblMessage
            // therefore takes the bottom strip first, and the filling tab control gets the rest.
            // Adding them in the other order would let the tabs cover the message line.
            this.Controls.Add(tabs);
            this.Controls.Add(lblMessage);

            // Only status and logs refresh on the timer. Protect items, whitelist, settings and
            // license change on screen only at Load, after their own buttons, or on Reload.
            _refreshTimer.Tick += (s, e) => RefreshStatus();
            this.Load += (s, e) => RefreshAll();
            // The timer starts at construction, not at Load. It keeps ticking while the window
            // stays hidden in the tray.
            _refreshTimer.Start();
        }

        /// <summary>
        /// A second launch of the app sends WM_SHOW_ME to wake this window.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The wake message is handled here and returns early, so the base window procedure
            // never sees it.
            if (m.Msg == Program.WM_SHOW_ME)
            {
                ShowMe();
                return;
            }
            base.WndProc(ref m);
        }

        public void ShowMe()
        {
            this.Show();
            // Show makes a hidden window visible. Restoring from Minimized before Activate brings
            // the window forward at normal size rather than leaving it in the taskbar.
            if (this.WindowState == FormWindowState.Minimized) this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops it, so no later tick calls RefreshStatus on labels that
            // belong to a disposed form.
            if (disposing) _refreshTimer.Dispose();
            base.Dispose(disposing);
        }

        private TabPage BuildStatusPage()
        {
            var page = new TabPage("Status");
            // The grid has two columns and AddRow adds a caption and then a value. Each AddRow
            // call therefore fills exactly one row.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            lblService = AddRow(grid, "Service:", "lblService");
            lblProtection = AddRow(grid, "Protection:", "lblProtection");
            lblTodayBlocks = AddRow(grid, "Blocked today:", "lblTodayBlocks");
            lblTotalBlocks = AddRow(grid, "Blocked in total:", "lblTotalBlocks");
            lblScore = AddRow(grid, "Protection score:", "lblScore");
            lblStartTime = AddRow(grid, "Started:", "lblStartTime");
            lblLicenseStatus = AddRow(grid, "License:", "lblLicenseStatus");

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(MakeButton("Start protection", "btnStartProtection", (s, e) =>
            {
                // The result carries both Success and a message from the service. Both are shown,
                // and ShowResult's status refresh updates the Protection label at once rather than
                // on the next tick.
                var r = _client.StartProtection();
                ShowResult(r.Success, "Start protection", r.Message);
            }));
            buttons.Controls.Add(MakeButton("Stop protection", "btnStopProtection", (s, e) =>
            {
                var r = _client.StopProtection();
                ShowResult(r.Success, "Stop protection", r.Message);
            }));
            // ResetStats and ClearLogs return only a bool, so these actions show "done" or
            // "failed" without any detail.
            buttons.Controls.Add(MakeButton("Reset stats", "btnResetStats", (s, e) => ShowResult(_client.ResetStats(), "Reset stats")));
            buttons.Controls.Add(MakeButton("Clear logs", "btnClearLogs", (s, e) => ShowResult(_client.ClearLogs(), "Clear logs")));

            txtLogs = new TextBox { Name = "txtLogs", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false };
            // txtLogs is added first so it is laid out last and fills whatever space the
            // top-docked grid and buttons leave.
            page.Controls.Add(txtLogs);
            page.Controls.Add(buttons);
            page.Controls.Add(grid);
            return page;
        }

        private TabPage BuildProtectionPage()
        {
            var page = new TabPage("Protection");
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.Add(new Label { Text = "Plan:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            cmbPlan = new ComboBox { Name = "cmbPlan", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            cmbPlan.Items.AddRange(PlanNames);
            top.Controls.Add(cmbPlan);
            top.Controls.Add(MakeButton("Apply plan", "btnApplyPlan", (s, e) =>
            {
                // When nothing is selected, nothing is sent. That happens, for example, after a
                // refresh found a plan name outside PlanNames.
                if (cmbPlan.SelectedItem == null) return;
                ShowResult(_client.ApplyProtectPlan((string)cmbPlan.SelectedItem), "Apply plan");
                // The tree is reloaded because applying a plan can change which items are enabled.
                RefreshProtectItems();
            }));

            treeProtectItems = new TreeView { Name = "treeProtectItems", Dock = DockStyle.Fill, CheckBoxes = true };
            treeProtectItems.AfterCheck += (s, e) =>
            {
                if (_loadingItems) return;
                // A group node has no parent. Checking it sets each child, and each child raises
                // AfterCheck again and sends its own SetProtectItem call. The group itself is
                // never sent to the service.
                if (e.Node.Parent == null)
                {
                    foreach (TreeNode itemNode in e.Node.Nodes) itemNode.Checked = e.Node.Checked;
                    return;
                }
                // Items are addressed by their group's text and their own text, which are the
                // GroupKey and ItemKey the tree was built from.
                ShowResult(_client.SetProtectItem(e.Node.Parent.Text, e.Node.Text, e.Node.Checked), "Set protect item");
            };
            page.Controls.Add(treeProtectItems);
            page.Controls.Add(top);
            return page;
        }

        private TabPage BuildWhitelistPage()
        {
            var page = new TabPage("Whitelist");
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            cmbWhitelistType = new ComboBox { Name = "cmbWhitelistType", DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
            cmbWhitelistType.Items.AddRange(new object[] { "Path", "Process", "Task" });
            cmbWhitelistType.SelectedIndex = 0;
            txtWhitelistValue = new TextBox { Name = "txtWhitelistValue", Width = 400 };
            top.Controls.Add(cmbWhitelistType);
            top.Controls.Add(txtWhitelistValue);
            top.Controls.Add(MakeButton("Add", "btnAddWhitelist", (s, e) =>
            {
                // The type is always Path, Process or Task, because the list is a DropDownList
                // with index 0 set at build time. The value is sent exactly as typed, and whether
                // an empty one is accepted is up to the service.
                ShowResult(_client.AddWhitelist((string)cmbWhitelistType.SelectedItem, txtWhitelistValue.Text), "Add to whitelist");
                RefreshWhitelist();
            }));
            top.Controls.Add(MakeButton("Remove selected", "btnRemoveWhitelist", (s, e) =>
            {
                // Nothing happens when no entry is selected. Removal uses the stored entry's type
                // and value, not the text the list displays.
                if (!(lstWhitelist.SelectedItem is WhitelistItem item)) return;
                ShowResult(_client.RemoveWhitelist(item.Entry.Type, item.Entry.Value), "Remove from whitelist");
                RefreshWhitelist();
            }));
            lstWhitelist = new ListBox { Name = "lstWhitelist", Dock = DockStyle.Fill };
            page.Controls.Add(lstWhitelist);
            page.Controls.Add(top);
            return page;
        }

        private TabPage BuildSettingsPage()
        {
            var page = new TabPage("Settings");
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
            panel.Controls.Add(new Label { Text = "Monitored folders (one per line):", AutoSize = true });
            txtMonitorPaths = new TextBox { Name = "txtMonitorPaths", Multiline = true, Height = 160, Width = 600, ScrollBars = ScrollBars.Vertical };
            panel.Controls.Add(txtMonitorPaths);
            panel.Controls.Add(new Label { Text = "Quarantine folder:", AutoSize = true });
            txtQuarantinePath = new TextBox { Name = "txtQuarantinePath", Width = 600 };
            panel.Controls.Add(txtQuarantinePath);
            chkAutoStartProtect = new CheckBox { Name = "chkAutoStartProtect", Text = "Start protection when the service starts", AutoSize = true };
            chkFileMonitorEnabled = new CheckBox { Name = "chkFileMonitorEnabled", Text = "Real-time file monitoring", AutoSize = true };
            panel.Controls.Add(chkAutoStartProtect);
            panel.Controls.Add(chkFileMonitorEnabled);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(MakeButton("Save settings", "btnSaveConfig", (s, e) => SaveSettings()));
            // Reload overwrites any unsaved edits with the service's current config.
            buttons.Controls.Add(MakeButton("Reload", "btnReloadConfig", (s, e) => RefreshSettings()));
            panel.Controls.Add(buttons);
            page.Controls.Add(panel);
            return page;
        }

        private TabPage BuildLicensePage()
        {
            var page = new TabPage("License");
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            lblLicenseKey = AddRow(grid, "Key:", "lblLicenseKey");
            lblLicenseInfoStatus = AddRow(grid, "Status:", "lblLicenseInfoStatus");
            var activate = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            txtLicenseKey = new TextBox { Name = "txtLicenseKey", Width = 400 };
            activate.Controls.Add(txtLicenseKey);
            activate.Controls.Add(MakeButton("Activate", "btnActivate", (s, e) =>
            {
                // The key is sent as typed. For an empty key the service's message, such as "No
                // license key provided", reaches lblMessage through ShowResult.
                var r = _client.ActivateLicense(txtLicenseKey.Text);
                ShowResult(r.Success, "Activate license", r.Message);
                RefreshLicense();
            }));
            page.Controls.Add(activate);
            page.Controls.Add(grid);
            return page;
        }

        private void RefreshAll()
        {
            RefreshStatus();
            RefreshProtectItems();
            RefreshWhitelist();
            RefreshSettings();
            RefreshLicense();
        }

        private void RefreshStatus()
        {
            // Pinging first means an unreachable service shows "-" rather than the defaults of an
            // empty ProtectStatus. GetLogs is still called whether or not the ping succeeds.
            bool reachable = _client.Ping();
            var status = reachable ? _client.GetStatus() : new ProtectStatus();
            lblService.Text = reachable ? "Running" : "Not running";
            lblProtection.Text = !reachable ? "-" : status.IsRunning ? "On" : "Off";
            lblTodayBlocks.Text = reachable ? status.TodayBlockCount.ToString() : "-";
            lblTotalBlocks.Text = reachable ? status.TotalBlockCount.ToString() : "-";
            // F0 rounds the score to a whole number. For example, 87.6 is shown as "88 / 100".
            lblScore.Text = reachable ? status.ProtectScore.ToString("F0") + " / 100" : "-";
            lblStartTime.Text = reachable ? status.StartTime.ToString("yyyy-MM-dd HH:mm:ss") : "-";
            lblLicenseStatus.Text = reachable ? status.LicenseStatus : "-";
            // Each log entry becomes one line, and entries whose text is empty are dropped.
            string logs = string.Join(Environment.NewLine, _client.GetLogs().Select(l => l.ToString()).Where(l => l.Length > 0));
            // The box is rewritten only when the text has changed. Without this, every two-second
            // tick would reset the box, losing the user's selection and scroll position. After a
            // change, the caret moves to the end so the newest entry is in view.
            if (txtLogs.Text != logs)
            {
                txtLogs.Text = logs;
                txtLogs.SelectionStart = txtLogs.TextLength;
                txtLogs.ScrollToCaret();
            }
        }

        private void RefreshProtectItems()
        {
            // The flag is set before the nodes are cleared and added, so that none of the Checked
            // assignments below reach the service. The finally block resets it even if a client
            // call throws.
            _loadingItems = true;
            try
            {
                treeProtectItems.BeginUpdate();
                treeProtectItems.Nodes.Clear();
                // GroupBy keeps groups in the order of their first item, and keeps items in the
                // order the service returned them.
                foreach (var group in _client.GetProtectItems().GroupBy(i => i.GroupKey))
                {
                    var groupNode = treeProtectItems.Nodes.Add(group.Key);
                    foreach (var item in group)
                        groupNode.Nodes.Add(item.ItemKey).Checked = item.IsEnabled;
                    // A group shows as checked only when every one of its items is on. For
                    // example, items on, off, on leave the group unchecked. With _loadingItems
                    // set, this assignment does not cascade down to the children.
                    groupNode.Checked = group.All(i => i.IsEnabled);
                    groupNode.Expand();
                }
                treeProtectItems.EndUpdate();
                var config = _client.GetConfig();
                // A plan name outside PlanNames clears the selection, so Apply plan does nothing
                // until the user picks a plan. A null config leaves the previous selection in
                // place.
                if (config != null) cmbPlan.SelectedItem = PlanNames.Contains(config.CurrentProtectPlan) ? config.CurrentProtectPlan : null;
            }
            finally
            {
                _loadingItems = false;
            }
        }

        private void RefreshWhitelist()
        {
            // Each entry is wrapped so the list shows "Type: Value" while the entry itself stays
            // available for removal.
            lstWhitelist.Items.Clear();
            foreach (var entry in _client.GetWhitelist())
                lstWhitelist.Items.Add(new WhitelistItem(entry));
        }

        private void RefreshSettings()
        {
            var config = _client.GetConfig();
            // If the service returns no config, the fields keep whatever they currently show.
            if (config == null) return;
            // A null MonitorPaths list shows as an empty box.
            txtMonitorPaths.Text = string.Join(Environment.NewLine, config.MonitorPaths ?? new List<string>());
            txtQuarantinePath.Text = config.QuarantinePath;
            chkAutoStartProtect.Checked = config.AutoStartProtect;
            chkFileMonitorEnabled.Checked = config.FileMonitorEnabled;
        }

        /// <summary>
        /// Starts from the service's own config so that the fields this page does not show (plan,
        /// whitelist) are kept.
        /// </summary>
        private void SaveSettings()
        {
            var config = _client.GetConfig();
            if (config == null)
            {
                ShowResult(false, "Save settings", "Service not running");
                return;
            }
            // Each line is trimmed and blank lines are dropped. For example, "  /data ", "" and
            // "/home" are saved as [/data, /home].
            config.MonitorPaths = txtMonitorPaths.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            config.QuarantinePath = txtQuarantinePath.Text.Trim();
            config.AutoStartProtect = chkAutoStartProtect.Checked;
            config.FileMonitorEnabled = chkFileMonitorEnabled.Checked;
            ShowResult(_client.SaveConfig(config), "Save settings");
        }

        private void RefreshLicense()
        {
            var license = _client.GetLicenseInfo();
            // A null license, or one with no key, shows "-" for the key and "Unknown" for the
            // status.
            lblLicenseKey.Text = string.IsNullOrEmpty(license?.LicenseKey) ? "-" : license.LicenseKey;
            lblLicenseInfoStatus.Text = license?.Status ?? "Unknown";
        }

        private void ShowResult(bool success, string action, string message = null)
        {
            // For example, ShowResult(false, "Activate license", "No license key provided") shows
            // "Activate license: failed - No license key provided" in dark red.
            lblMessage.Text = action + (success ? ": done" : ": failed") + (string.IsNullOrEmpty(message) ? "" : " - " + message);
            lblMessage.ForeColor = success ? Color.DarkGreen : Color.DarkRed;
            // Status is refreshed after every action, so labels such as Protection reflect the
            // outcome at once.
            RefreshStatus();
        }

        private static Label AddRow(TableLayoutPanel grid, string caption, string name)
        {
            var value = new Label { Name = name, Text = "-", AutoSize = true, Margin = new Padding(3, 4, 3, 4) };
            // The caption is added before the value so it lands in the first column. The value
            // label is returned for the caller to keep, and its Name lets Controls.Find locate it.
            grid.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 4, 3, 4) });
            grid.Controls.Add(value);
            return value;
        }

        private static Button MakeButton(string text, string name, EventHandler onClick)
        {
            // The Name is what Controls.Find uses to locate the button, for example from the
            // tests.
            var button = new Button { Text = text, Name = name, AutoSize = true };
            button.Click += onClick;
            return button;
        }

        private class WhitelistItem
        {
            public readonly WhitelistEntry Entry;

            public WhitelistItem(WhitelistEntry entry)
            {
                Entry = entry;
            }

            /// <summary>
            /// For example, an entry of type Path with value /opt/x is listed as "Path: /opt/x".
            /// </summary>
            public override string ToString() => Entry.Type + ": " + Entry.Value;
        }
    }
}
