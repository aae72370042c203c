/*
 * Main window logic: a user close hides the window to the tray, while a real exit stops helper
 * servers and kills child and adb processes. It also handles the menu commands, with the
 * group-join item shown only when a public trace lookup reports CN, and builds the designer
 * layout. StartIOSBridge and StartRndisBridge start the in-process core and log any failure.
 * StartIOSBridge also starts a background watcher that removes stale WinUSB driver packages,
 * restarts the phone's USB nodes and the device service, and offers the driver installer once. The
 * installer's follow-up prompts are sent back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// 窗口关闭时发生(点击关闭按钮 or 托盘菜单"退出")
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While a startup update gate is pending or a mandatory update was detected, a user
            // close is turned into a real exit, so the window cannot be parked in the tray with an
            // update outstanding.
            if ((_startupUpdateGatePending || _mandatoryUpdateDetected) &&
                e.CloseReason == CloseReason.UserClosing)
            {
                _reallyExit = true;
            }

            // 关闭按钮 → 最小化到托盘,不退出
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close is redirected to the tray. Other close reasons, such as a
                // Windows shutdown, skip this branch and go on to the cleanup below.
                e.Cancel = true;
                ShowInTaskbar = false;
                Hide();
                // The balloon is shown once and persisted, so later minimizes are silent.
                if (_trayIcon != null && !_trayHintShown)
                {
                    _trayHintShown = true;
                    RememberTrayHintShown();
                    _trayIcon.ShowBalloonTip(1000, "有线快猫", "已最小化到托盘,双击图标可恢复。", ToolTipIcon.Info);
                }
                return;
            }

            // StopHotspotSecondaryForExit is called first, for every close reason that reaches
            // this point. A false result blocks the close only when the user started it; for any
            // other reason the cleanup still runs.
            if (!StopHotspotSecondaryForExit() && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Clearing the flag sends the next close click back to the tray path, unless an
                // update gate sets it again above.
                _reallyExit = false;
                // The tray icon is made visible again so the still-running app stays reachable
                // while the user retries the network restore.
                if (_trayIcon != null) _trayIcon.Visible = true;
                MessageBox.Show(this, "副电脑网络恢复尚未完成。请在副电脑模式窗口点击“恢复原网络”重试，完成前不要强制结束程序。", "网络恢复未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 用户点 exit → 真退出,清理诊断服务器 + 杀子进程
            if (_trayIcon != null) _trayIcon.Visible = false;
            // Stopping the diagnostic server is wrapped on its own, so a failure there does not
            // prevent the bridge and process cleanup below.
            try { StopDiagServer(); } catch { }

            // A process that has already exited or cannot be killed does not skip the steps after
            // it; each such failure is swallowed.
            try
            {
                StopIOSBridge();
                if (CmdProcess != null)
                {
                    try { CmdProcess.Kill(); } catch { }
                }



                // ProcessName carries no extension and the match is exact and case-sensitive.
                // Every running process with that name is killed, each kill failure being ignored.
                Process[] processes = Process.GetProcesses();
                for (int i = 0; i < processes.Length; i++)
                {
                    if ("adb" == processes[i].ProcessName)
                    {
                        try { processes[i].Kill(); } catch { }
                    }


                }
            }
            catch
            {

            }
        }

        private void statusStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void DGVUSBList_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        private void CMS_DGVUSBList_Opening(object sender, CancelEventArgs e)
        {

        }

        private void 详细ToolStripMenuItem1_Click(object sender, EventArgs e)
        {

        }

        private void MSMain_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void 查看ToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {

        }


        private void toolStripStatusLabel1_Click(object sender, EventArgs e)
        {

        }

        private void 检查更新ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The manual menu command goes through the same check that the mandatory-update flow
            // uses.
            StartMandatoryUpdateCheck();
        }

        private void 加入Q群ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A click is ignored while the item is hidden, so the link opens only after the region
            // check has shown the item.
            if (!加入Q群ToolStripMenuItem.Visible) return;
            Process.Start("https://qm.qq.com/cgi-bin/qm/qr?k=YOUR_GROUP_KEY&jump_from=webapi");
        }

        private async void RefreshGroupMenuVisibilityAsync()
        {
            // Each call takes a new generation number. A lookup that finishes after a newer one
            // has started sees a mismatch and leaves the item alone. Example: call A gets 1, call
            // B gets 2; if A completes last, 1 != 2, so only B's result is applied.
            int generation = ++_groupRegionCheckGeneration;
            // The item stays hidden until a lookup succeeds, so a timeout or network failure
            // leaves it hidden.
            加入Q群ToolStripMenuItem.Visible = false;
            // The blocking web request runs on a pool thread. The await resumes on the UI thread
            // through the WinForms synchronization context, so the Visible assignments below
            // happen on the UI thread.
            bool chinaPublic = await System.Threading.Tasks.Task.Run(() => IsChinaPublicIp());
            // The form may have been closed or disposed during a wait of up to several seconds, so
            // nothing is touched in that case.
            if (IsDisposed || Disposing || generation != _groupRegionCheckGeneration) return;
            加入Q群ToolStripMenuItem.Visible = chinaPublic;
        }

        private static bool IsChinaPublicIp()
        {
            try
            {
                // OR-ing in TLS 1.2 keeps any protocols already enabled. This setting is
                // process-wide and affects every later request.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://fastcat-account.example/cdn-cgi/trace");
                request.Method = "GET";
                // Timeout bounds GetResponse and ReadWriteTimeout bounds the body read. Any
                // exception, a timeout included, makes the method return false.
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.UserAgent = "FastCat-Windows";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The whole response body is read as text and parsed line by line.
                    return IsChinaTrace(reader.ReadToEnd());
                }
            }
            catch { return false; }
        }

        private static bool IsChinaTrace(string trace)
        {
            // The trace is a set of key=value lines, and the first line that starts with loc=
            // decides the result. Example: "loc= cn " trims to "cn" and returns true; "loc=US"
            // returns false; a body with no loc line, or an empty one, returns false.
            if (string.IsNullOrEmpty(trace)) return false;
            using (StringReader reader = new StringReader(trace))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("loc=", StringComparison.OrdinalIgnoreCase))
                        return string.Equals(line.Substring(4).Trim(), "CN", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        private void 打开官网ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("www.vendor-site.example");
        }

        private void 关于ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("有线快猫电脑端，\n通过USB数据线将电脑的网络共享给手机使用,\n让手机通过有线的方式连接网络达到加速的效果。", "确定");
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container, which owns the context menu strip, before
            // the base form disposes its controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout: a menu strip at the top, a status strip at the bottom, and a
        /// panel that fills the rest. The panel holds a read-only, single-row-select device grid
        /// with two columns and a context menu with a refresh item. The window icon is taken from
        /// the running executable.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.DGVUSBList = new System.Windows.Forms.DataGridView();
            this.DGVUSBList_InstanceID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DGVUSBList_Status = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CMS_DGVUSBList = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.刷新ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.详细ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.启用ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.禁用ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MSMain = new System.Windows.Forms.MenuStrip();
            this.查看ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.检查更新ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.帮助ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.加入Q群ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.打开官网ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.关于ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.DGVUSBList)).BeginInit();
            this.CMS_DGVUSBList.SuspendLayout();
            this.MSMain.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // DGVUSBList
            // 
            this.DGVUSBList.AllowUserToAddRows = false;
            this.DGVUSBList.AllowUserToDeleteRows = false;
            this.DGVUSBList.BackgroundColor = System.Drawing.Color.White;
            this.DGVUSBList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.DGVUSBList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.DGVUSBList_InstanceID,
            this.DGVUSBList_Status});
            this.DGVUSBList.ContextMenuStrip = this.CMS_DGVUSBList;
            this.DGVUSBList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DGVUSBList.Location = new System.Drawing.Point(0, 0);
            this.DGVUSBList.MultiSelect = false;
            this.DGVUSBList.Name = "DGVUSBList";
            this.DGVUSBList.ReadOnly = true;
            this.DGVUSBList.RowHeadersVisible = false;
            this.DGVUSBList.RowTemplate.Height = 23;
            this.DGVUSBList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.DGVUSBList.Size = new System.Drawing.Size(304, 394);
            this.DGVUSBList.TabIndex = 0;
            this.DGVUSBList.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DGVUSBList_CellContentClick);
            this.DGVUSBList.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.DGVUSBList_CellMouseDown);
            // 
            // DGVUSBList_InstanceID
            // 
            this.DGVUSBList_InstanceID.HeaderText = "设备";
            this.DGVUSBList_InstanceID.Name = "DGVUSBList_InstanceID";
            this.DGVUSBList_InstanceID.ReadOnly = true;
            this.DGVUSBList_InstanceID.Width = 201;
            // 
            // DGVUSBList_Status
            // 
            this.DGVUSBList_Status.HeaderText = "状态";
            this.DGVUSBList_Status.Name = "DGVUSBList_Status";
            this.DGVUSBList_Status.ReadOnly = true;
            // 
            // CMS_DGVUSBList
            // 
            this.CMS_DGVUSBList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.刷新ToolStripMenuItem1});
            this.CMS_DGVUSBList.Name = "CMS_DGVUSBList";
            this.CMS_DGVUSBList.Size = new System.Drawing.Size(101, 26);
            this.CMS_DGVUSBList.Opening += new System.ComponentModel.CancelEventHandler(this.CMS_DGVUSBList_Opening);
            // 
            // 刷新ToolStripMenuItem1
            // 
            this.刷新ToolStripMenuItem1.Name = "刷新ToolStripMenuItem1";
            this.刷新ToolStripMenuItem1.Size = new System.Drawing.Size(100, 22);
            this.刷新ToolStripMenuItem1.Text = "刷新";
            this.刷新ToolStripMenuItem1.Click += new System.EventHandler(this.刷新ToolStripMenuItem1_Click);
            // 
            // 详细ToolStripMenuItem1
            // 
            this.详细ToolStripMenuItem1.Name = "详细ToolStripMenuItem1";
            this.详细ToolStripMenuItem1.Size = new System.Drawing.Size(32, 19);
            // 
            // 启用ToolStripMenuItem
            // 
            this.启用ToolStripMenuItem.Name = "启用ToolStripMenuItem";
            this.启用ToolStripMenuItem.Size = new System.Drawing.Size(32, 19);
            // 
            // 禁用ToolStripMenuItem
            // 
            this.禁用ToolStripMenuItem.Name = "禁用ToolStripMenuItem";
            this.禁用ToolStripMenuItem.Size = new System.Drawing.Size(32, 19);
            // 
            // MSMain
            // 
            this.MSMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.查看ToolStripMenuItem,
            this.帮助ToolStripMenuItem});
            this.MSMain.Location = new System.Drawing.Point(0, 0);
            this.MSMain.Name = "MSMain";
            this.MSMain.Size = new System.Drawing.Size(304, 25);
            this.MSMain.TabIndex = 1;
            this.MSMain.Text = "menuStrip1";
            this.MSMain.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.MSMain_ItemClicked);
            // 
            // 查看ToolStripMenuItem
            // 
            this.查看ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.检查更新ToolStripMenuItem});
            this.查看ToolStripMenuItem.Name = "查看ToolStripMenuItem";
            this.查看ToolStripMenuItem.Size = new System.Drawing.Size(44, 21);
            this.查看ToolStripMenuItem.Text = "功能";
            this.查看ToolStripMenuItem.Click += new System.EventHandler(this.查看ToolStripMenuItem_Click);
            // 
            // 检查更新ToolStripMenuItem
            // 
            this.检查更新ToolStripMenuItem.Name = "检查更新ToolStripMenuItem";
            this.检查更新ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.检查更新ToolStripMenuItem.Text = "检查更新";
            this.检查更新ToolStripMenuItem.Click += new System.EventHandler(this.检查更新ToolStripMenuItem_Click);
            // 
            // 帮助ToolStripMenuItem
            // 
            this.帮助ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.加入Q群ToolStripMenuItem,
            this.打开官网ToolStripMenuItem,
            this.关于ToolStripMenuItem});
            this.帮助ToolStripMenuItem.Name = "帮助ToolStripMenuItem";
            this.帮助ToolStripMenuItem.Size = new System.Drawing.Size(44, 21);
            this.帮助ToolStripMenuItem.Text = "帮助";
            // 
            // 加入Q群ToolStripMenuItem
            // 
            this.加入Q群ToolStripMenuItem.Name = "加入Q群ToolStripMenuItem";
            this.加入Q群ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.加入Q群ToolStripMenuItem.Text = "加入Q群";
            this.加入Q群ToolStripMenuItem.Click += new System.EventHandler(this.加入Q群ToolStripMenuItem_Click);
            // 
            // 打开官网ToolStripMenuItem
            // 
            this.打开官网ToolStripMenuItem.Name = "打开官网ToolStripMenuItem";
            this.打开官网ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.打开官网ToolStripMenuItem.Text = "打开官网";
            this.打开官网ToolStripMenuItem.Click += new System.EventHandler(this.打开官网ToolStripMenuItem_Click);
            // 
            // 关于ToolStripMenuItem
            // 
            this.关于ToolStripMenuItem.Name = "关于ToolStripMenuItem";
            this.关于ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.关于ToolStripMenuItem.Text = "关于";
            this.关于ToolStripMenuItem.Click += new System.EventHandler(this.关于ToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 419);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(304, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "初始化中...";
            this.statusStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.statusStrip1_ItemClicked);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            this.toolStripStatusLabel1.Click += new System.EventHandler(this.toolStripStatusLabel1_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.DGVUSBList);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 25);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(304, 394);
            this.panel1.TabIndex = 5;
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(304, 441);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.MSMain);
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            this.MainMenuStrip = this.MSMain;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "有线快猫软件-电脑端";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.DGVUSBList)).EndInit();
            this.CMS_DGVUSBList.ResumeLayout(false);
            this.MSMain.ResumeLayout(false);
            this.MSMain.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        // In-proc iOS bridge: starts the native core engine instead of
        // spawning a subprocess.

        public void StartIOSBridge()
        {
            // Log lines are written before and after the core calls, so a hang or a failure can be
            // placed in the log.
            LogIOS("StartIOSBridge entered (in-proc)", true);
            try {
                // Init is given OnCoreLine as its line callback; StartRndisBridge passes the same
                // callback before its own start call.
                FastCatCore.Init(OnCoreLine);
                FastCatCore.StartIos();
                LogIOS("ios bridge started (in-proc)", true);
            } catch (Exception ex) {
                LogIOS("ios bridge start failed: " + ex.Message, true);
            }

            // The watcher is queued outside the try block, so it runs even when the core failed to
            // start.
            ThreadPool.QueueUserWorkItem(delegate { AmdsWatchLoop(); });
        }

        public void StartRndisBridge()
        {
            LogIOS("StartRndisBridge entered (in-proc)", true);
            // start_usb drives AOA first, RNDIS fallback.
            try {
                FastCatCore.Init(OnCoreLine);
                FastCatCore.StartUsb();
                LogIOS("usb transport started (in-proc, AOA→RNDIS auto)", true);
            } catch (Exception ex) {
                LogIOS("usb transport start failed: " + ex.Message, true);
            }
        }

        // Start a child process and arrange auto-respawn on unexpected exit.
        // Intentional shutdown sets `shuttingDown` first, so respawn is
        // suppressed there.
        private Process SpawnChildResilient(string fileName, string args, string tag)
        {
            // The Exited handler below re-checks shuttingDown both when the process exits and
            // again after the 2-second delay. A shutdown that begins during the delay therefore
            // still suppresses the respawn.
            Process proc = SpawnChild(fileName, args, tag);
            proc.Exited += delegate {
                if (shuttingDown) return; // we killed it on purpose
                LogIOS("[" + tag + "] exited unexpectedly; respawning in 2s", true);
                ThreadPool.QueueUserWorkItem(delegate {
                    Thread.Sleep(2000);
                    if (shuttingDown) return;
                    try {
                        // The recursive call attaches a fresh Exited handler, so every later
                        // unexpected exit of the new process respawns it again.
                        Process fresh = SpawnChildResilient(fileName, args, tag);
                        // The tag selects the field that tracks the new process. For any other
                        // tag, the respawned process is not stored in any field.
                        if (tag == "ios-host") iosHostProcess = fresh;
                        else if (tag == "rndis-host") rndisHostProcess = fresh;
                        else if (tag == "relay") relayProcess = fresh;
                    } catch (Exception ex) {
                        LogIOS("[" + tag + "] respawn failed: " + ex.Message, true);
                    }
                });
            };
            return proc;
        }

        // Background watcher. Every few seconds it repairs stale Apple WinUSB
        // driver bindings and recovers an iPhone that usbmux does not see.
        // Once an Apple device is connected while the Apple Mobile Device
        // Service is not running, it offers the driver install and stops.
        // Exceptions are caught per pass so one failure can't end the thread.
        private void AmdsWatchLoop()
        {
            // Each pass tries, in order, the driver-package repair, then the usbmux recovery, then
            // the one-time install offer. A successful repair or recovery sleeps 2s or 5s and
            // skips the 3-second pass sleep. Once the offer is made the loop breaks, and the
            // thread does no further repairs.
            while (true)
            {
                try
                {
                    // A stale libwdi/FastCat WinUSB binding on the Apple
                    // device hides it from AMDS; remove it first.
                    if (TryRepairFastCatAppleWinUsb())
                    {
                        Thread.Sleep(2000);
                        continue;
                    }
                    if (TryRecoverAppleUsbmuxVisibility())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    // iosHintShown means the install offer or the missing-driver notice is shown
                    // at most once per run.
                    if (!iosHintShown
                        && !IsAppleMobileDeviceServiceRunning()
                        && IsAppleDeviceConnected())
                    {
                        iosHintShown = true;
                        MaybeOfferAmdsInstall();
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogIOS("AmdsWatchLoop: " + ex.Message, true);
                }
                Thread.Sleep(3000);
            }
        }

        private bool TryRepairFastCatAppleWinUsb()
        {
            // Repair attempts are throttled. After a pass that finds stale packages, the next
            // attempt waits until nextAppleDriverRepairUtc.
            if (DateTime.UtcNow < nextAppleDriverRepairUtc) return false;

            var stalePackages = FindFastCatAppleWinUsbPackages();
            if (stalePackages.Count == 0) return false;

            // The 30-second window is set before any deletion, so failed or timed-out deletions
            // also wait 30s before the next try.
            nextAppleDriverRepairUtc = DateTime.UtcNow.AddSeconds(30);
            bool removedAny = false;
            foreach (var inf in stalePackages)
            {
                try
                {
                    LogIOS("repairing Apple USB driver: removing stale " + inf, true);
                    var psi = new ProcessStartInfo
                    {
                        FileName = "pnputil.exe",
                        Arguments = "/delete-driver " + inf + " /uninstall /force",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    var p = new Process { StartInfo = psi };
                    p.Start();
                    // Each pnputil run gets up to 15s. On timeout the process is killed and the
                    // loop moves to the next package without counting it as removed.
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                        LogIOS("Apple USB driver repair timed out for " + inf, true);
                        continue;
                    }
                    LogIOS("Apple USB driver repair " + inf + " exit=" + p.ExitCode, true);
                    if (p.ExitCode == 0) removedAny = true;
                }
                catch (Exception ex)
                {
                    LogIOS("Apple USB driver repair failed for " + inf + ": " + ex.Message, true);
                }
            }

            // The rescan and the service and device restarts run only when at least one deletion
            // exited with code 0; otherwise the watcher goes on to the usbmux check in the same
            // pass.
            if (!removedAny) return false;
            TryPnpRescan();
            RestartAppleMobileDeviceService();
            RestartAppleIPhoneUsbDevices();
            return true;
        }

        // Recovers the case where an iPhone is present on USB and AMDS is
        // running, but usbmux reports no device: restart AMDS and the Apple
        // USB composite once per plug-in. Only Apple iPhone device nodes are
        // restarted, so Android and ADB composites are unaffected.
        private bool TryRecoverAppleUsbmuxVisibility()
        {
            // The attempted flag resets whenever no matching phone node is present, so each new
            // plug-in gets exactly one recovery. Example: plug in, recover once, unplug (flag
            // cleared), plug in again, recover once more.
            if (!IsAppleIPhonePresent())
            {
                appleUsbmuxRecoveryAttempted = false;
                return false;
            }
            // Recovery runs only when it has not been tried for this plug-in, the device service
            // is running, and the core reports zero iOS devices.
            if (appleUsbmuxRecoveryAttempted
                || !IsAppleMobileDeviceServiceRunning()
                || FastCatCore.IosDeviceCount() != 0) return false;

            appleUsbmuxRecoveryAttempted = true;
            LogIOS("iPhone is present but absent from usbmux; restarting Apple USB device", true);
            RestartAppleMobileDeviceService();
            RestartAppleIPhoneUsbDevices();
            return true;
        }

        private bool IsAppleIPhonePresent()
        {
            try
            {
                // The WQL LIKE pattern matches the ID anywhere in the string. The StartsWith check
                // then keeps only nodes under the USB enumerator.
                using (var s = new ManagementObjectSearcher(@"SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_05AC&PID_12A8%'"))
                using (var r = s.Get())
                {
                    foreach (ManagementObject o in r)
                    {
                        string id = Convert.ToString(o["PNPDeviceID"]);
                        if (!string.IsNullOrEmpty(id)
                            && id.StartsWith(@"USB\VID_05AC&PID_12A8", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch (Exception ex) { LogIOS("IsAppleIPhonePresent: " + ex.Message, true); }
            return false;
        }

        private void RestartAppleIPhoneUsbDevices()
        {
            try
            {
                // IDs are gathered first and the WMI collection is released before any pnputil
                // restart runs.
                var devices = new List<string>();
                using (var s = new ManagementObjectSearcher(@"SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_05AC&PID_12A8%'"))
                using (var r = s.Get())
                {
                    foreach (ManagementObject o in r)
                    {
                        string id = Convert.ToString(o["PNPDeviceID"]);
                        // IDs containing &MI_ are interface child nodes, so only the parent
                        // composite device node is restarted.
                        if (!string.IsNullOrEmpty(id)
                            && id.StartsWith(@"USB\VID_05AC&PID_12A8", StringComparison.OrdinalIgnoreCase)
                            && id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0)
                            devices.Add(id);
                    }
                }

                foreach (var id in devices)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "pnputil.exe",
                        Arguments = "/restart-device \"" + id + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    var p = new Process { StartInfo = psi };
                    p.Start();
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                        LogIOS("Apple USB device restart timed out: " + id, true);
                    }
                    else LogIOS("Apple USB device restart exit=" + p.ExitCode + " id=" + id, true);
                }
            }
            catch (Exception ex) { LogIOS("RestartAppleIPhoneUsbDevices: " + ex.Message, true); }
        }

        private List<string> FindFastCatAppleWinUsbPackages()
        {
            // A case-insensitive set means an INF shared by several device instances is queued for
            // deletion only once.
            var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The walk covers USB enumeration keys whose name starts with APPLE_USB_VID. For
                // each instance it follows the Driver value to its class key, which holds the
                // provider, matching ID and INF path.
                using (var usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    if (usb == null) return new List<string>();
                    foreach (var vidStr in usb.GetSubKeyNames())
                    {
                        if (!vidStr.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase)) continue;
                        using (var vidKey = usb.OpenSubKey(vidStr))
                        {
                            if (vidKey == null) continue;
                            foreach (var instanceStr in vidKey.GetSubKeyNames())
                            {
                                using (var devKey = vidKey.OpenSubKey(instanceStr))
                                {
                                    if (devKey == null) continue;
                                    // Instances with no Driver value have no bound driver and are
                                    // skipped.
                                    var driverGuidRaw = devKey.GetValue("Driver") as string;
                                    if (string.IsNullOrEmpty(driverGuidRaw)) continue;
                                    using (var driverKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                        @"SYSTEM\CurrentControlSet\Control\Class\" + driverGuidRaw))
                                    {
                                        if (driverKey == null) continue;
                                        var provider = Convert.ToString(driverKey.GetValue("ProviderName"));
                                        var matching = Convert.ToString(driverKey.GetValue("MatchingDeviceId"));
                                        var infPath = Convert.ToString(driverKey.GetValue("InfPath"));
                                        var devMfg = Convert.ToString(devKey.GetValue("Mfg"));

                                        // A package counts as stale only when all three tests
                                        // pass: a libwdi provider or a FastCat manufacturer, an
                                        // APPLE_USB_VID match, and an oem*.inf file name.
                                        bool providerIsFastCat =
                                            provider.IndexOf("libwdi", StringComparison.OrdinalIgnoreCase) >= 0
                                            || devMfg.IndexOf("FastCat", StringComparison.OrdinalIgnoreCase) >= 0;
                                        bool matchingIsApple =
                                            matching.IndexOf(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase) >= 0
                                            || vidStr.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase);
                                        // Convert.ToString turns a missing registry value into an
                                        // empty string, so the string calls here cannot receive
                                        // null; an empty InfPath simply fails the oem check.
                                        var infName = Path.GetFileName(infPath);
                                        bool isOemInf = infName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                                            && infName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
                                        if (providerIsFastCat && matchingIsApple && isOemInf) packages.Add(infName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { LogIOS("FindFastCatAppleWinUsbPackages: " + ex.Message, true); }
            // If an exception stops the walk part-way, the packages already found are still
            // returned.
            return new List<string>(packages);
        }

        private void RestartAppleMobileDeviceService()
        {
            try
            {
                using (var sc = new ServiceController("Apple Mobile Device Service"))
                {
                    sc.Refresh();
                    // Stop is requested only when the service is not already stopped or stopping.
                    // Each WaitForStatus throws after 10s without reaching the state; the
                    // exception skips the remaining steps and is logged.
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                        sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    LogIOS("Apple Mobile Device Service restarted after driver repair", true);
                }
            }
            catch (Exception ex) { LogIOS("RestartAppleMobileDeviceService: " + ex.Message, true); }
        }

        // Phone is plugged in but AMDS isn't running. Ask user once.
        // Two cases:
        //   1. MSI is bundled in drivers\ → offer to install it.
        //   2. MSI NOT bundled → show the "missing driver" information dialog.
        private void MaybeOfferAmdsInstall()
        {
            // The installer is looked for in a drivers folder beside the executable, not in the
            // working directory.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var msi = Path.Combine(dir, "drivers", "AppleMobileDeviceSupport64.msi");
            bool bundled = File.Exists(msi);
            LogIOS("MaybeOfferAmdsInstall: bundled=" + bundled + " path=" + msi, true);

            try
            {
                // This runs on the watcher thread, so the dialogs are marshalled to the UI thread.
                // BeginInvoke throws if the window handle does not exist, and that exception is
                // logged.
                this.BeginInvoke((Action)delegate {
                    if (bundled)
                    {
                        if (AppleDriverDialog.ShowInstallPrompt(this, darkTheme) == DialogResult.Yes)
                        {
                            // InstallAmdsSilent waits for msiexec and sleeps, so it runs on a pool
                            // thread and the window keeps responding; its prompts are marshalled.
                            ThreadPool.QueueUserWorkItem(delegate { InstallAmdsSilent(msi); });
                        }
                    }
                    else
                    {
                        AppleDriverDialog.ShowMissingDriverInfo(this, darkTheme);
                    }
                });
            }
            catch (Exception ex) { LogIOS("MaybeOfferAmdsInstall BeginInvoke: " + ex.Message, true); }
        }

        // Elevated msiexec install with a basic progress UI (/qb) and no
        // automatic restart. After msiexec returns, a PnP rescan is triggered;
        // if the iPhone is still not visible to usbmuxd the user is asked
        // once to replug the cable.
        private void InstallAmdsSilent(string msiPath)
        {
            // -1 is only an initial value; it is replaced by the real exit code once msiexec runs.
            int exit = -1;
            try
            {
                LogIOS("InstallAmdsSilent: starting msiexec /i " + msiPath, true);
                // The runas verb with UseShellExecute triggers an elevation prompt. If the user
                // declines, Start throws and the catch block reports the failure.
                var psi = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = "/i \"" + msiPath + "\" /qb /norestart",
                    UseShellExecute = true,
                    Verb = "runas",
                };
                var p = new Process { StartInfo = psi };
                p.Start();
                // The wait has no timeout, so this pool thread stays blocked until the installer
                // finishes.
                p.WaitForExit();
                exit = p.ExitCode;
                LogIOS("InstallAmdsSilent: msiexec exit=" + exit, true);
            }
            catch (Exception ex)
            {
                LogIOS("InstallAmdsSilent failed: " + ex.Message, true);
                try {
                    this.BeginInvoke((Action)delegate {
                        MessageBox.Show("安装 Apple 设备驱动失败:\n" + ex.Message, "安装失败",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                } catch {}
                return;
            }

            // Exit code 3010: Windows asks for a reboot.
            if (exit == MSI_REBOOT_REQUIRED)
            {
                LogIOS("InstallAmdsSilent: exit=3010 reboot required", true);
                PromptRebootForAmds();
                return;
            }

            // Any other non-zero exit is a failed or rolled-back install.
            if (exit != 0)
            {
                LogIOS("InstallAmdsSilent: msiexec failed exit=" + exit, true);
                try {
                    this.BeginInvoke((Action)delegate {
                        MessageBox.Show("安装 Apple 设备驱动失败:\nmsiexec 退出码 " + exit, "安装失败",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                } catch {}
                return;
            }

            // Exit 0 path. Give AMDS a moment to start, then probe.
            Thread.Sleep(2000);
            // About 5 seconds of waiting surround the rescan so the newly installed service can
            // start before visibility is probed.
            TryPnpRescan();
            Thread.Sleep(3000);

            // When the phone is already visible nothing is shown. Otherwise the user is asked to
            // replug the cable, and this prompt is given once per install.
            if (IsIPhoneVisibleToUsbmuxd())
            {
                LogIOS("InstallAmdsSilent: iPhone visible to usbmuxd, all set", true);
                return;
            }
            LogIOS("InstallAmdsSilent: iPhone not yet visible — prompting replug", true);
            try {
                this.BeginInvoke((Action)delegate {
                    MessageBox.Show("Apple 设备驱动已安装。\n" +
                        "请把 iPhone 数据线拔下来再插回去(无需重启),\n" +
                        "插好后在 iPhone 上点\"信任此电脑\"。\n" +
                        "然后打开 FastCat app 即可。",
                        "驱动已安装", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            } catch {}
        }

        private void PromptRebootForAmds()
        {
            try
            {
                // The reboot question is shown on the UI thread. Only a Yes answer calls
                // TriggerReboot; No just closes the dialog.
                this.BeginInvoke((Action)delegate {
                    var r = MessageBox.Show(
                        "Apple 设备驱动已安装,但有一部分内核驱动文件需要重启 Windows 才能加载\n" +
                        "(这是 Windows 的限制,只这一次,以后再用 FastCat 永远不用再重启)。\n\n" +
                        "是否现在重启电脑?\n" +
                        "  • 是 → 现在重启(电脑会在 10 秒后自动重启,记得保存其他文件)\n" +
                        "  • 否 → 稍后自己重启,重启之后再打开 FastCat 即可",
                        "需要重启 Windows 一次",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (r == DialogResult.Yes)
                    {
                        TriggerReboot();
                    }
                });
            }
            catch (Exception ex) { LogIOS("PromptRebootForAmds: " + ex.Message, true); }
        }
    }
}
