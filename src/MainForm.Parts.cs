using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// 启动、托盘、更新检查、Android 驱动开关与旧版 USB 列表。
    /// </summary>
    public partial class MainForm
    {
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Mono raises Load again whenever the window is recreated (ShowInTaskbar); .NET once.
            if (_loaded) return;
            _loaded = true;
            InitDashboard();
            InitDiagLog();
            InitAndroidDriverMenu();
            InitTrayIcon();
            RefreshGroupMenuVisibilityAsync();
            // 启动更新闸门：检查结束前不启动网络传输
            _startupUpdateGatePending = true;
            StartMandatoryUpdateCheck();
        }

        /// <summary>Core 日志回调：与子进程输出行同样处理。</summary>
        private void OnCoreLine(string tag, string line)
        {
            LogIOS("[" + tag + "] " + line);
            OnChildLine(tag, line);
        }

        // ===== 托盘 =====
        private void InitTrayIcon()
        {
            _trayHintShown = ReadTrayHintShown();
            var menu = new ContextMenuStrip(components);
            menu.Items.Add("显示主界面", null, (s, e) => RestoreFromTray());
            menu.Items.Add("退出", null, (s, e) => { _reallyExit = true; Close(); });
            _trayIcon = new NotifyIcon(components)
            {
                Icon = Icon,
                Text = uiTitle != null ? uiTitle.Text : Text,
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            Show();
            ShowInTaskbar = true;
            uiHost.SendToBack();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private const string SettingsKey = @"Software\FastCat";

        private static bool ReadTrayHintShown()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                    return key != null && Convert.ToInt32(key.GetValue("TrayHintShown", 0)) == 1;
            }
            catch { return false; }
        }

        private static void RememberTrayHintShown()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                    key.SetValue("TrayHintShown", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        // ===== 更新检查 =====
        private void StartMandatoryUpdateCheck()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, string> manifest = null;
                Exception error = null;
                try { manifest = FetchUpdateManifest(); }
                catch (Exception ex) { error = ex; }
                UIRun(() => FinishUpdateCheck(manifest, error));
            });
        }

        private static Dictionary<string, string> FetchUpdateManifest()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UpdateUrl);
            request.Method = "GET";
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.UserAgent = "FastCat-Windows";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return ParseUpdateManifest(reader.ReadToEnd());
        }

        /// <summary>key=value 行；没有可解析的 version 时视为检查失败。</summary>
        private static Dictionary<string, string> ParseUpdateManifest(string text)
        {
            var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new StringReader(text ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) manifest[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            string version;
            Version parsed;
            if (!manifest.TryGetValue("version", out version) || !Version.TryParse(version, out parsed))
                throw new FormatException("update manifest has no valid version");
            return manifest;
        }

        private static bool IsNewerVersion(string version)
        {
            return Version.Parse(version) > typeof(MainForm).Assembly.GetName().Version;
        }

        private void FinishUpdateCheck(Dictionary<string, string> manifest, Exception error)
        {
            // 启动闸门未挂起时，说明是用户从菜单主动检查
            bool userAsked = !_startupUpdateGatePending;
            if (manifest == null)
            {
                LogIOS("update check failed: " + (error == null ? "unknown" : error.Message), true);
                if (userAsked) MessageBox.Show(this, "检查更新失败，请稍后重试", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                string version = manifest["version"], url, mandatory;
                manifest.TryGetValue("url", out url);
                manifest.TryGetValue("mandatory", out mandatory);
                bool newer = IsNewerVersion(version);
                if (newer && mandatory == "1")
                {
                    _mandatoryUpdateDetected = true;
                    FastCatCore.StopAll();
                    SetPill("需要更新", COrange);
                    if (MessageBox.Show(this, "发现必须安装的新版本 " + version + "，更新后才能继续使用。\n是否现在打开下载页面？",
                        "需要更新", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        OpenUpdateUrl(url);
                }
                else if (newer)
                {
                    if (MessageBox.Show(this, "发现新版本 " + version + "，是否打开下载页面？",
                        "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        OpenUpdateUrl(url);
                }
                else if (userAsked)
                {
                    MessageBox.Show(this, "当前已是最新版本", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            if (!_startupUpdateGatePending) return;
            _startupUpdateGatePending = false;
            if (_mandatoryUpdateDetected) return;
            try
            {
                FastCatCore.Init(OnCoreLine);
                FastCatCore.StartRelay();
            }
            catch (Exception ex)
            {
                LogIOS("relay start failed: " + ex.Message, true);
            }
            StartRndisBridge();
            StartIOSBridge();
        }

        private void OpenUpdateUrl(string url)
        {
            try { if (!string.IsNullOrEmpty(url)) Process.Start(url); }
            catch (Exception ex) { LogIOS("open update url failed: " + ex.Message, true); }
        }

        // ===== Android 驱动开关 =====
        private void AndroidDriverToggleMenuItem_Click(object sender, EventArgs e)
        {
            if (FastCatCore.AndroidDriverBusy())
            {
                MessageBox.Show(this, "Android 驱动正在切换，请稍后再试。", "Android 驱动", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!androidDriverReleased)
            {
                // 停止 Android USB 传输，手机恢复文件管理
                FastCatCore.StopUsb();
                androidDriverReleased = true;
                androidDriverToggleMenuItem.Text = "启用 Android 驱动";
                return;
            }
            // 与 ResumeHostTransportAfterSecondary 一样，更新闸门期间不重新启动
            if (_startupUpdateGatePending || _mandatoryUpdateDetected) return;
            FastCatCore.StartUsb();
            androidDriverReleased = false;
            androidDriverToggleMenuItem.Text = "取消 Android 驱动（恢复文件管理）";
        }

        // ===== 旧版 USB 列表 =====
        public void DGVUSBList_Refresh()
        {
            if (InvokeRequired)
            {
                Invoke((Action)DGVUSBList_Refresh);
                return;
            }
            var ids = EnumeratePresentUsbInstanceIds();
            if (ids == null) return;
            DGVUSBList.Rows.Clear();
            foreach (var id in ids) DGVUSBList.Rows.Add(id, "已连接");
        }

        private void 刷新ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            DGVUSBList_Refresh();
        }

        private void DGVUSBList_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // 右键先选中所在行，再弹出菜单
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            DGVUSBList.ClearSelection();
            DGVUSBList.Rows[e.RowIndex].Selected = true;
        }
    }
}
