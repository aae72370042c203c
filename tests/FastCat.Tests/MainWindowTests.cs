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
                var menus = Priv.Get<MenuStrip>(form, "MSMain").Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
                Assert.Equal(new[] { "功能", "帮助", "主题", "问题反馈" }, menus);
                Assert.NotNull(Harness.MenuItem(form, "功能", "检查更新"));
                Assert.NotNull(Harness.MenuItem(form, "功能", "测速"));
                Assert.NotNull(Harness.MenuItem(form, "功能", "取消 Android 驱动（恢复文件管理）"));
                Assert.Equal("有线快猫", Priv.Get<Label>(form, "uiTitle").Text);
                Assert.NotNull(Priv.Get<Label>(form, "lblDown"));
                Assert.NotNull(Priv.Get<FlowLayoutPanel>(form, "deviceList"));
                Assert.False(Priv.Get<DataGridView>(form, "DGVUSBList").Visible);
                var tray = Priv.Get<NotifyIcon>(form, "_trayIcon");
                Assert.Equal("有线快猫", tray.Text);
                Assert.Equal(new[] { "显示主界面", "退出" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.True(Priv.Get<bool>(form, "_diagRunning"));
            });
        }
    }
}
