/*
 * Checks the main window at startup, the light and dark theme switch, and the close-to-tray and
 * exit path. Each test opens a real MainForm on the shared UI thread and reads private fields by
 * name through Priv. The tray test also clears and then reads a value under the current user's
 * registry, so what it sees depends on the earlier state of that key.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FastCat.Views.MainViews;
using Microsoft.Win32;
using Xunit;

namespace FastCat.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Job1_MainWindowOpensAsDashboardWithMenusTrayAndDiagnosticLog()
        {
            Harness.WithMainForm(form =>
            {
                // Top-level menus must appear in exactly this order.
                var menus = Priv.Get<MenuStrip>(form, "MSMain").Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
                Assert.Equal(new[] { "功能", "帮助", "主题", "问题反馈" }, menus);
                Assert.NotNull(Harness.MenuItem(form, "功能", "检查更新"));
                Assert.NotNull(Harness.MenuItem(form, "功能", "测速"));
                Assert.NotNull(Harness.MenuItem(form, "功能", "取消 Android 驱动（恢复文件管理）"));
                Assert.Equal("有线快猫", Priv.Get<Label>(form, "uiTitle").Text);
                Assert.NotNull(Priv.Get<Label>(form, "lblDown"));
                Assert.NotNull(Priv.Get<FlowLayoutPanel>(form, "deviceList"));
                // The USB grid exists but stays hidden; the device list panel is the view shown.
                Assert.False(Priv.Get<DataGridView>(form, "DGVUSBList").Visible);
                var tray = Priv.Get<NotifyIcon>(form, "_trayIcon");
                Assert.Equal("有线快猫", tray.Text);
                Assert.Equal(new[] { "显示主界面", "退出" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                // The diagnostics listener is already running when OpenMainForm returns.
                Assert.True(Priv.Get<bool>(form, "_diagRunning"));
            });
        }
    
        [Fact]
        public void Job6_LightThemeRecoloursWindowAndRebuildsRows()
        {
            Harness.WithMainForm(form =>
            {
                // Clicking a theme item recolours the window at once, without any pumping.
                Harness.MenuItem(form, "主题", "浅色").PerformClick();
                Assert.Equal(System.Drawing.Color.FromArgb(244, 246, 249), form.BackColor);
                Assert.Equal(System.Drawing.Color.FromArgb(30, 34, 40), Priv.Get<Label>(form, "uiTitle").ForeColor);
                // The device rows' signature begins with the theme name, which shows the rows were
                // rebuilt for the new theme.
                Assert.StartsWith("light", Priv.Get<string>(form, "renderedDeviceSignature"));
                Assert.True(Harness.MenuItem(form, "主题", "浅色").Checked);
                Assert.False(Harness.MenuItem(form, "主题", "深色").Checked);

                Harness.MenuItem(form, "主题", "深色").PerformClick();
                Assert.Equal(System.Drawing.Color.FromArgb(15, 17, 21), form.BackColor);
                Assert.StartsWith("dark", Priv.Get<string>(form, "renderedDeviceSignature"));
            });
        }

        [Fact]
        public void Job12_CloseHidesToTrayOnceRememberedAndExitStopsEverything()
        {
            // Clears the remembered flag so that the close below is the first one and must show
            // the tray hint and store it; false makes a missing value no error.
            Registry.CurrentUser.CreateSubKey(@"Software\FastCat").DeleteValue("TrayHintShown", false);
            Ui.Run(() =>
            {
                var form = Harness.OpenMainForm();
                try
                {
                    var trayBefore = Priv.Get<NotifyIcon>(form, "_trayIcon");
                    var hostBefore = Priv.Get<Panel>(form, "uiHost");
                    // Without _reallyExit set, Close only hides the window to the tray and the
                    // form stays undisposed.
                    form.Close();
                    Application.DoEvents();
                    Assert.False(form.IsDisposed, "disposed");
                    Assert.False(form.Visible, "visible");
                    Assert.True(Priv.Get<bool>(form, "_trayHintShown"));
                    // The flag is stored as the integer 1.
                    Assert.Equal(1, Registry.CurrentUser.OpenSubKey(@"Software\FastCat").GetValue("TrayHintShown"));

                    var tray = Priv.Get<NotifyIcon>(form, "_trayIcon");
                    // The first tray menu item brings the window back.
                    tray.ContextMenuStrip.Items[0].PerformClick();
                    Assert.True(form.Visible);
                    Assert.True(form.ShowInTaskbar);
                    Application.DoEvents();
                    // The load work is not redone when the window comes back.
                    Assert.Same(trayBefore, Priv.Get<NotifyIcon>(form, "_trayIcon"));
                    Assert.Same(hostBefore, Priv.Get<Panel>(form, "uiHost"));

                    // The second tray item exits: diagnostics stop and the form hides while
                    // shutting down.
                    tray.ContextMenuStrip.Items[1].PerformClick();
                    Application.DoEvents();
                    Assert.False(Priv.Get<bool>(form, "_diagRunning"), "diag");
                    Assert.True(Priv.Get<bool>(form, "shuttingDown"));
                    Assert.False(form.Visible, "closed");
                }
                finally { Harness.Close(form); }

                // The balloon is remembered across starts.
                var again = Harness.OpenMainForm();
                // A new form reads the stored flag at start, so the hint counts as already shown.
                try { Assert.True(Priv.Get<bool>(again, "_trayHintShown")); }
                finally { Harness.Close(again); }
            });
        }
    }
}
