/*
 * Builds the console-style dashboard of the main form and keeps it in step with USB devices and
 * with the output of helper child processes. A thread-pool poll enumerates present USB devices
 * and, on the UI thread, adds or removes cards in the shared devices dictionary, keyed
 * "ios_host:<id>" or "phone:<serial>". Child-process lines reach OnChildLine on reader threads and
 * are marshalled through UIRun to ParseRelayStatus. That parser updates per-serial sets
 * (connected, stopped, hello-pending, ready streak, first-seen time, last transfer sample) and the
 * speed labels. A one-second timer then turns those sets into each card's rank and hint in
 * RefreshPhoneCards, and RenderDevices redraws. The parsing and reconcile methods touch the shared
 * collections only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// 控制台模式:纯状态看板。
    /// 解析中继日志行,统计在线设备、总下载、总上传、运行时长。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Schedules a restart in 10 seconds with the shutdown tool, started through the shell with
        /// the runas verb so Windows asks for elevation.
        /// </summary>
        private void TriggerReboot()
        {
            try
            {
                LogIOS("TriggerReboot: shutdown /r /t 10", persist: true);
                var psi = new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 10 /c \"FastCat 完成 Apple 驱动安装,重启后即可使用\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any exception from Process.Start lands here; the failure is logged, then the
                // user is asked to restart by hand.
                LogIOS("TriggerReboot failed: " + ex.Message, persist: true);
                try
                {
                    // BeginInvoke queues the message box on the UI thread, so this method can be
                    // called from a worker thread; the empty catch covers a form whose handle is
                    // gone.
                    this.BeginInvoke((Action)(() =>
                        MessageBox.Show("启动重启命令失败,请手动重启电脑:\n" + ex.Message,
                            "重启失败", MessageBoxButtons.OK, MessageBoxIcon.Exclamation)));
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks pnputil, elevated through runas, to rescan the device tree and blocks the calling
        /// thread until it exits, so call it off the UI thread. Failures are only logged.
        /// </summary>
        private void TryPnpRescan()
        {
            // 用 pnputil 触发设备树重扫。
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = "pnputil.exe";
                    process.StartInfo.Arguments = "/scan-devices";
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // The exit code read below is only valid after WaitForExit returns.
                    process.WaitForExit();
                    LogIOS("TryPnpRescan: pnputil /scan-devices exit=" + process.ExitCode, persist: true);
                }
            }
            catch (Exception e)
            {
                LogIOS("TryPnpRescan: " + e.Message, persist: true);
            }
        }

        /// <summary>
        /// Returns true when the native core reports at least one device. An exception is logged
        /// and reported as false, so "not visible" also covers a failing core.
        /// </summary>
        private bool IsIPhoneVisibleToUsbmuxd()
        {
            try
            {
                var n = FastCatCore.IosDeviceCount();
                LogIOS("IsIPhoneVisibleToUsbmuxd: count=" + n, persist: true);
                return n > 0;
            }
            catch (Exception e)
            {
                LogIOS("IsIPhoneVisibleToUsbmuxd: " + e.Message, persist: true);
                return false;
            }
        }

        /// <summary>
        /// Looks in the registry enumeration tree for a USB subkey whose name begins with
        /// APPLE_USB_VID, case-insensitively. Unlike EnumeratePresentUsbInstanceIds, it does not
        /// ask SetupAPI for present devices only; it reads whatever subkeys that registry key
        /// holds.
        /// </summary>
        private bool IsAppleDeviceConnected()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    // A missing key means no match rather than an error.
                    if (k == null) return false;
                    foreach (var sub in k.GetSubKeyNames())
                    {
                        if (sub.StartsWith(APPLE_USB_VID, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogIOS("IsAppleDeviceConnected: " + e.Message, persist: true);
            }
            // Reached when no subkey matched or when the registry read threw.
            return false;
        }

        /// <summary>persist 为 true 时把 IOS 诊断行写入 gui 诊断日志。</summary>
        private void LogIOS(string msg, bool persist = true)
        {
            // With persist false the message is dropped entirely; every call in this file passes
            // true or uses the default.
            if (persist) DiagAppendCore("gui", msg);
        }

        /// <summary>
        /// Raises shuttingDown first, then stops the native core and kills all four helper
        /// processes. It clears the fields so a later start does not see stale Process objects.
        /// </summary>
        public void StopIOSBridge()
        {
            shuttingDown = true;
            FastCatCore.StopAll();
            SafeKill(iosHostProcess);
            SafeKill(rndisHostProcess);
            SafeKill(relayProcess);
            SafeKill(iosRelayProcess);
            iosHostProcess = null;
            rndisHostProcess = null;
            relayProcess = null;
            iosRelayProcess = null;
        }

        /// <summary>
        /// Starts a hidden helper with redirected standard streams, working in the application
        /// directory. The returned Process is owned by the caller and is later passed to SafeKill.
        /// </summary>
        private Process SpawnChild(string fileName, string args, string tag)
        {
            var p = new Process();
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = args;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
            p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Without EnableRaisingEvents the Exited handler below would never fire.
            p.EnableRaisingEvents = true;

            // Output and error events run on thread-pool reader threads. Each non-null line is
            // logged with its tag and handed to OnChildLine, which does the UI-thread marshalling.
            // A null Data marks the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    LogIOS("[" + tag + "] " + e.Data, persist: true);
                    OnChildLine(tag, e.Data);
                }
            };
            p.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    LogIOS("[" + tag + "][err] " + e.Data, persist: true);
                    OnChildLine(tag, e.Data);
                }
            };
            p.Exited += (s, e) =>
            {
                int code = -1;
                // ExitCode can throw if the process object is already in a bad state; the log then
                // shows -1.
                try { code = p.ExitCode; } catch { }
                LogIOS("[" + tag + "] exited code=" + code, persist: true);
            };

            p.Start();
            // Asynchronous reading must begin after Start; calling BeginOutputReadLine earlier
            // throws.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Kills only a live process. Null is ignored, and exceptions such as the process exiting
        /// between the check and Kill are logged, not rethrown.
        /// </summary>
        private void SafeKill(Process p)
        {
            try { if (p != null && !p.HasExited) p.Kill(); } catch (Exception e) { LogIOS("SafeKill: " + e.Message, persist: true); }
        }

        /// <summary>
        /// Any failure, including a service that is not installed, reads as not running.
        /// </summary>
        private bool IsAppleMobileDeviceServiceRunning()
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController("Apple Mobile Device Service"))
                    return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces the designer layout with a single-column dashboard and starts the timers and
        /// the USB poll that keep it current. It must run on the UI thread because it creates
        /// controls and WinForms timers.
        /// </summary>
        public void InitDashboard()
        {
            usbSpeedToolTip = new ToolTip(components)
            {
                AutoPopDelay = 12000,
                InitialDelay = 250,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // 应用控制台主面板。关掉窗体自带的表格/状态栏。
            try { if (DGVUSBList != null) DGVUSBList.Visible = false; } catch { }
            // Each designer control is hidden in its own try, so one missing or failing control
            // does not stop the rest.
            try { if (panel1 != null) panel1.Visible = false; } catch { }
            try { if (statusStrip1 != null) statusStrip1.Visible = false; } catch { }
            try { if (MSMain != null) { MSMain.Visible = true; MainMenuStrip = MSMain; } } catch { }
            Text = "有线快猫 · 电脑端";
            BackColor = CBg;
            ClientSize = new Size(468, 560);
            MinimumSize = new Size(420, 460);

            // root — 最外层,BgColor 铺底 + 边距。
            uiHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = CBg,
                Padding = new Padding(22, 38, 22, 20)
            };

            // Rows 0 to 2 (header, speed card, device count label) size to their content. Row 3
            // takes 100 percent, so the device list gets all remaining height and scrolls.
            var rootLayout = new TableLayoutPanel
            {
                Dock       = DockStyle.Fill,
                ColumnCount= 1,
                RowCount   = 4,
                BackColor  = CBg,
            };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = CBg };
            uiTitle = new Label
            {
                Text = "有线快猫",
                ForeColor = CWhite,
                Font = new Font(UiFontName, 17f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(2, 4)
            };
            uiSub = new Label
            {
                Text = "电脑端 · USB 网络共享",
                ForeColor = CGray,
                Font = new Font(UiFontName, 9f),
                AutoSize = true,
                Location = new Point(3, 36)
            };
            lblStatusPill = new Label
            {
                Text = "启动中",
                ForeColor = Color.White,
                BackColor = COrange,
                Font = new Font(UiFontName, 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(80, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The header width here is still the default, so the Resize handler below recomputes
            // the pill's position and rounding once layout assigns a real width.
            lblStatusPill.Location = new Point(header.Width - 80, 8);
            header.Resize += (s, e) =>
            {
                lblStatusPill.Location = new Point(header.Width - lblStatusPill.Width, 8);
                Round(lblStatusPill, 14);
            };
            header.Controls.Add(uiTitle);
            header.Controls.Add(uiSub);
            header.Controls.Add(lblStatusPill);

            // SpeedCard
            var speed = new Panel
            {
                Dock = DockStyle.Top,
                Height = 130,
                BackColor = CCard,
                Margin = new Padding(0, 12, 0, 0)
            };
            uiSpeedCard = speed;
            // Rounding is recomputed on resize because the region depends on the current size;
            // Round skips the work when size and radius are unchanged.
            speed.Resize += (s, e) => Round(speed, 16);

            lblDown = new Label
            {
                Text = "↓ 0 B/s",
                ForeColor = CGreen,
                Font = new Font(UiFontName, 18f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 16)
            };

            lblUp = new Label
            {
                Text = "↑ 0 B/s",
                ForeColor = CWhite,
                Font = new Font(UiFontName, 18f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(210, 16)
            };

            lblAgg = new Label
            {
                Text = "累计 ↓ 0 B  ↑ 0 B   ·   运行 00:00",
                ForeColor = CGray,
                Font = new Font(UiFontName, 9f),
                AutoSize = true,
                Location = new Point(20, 56)
            };

            // 网络趋势图,Anchor Top+Left+Right
            sparkPanel = new Panel
            {
                BackColor = CCard,
                Location = new Point(16, 80),
                Height = 40,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // SparkPaint draws the trend; PushDownSample invalidates this panel after each new
            // sample.
            sparkPanel.Paint += SparkPaint;

            speed.Controls.Add(lblDown);
            speed.Controls.Add(lblUp);
            speed.Controls.Add(lblAgg);
            speed.Controls.Add(sparkPanel);
            // The chart starts at x=16, so subtracting 32 leaves equal 16-pixel margins. For
            // example, a 400-pixel card gives a 368-pixel chart.
            speed.Resize += (s, e) =>
            {
                // 趋势图宽度跟着卡片宽度撑满
                sparkPanel.Width = speed.Width - 32;
            };

            // Device section label
            lblDevCount = new Label
            {
                Text = "已连接设备 (0)",
                ForeColor = CGray,
                Font = new Font(UiFontName, 9f, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(2, 16, 0, 8),
                Dock = DockStyle.Top
            };

            // Device list
            deviceList = new DoubleBufferedFlow
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = CBg
            };
            // Rows are resized whenever the list width changes, e.g. when a scrollbar appears.
            deviceList.Resize += (s, e) => ResizeRows();

            rootLayout.Controls.Add(header, 0, 0);
            rootLayout.Controls.Add(speed, 0, 1);
            rootLayout.Controls.Add(lblDevCount, 0, 2);
            rootLayout.Controls.Add(deviceList, 0, 3);

            // 让 root 子项宽度跟随 root 自身
            foreach (Control c in new Control[] { header, speed, deviceList })
                c.Width = rootLayout.Width;

            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            speed.Anchor  = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            uiHost.Controls.Add(rootLayout);
            Controls.Add(uiHost);
            uiHost.SendToBack();

            AddThemeMenu();

            AddSpeedTestMenu();

            AddHotspotClientPreviewMenu();

            RenderDevices();
            // Every 3 seconds the pill turns to the gray not-running state if no status line has
            // arrived for more than 12 seconds. Before the first status line, lastRelayLine is
            // MinValue and the check is skipped, so the initial pill stays.
            var lineTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            lineTimer.Tick += (s, e) =>
            {
                if (lastRelayLine != DateTime.MinValue && (DateTime.Now - lastRelayLine).TotalSeconds > 12)
                    SetPill("未运行", CGray);
            };
            lineTimer.Start();
            var durTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            durTimer.Tick += (s, e) =>
            {
                // Runs once a second so running durations tick and phone ranks move on time-based
                // rules, such as the 4-second grace in RefreshPhoneCards.
                RefreshDurations();
                RefreshPhoneCards();
            };
            durTimer.Start();

            // 每 3 秒在后台线程扫描一次 USB 设备。
            var usbTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            // The WinForms timer fires on the UI thread, but the SetupAPI scan is pushed to the
            // thread pool; PollUsb's own guard drops a tick while a scan is still running.
            usbTimer.Tick += (s, e) => ThreadPool.QueueUserWorkItem(_ => PollUsb());
            usbTimer.Start();

            // 初始化一次 USB 探测
            ThreadPool.QueueUserWorkItem(_ => PollUsb());
        }

        /// <summary>
        /// Scans present USB devices, splits them into vendor 05AC short IDs and other phone
        /// serials, then reconciles cards on the UI thread. Only one scan runs at a time.
        /// </summary>
        private void PollUsb()
        {
            // Exchange returns the old flag value; non-zero means another scan holds it, so this
            // call returns without touching the flag.
            if (Interlocked.Exchange(ref usbPollInProgress, 1) != 0)
                return;

            var iosHex = new List<string>();
            var androidIds = new List<string>();
            try
            {
                var usbDevices = EnumeratePresentUsbInstanceIds();
                // A null list means enumeration failed. Returning here still runs the finally
                // below, and no reconcile happens, so existing cards are left as they are rather
                // than being removed.
                if (usbDevices == null) return;

                foreach (var u in usbDevices)
                {
                    // 只取 USB 设备本身的实例 ID(USB\VID_xxxx&PID_xxxx\<serial>),按 VID 区分 Apple 与其他手机
                    var m = Regex.Match(u.Trim(),
                        @"^USB\\VID_([0-9A-Fa-f]{4})&PID_[0-9A-Fa-f]{4}\\(\S+)$",
                        RegexOptions.IgnoreCase);
                    // The pattern only accepts device-level IDs. An interface ID such as
                    // USB\VID_1234&PID_5678&MI_00\... fails because a backslash must follow the
                    // four PID digits.
                    if (!m.Success) continue;
                    var vid = m.Groups[1].Value.ToUpperInvariant();
                    var sn  = m.Groups[2].Value.Trim();
                    if (vid == "05AC") // Apple
                    {
                        // 取序列号开头的十六进制部分,截前 8 位作为短 ID
                        var hex = new string(sn.TakeWhile(Uri.IsHexDigit).ToArray());
                        // Serials shorter than 8 hex digits are ignored. Example: serial
                        // "ABCDEF0123XYZ" yields hex prefix "ABCDEF0123" and short ID "ABCDEF01";
                        // the case is kept as found.
                        if (hex.Length >= 8)
                            iosHex.Add(hex.Substring(0, 8));
                    }
                    else if (Regex.IsMatch(u, PhoneVidPattern, RegexOptions.IgnoreCase))
                    {
                        // Android 手机：seed phone:serial 卡片
                        androidIds.Add(sn);
                    }
                }
            }
            catch { return; }
            finally { Interlocked.Exchange(ref usbPollInProgress, 0); }

            // 在 UI 线程上按扫描结果对账 ios_host:<id> 与 phone:<sn> 卡片。
            UIRun(() => ReconcilePlugged(
                iosHex.Distinct().ToList(),
                androidIds.Distinct().ToList()));
        }

        /// <summary>
        /// Lists instance IDs of present USB devices through SetupAPI. Any failure returns null
        /// instead of a partial list, and the device info set is always destroyed.
        /// </summary>
        private static List<string> EnumeratePresentUsbInstanceIds()
        {
            var set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, 6u /* DIGCF_PRESENT | DIGCF_ALLCLASSES */);
            // Flag 6 requests present devices across all classes, with "USB" as the enumerator
            // filter.
            if (set == INVALID_HANDLE_VALUE) return null;

            var result = new List<string>();
            try
            {
                for (uint idx = 0; ; idx++)
                {
                    var data = new SP_DEVINFO_DATA
                    {
                        cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA))
                    };
                    // Enumeration ends when SetupDiEnumDeviceInfo fails with ERROR_NO_MORE_ITEMS;
                    // any other failure aborts the whole scan.
                    if (!SetupDiEnumDeviceInfo(set, idx, ref data))
                    {
                        if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS) break;
                        return null;
                    }

                    uint requiredSize;
                    // The first call passes no buffer only to learn the needed length in
                    // characters; it is expected to fail with ERROR_INSUFFICIENT_BUFFER.
                    var firstResult = SetupDiGetDeviceInstanceId(
                        set, ref data, null, 0, out requiredSize);
                    var detailError = Marshal.GetLastWin32Error();
                    if (!firstResult && detailError != ERROR_INSUFFICIENT_BUFFER) return null;
                    const uint maxInstanceIdChars = 32768;
                    // A zero size or one above 32768 characters is treated as a failure, so a bad
                    // length never sizes the buffer.
                    if (requiredSize == 0 || requiredSize > maxInstanceIdChars) return null;
                    var instanceId = new StringBuilder(checked((int)requiredSize));
                    // The second call fills a buffer of exactly the reported length, which
                    // includes the terminating null.
                    if (!SetupDiGetDeviceInstanceId(
                        set, ref data, instanceId, requiredSize, out requiredSize))
                        return null;
                    result.Add(instanceId.ToString());
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
            return result;
        }

        /// <summary>
        /// Brings the cards in line with one USB scan and redraws once at the end, and only if
        /// something changed. It runs on the UI thread through UIRun.
        /// </summary>
        private void ReconcilePlugged(List<string> iosHex, List<string> androidIds)
        {
            // Before InitDashboard has built the list there is nothing to reconcile.
            if (deviceList == null) return;
            bool needRender = false;

            var iosKeys = new HashSet<string>(iosHex.Select(h => "ios_host:" + h));
            foreach (var h in iosHex)
            {
                var k = "ios_host:" + h;
                if (!devices.ContainsKey(k))
                {
                    // A newly seen ID starts at rank 0 with a hint asking the user to tap trust on
                    // the phone.
                    devices[k] = new Dev { transport = "iOS", name = h, rank = 0, hint = "请在手机点\"信任\"" };
                    needRender = true;
                }
            }
            // Only cards at rank 1 or lower disappear when their ID is missing from the scan; a
            // card raised above rank 1 stays even if the scan no longer lists it.
            foreach (var k in devices.Keys.Where(k => k.StartsWith("ios_host:")
                && devices[k].rank <= 1 && !iosKeys.Contains(k)).ToList())
            {
                devices.Remove(k);
                needRender = true;
            }

            var plugged = new HashSet<string>(androidIds.Select(NormalizeSerial));
            // EnsurePhoneCard ignores serials it already has and redraws by itself for new ones.
            foreach (var s in plugged) EnsurePhoneCard(s);

            // A phone card whose serial is not in this scan is dropped, even if it was created
            // from a relay line. Every per-serial record goes with it, so a replugged phone starts
            // fresh.
            foreach (var k in devices.Keys.Where(k => k.StartsWith("phone:") && !plugged.Contains(SerialOfKey(k))).ToList())
            {
                var s = SerialOfKey(k);
                devices.Remove(k);
                phoneConnected.Remove(s);
                phoneSince.Remove(s);
                phoneStopped.Remove(s);
                adbReady.Remove(s);
                xferLast.Remove(s);
                aoaHelloPending.Remove(s);
                legacyReadyStreak.Remove(s);
                needRender = true;
            }

            if (needRender) RenderDevices();
        }

        /// <summary>
        /// Clips a control to a rounded rectangle of radius r. A per-control cache skips the work
        /// while size, radius and region are unchanged. Zero-sized or disposed controls are left
        /// alone.
        /// </summary>
        private void Round(Control c, int r)
        {
            if (c == null || c.IsDisposed || c.Width <= 0 || c.Height <= 0) return;
            RoundedRegionState state;
            if (roundedRegionStates.TryGetValue(c, out state)
                && state.Width == c.Width && state.Height == c.Height && state.Radius == r
                && c.Region != null)
                return; // 尺寸+圆角都没变,无需重算
            IntPtr hrgn = IntPtr.Zero;
            Region fromHrgn = null;
            try
            {
                // +1 避免区域少 1px
                hrgn = CreateRoundRectRgn(0, 0, c.Width + 1, c.Height + 1, r, r);
                if (hrgn == IntPtr.Zero) return;
                // FromHrgn 会拿 hrgn 的一份副本
                fromHrgn = Region.FromHrgn(hrgn);
                // 新区域赋值后再丢掉旧的托管 Region
                Region oldRegion = c.Region;
                c.Region = fromHrgn;
                // From here the control owns the region; clearing the local keeps finally from
                // disposing it.
                fromHrgn = null; // 已交给控件,不再由本方法 Dispose
                if (oldRegion != null)
                {
                    try { oldRegion.Dispose(); } catch { /* 控件可能已处于销毁中 */ }
                }
                if (state == null)
                {
                    state = new RoundedRegionState();
                    roundedRegionStates[c] = state;
                    // The cache entry is removed when the control is disposed, so the dictionary
                    // does not keep dead controls.
                    c.Disposed += RoundedControlDisposed;
                }
                state.Width = c.Width;
                state.Height = c.Height;
                state.Radius = r;
            }
            catch { /* 窗口销毁中 / 上下文失效:放弃圆角 */ }
            finally
            {
                if (fromHrgn != null) fromHrgn.Dispose();
                // Region.FromHrgn 只复制区域,原始 GDI region handle 必须释放,否则 HRGN 泄漏。
                if (hrgn != IntPtr.Zero)
                {
                    // DeleteObject runs on every path that created the handle, including early
                    // return and exceptions.
                    try { DeleteObject(hrgn); } catch { }
                }
            }
        }

        private void RoundedControlDisposed(object sender, EventArgs e)
        {
            var c = sender as Control;
            if (c != null) roundedRegionStates.Remove(c);
        }

        /// <summary>
        /// Changes the pill text and color, then re-rounds it. The radius used here is 13 while the
        /// header resize uses 14, so alternating calls rebuild the region each time.
        /// </summary>
        private void SetPill(string text, Color bg)
        {
            if (lblStatusPill == null) return;
            lblStatusPill.Text = text;
            lblStatusPill.BackColor = bg;
            Round(lblStatusPill, 13);
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. It is dropped silently if the form
        /// has no handle yet or is disposed, and exceptions from a handle being destroyed mid-call
        /// are swallowed.
        /// </summary>
        private void UIRun(Action a)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        private void OnChildLine(string tag, string line)
        {
            // A null lblDown means the dashboard has not been built, so early lines are dropped
            // instead of touching missing labels.
            if (line == null || lblDown == null) return;
            UIRun(() =>
            {
                ParseRelayStatus(tag, line);
                ParseBridge(tag, line);
            });
        }

        /// <summary>
        /// Handles only "relay" lines. The patterns are tried in a fixed order, and the first match
        /// updates state and returns. A line matching none of them may still be a status line,
        /// which drives the header labels, the pill and the trend chart.
        /// </summary>
        private void ParseRelayStatus(string tag, string line)
        {
            if (tag != "relay") return;
            // This check does not return, so a line containing "listening on" still goes through
            // the patterns below.
            if (line.Contains("listening on")) SetPill("运行中", CGreen);

            var stopped = RxAoaStopped.Match(line);
            if (stopped.Success)
            {
                MarkPhoneStopped(stopped.Groups[1].Value);
                return;
            }

            var usbSpeedMatch = RxAoaUsbSpeed.Match(line);
            if (usbSpeedMatch.Success)
            {
                var serial = NormalizeSerial(usbSpeedMatch.Groups[1].Value);
                EnsurePhoneCard(serial);
                Dev dev;
                // EnsurePhoneCard only skips an empty serial, so this lookup fails only when the
                // serial is empty.
                if (devices.TryGetValue("phone:" + serial, out dev))
                {
                    // An unmatched optional group clears the stored speed. Only an actual change
                    // triggers a redraw.
                    var usbSpeed = usbSpeedMatch.Groups[2].Success ? usbSpeedMatch.Groups[2].Value : null;
                    if (!string.Equals(dev.usbSpeed, usbSpeed, StringComparison.Ordinal))
                    {
                        dev.usbSpeed = usbSpeed;
                        RenderDevices();
                    }
                }
                return;
            }

            var xfer = RxAoaXfer.Match(line);
            if (xfer.Success)
            {
                var serial = NormalizeSerial(xfer.Groups[1].Value);
                // The two numbers are cumulative byte counters, so rates come from the difference
                // with the previous sample of the same serial.
                long down = long.Parse(xfer.Groups[2].Value);
                long up = long.Parse(xfer.Groups[3].Value);
                var now = DateTime.Now;
                XferSample last;
                if (xferLast.TryGetValue(serial, out last))
                {
                    long deltaDown = down - last.down;
                    long deltaUp = up - last.up;
                    double seconds = (now - last.t).TotalSeconds;
                    Dev dev;
                    // Samples closer than 0.2 s are not turned into rates, so a tiny interval
                    // cannot spike them. Example: down goes from 1,000,000 to 1,500,000 in 1 s,
                    // giving 500,000 B/s. A drop below the previous value clamps to 0.
                    if (seconds > 0.2 && devices.TryGetValue("phone:" + serial, out dev))
                    {
                        dev.downRate = (long)Math.Max(0d, deltaDown / seconds);
                        dev.upRate = (long)Math.Max(0d, deltaUp / seconds);
                        RefreshDurations();
                    }
                    // 握手后双向都有流量连续两次,视为已连通
                    if (aoaHelloPending.Contains(serial) && !phoneConnected.Contains(serial))
                    {
                        int previous;
                        // After a hello, xferLast is cleared, so the first transfer line only
                        // stores a sample. The next line with both directions growing makes the
                        // streak 1, the one after makes it 2 and marks the phone connected. Any
                        // line where either direction did not grow resets the streak to 0.
                        int streak = deltaDown > 0 && deltaUp > 0
                            ? (legacyReadyStreak.TryGetValue(serial, out previous) ? previous + 1 : 1)
                            : 0;
                        legacyReadyStreak[serial] = streak;
                        if (streak >= 2) MarkPhoneConnected(serial);
                    }
                }
                xferLast[serial] = new XferSample { down = down, up = up, t = now };
                return;
            }

            var aoaUp = RxAoaUp.Match(line);
            if (aoaUp.Success)
            {
                MarkPhoneConnected(aoaUp.Groups[1].Value);
                return;
            }

            var hello = RxAoaHello.Match(line);
            if (hello.Success)
            {
                var serial = NormalizeSerial(hello.Groups[1].Value);
                // A hello starts the traffic-based readiness check above and clears the previous
                // sample so old counters are not diffed against new ones.
                aoaHelloPending.Add(serial);
                legacyReadyStreak[serial] = 0;
                xferLast.Remove(serial);
                EnsurePhoneCard(serial);
                return;
            }

            var connecting = RxAoaConnecting.Match(line);
            if (connecting.Success)
            {
                EnsurePhoneCard(connecting.Groups[1].Value);
                return;
            }

            var aoaDown = RxAoaDown.Match(line);
            if (aoaDown.Success)
            {
                MarkPhoneDisconnected(aoaDown.Groups[1].Value);
                return;
            }

            var status = RxStatus.Match(line);
            if (!status.Success) return;
            // If parsing fails, TryParse sets relayOnline to 0. RefreshPhoneCards compares this
            // count with the number of connected phones.
            int.TryParse(status.Groups[1].Value, out relayOnline);
            lastRelayLine = DateTime.Now;
            RefreshPill();
            lblDown.Text = "↓ " + status.Groups[2].Value;
            lblUp.Text = "↑ " + status.Groups[3].Value;
            lblAgg.Text = "累计 ↓ " + status.Groups[4].Value + "  ↑ " + status.Groups[5].Value + "   ·   运行 " + status.Groups[6].Value;
            // The totals are parsed back from the display text, so they carry the text's rounding;
            // RefreshPhoneCards splits them among ADB-only phones.
            relayTotalDown = ParseRate(status.Groups[2].Value);
            relayTotalUp = ParseRate(status.Groups[3].Value);
            // Marks when the totals were measured; RefreshPhoneCards only uses them while they are
            // at most 6 seconds old.
            lastRelayRateAt = DateTime.Now;
            PushDownSample(relayTotalDown);
        }

        private static string AoaName(string serial)
        {
            return "Android · " + serial;
        }

        /// <summary>
        /// Returns the text after the last colon, or the whole key if there is none; "phone:abc"
        /// gives "abc".
        /// </summary>
        private static string SerialOfKey(string key)
        {
            int idx = key.LastIndexOf(':');
            return idx < 0 ? key : key.Substring(idx + 1);
        }

        private void RefreshPill()
        {
            SetPill("运行中", CGreen);
        }

        /// <summary>
        /// Serial comparisons everywhere go through this, so case and surrounding spaces do not
        /// create duplicate cards; null becomes empty.
        /// </summary>
        private static string NormalizeSerial(string s)
        {
            return (s ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Adds a card at rank 2 for a new non-empty serial. It never overwrites an existing one
        /// and records the first-seen time only if none is set.
        /// </summary>
        private void EnsurePhoneCard(string serial)
        {
            var sn = NormalizeSerial(serial);
            if (sn.Length == 0) return;
            var key = "phone:" + sn;
            if (devices.ContainsKey(key)) return;
            devices[key] = new Dev { transport = "USB", name = AoaName(sn), rank = 2 };
            // This time starts the 4-second window in which RefreshPhoneCards keeps an unconfirmed
            // phone at rank 2.
            if (!phoneSince.ContainsKey(sn)) phoneSince[sn] = DateTime.Now;
            RenderDevices();
        }

        /// <summary>
        /// Records a phone as connected and clears its pending, stopped and timing state; the
        /// card's rank moves to 3 on the next RefreshPhoneCards tick.
        /// </summary>
        private void MarkPhoneConnected(string serial)
        {
            var sn = NormalizeSerial(serial);
            if (sn.Length == 0) return;
            phoneConnected.Add(sn);
            phoneSince.Remove(sn);
            phoneStopped.Remove(sn);
            aoaHelloPending.Remove(sn);
            legacyReadyStreak.Remove(sn);
            EnsurePhoneCard(sn);
        }

        private void MarkPhoneDisconnected(string serial)
        {
            var sn = NormalizeSerial(serial);
            if (sn.Length == 0) return;
            phoneConnected.Remove(sn);
            aoaHelloPending.Remove(sn);
            legacyReadyStreak.Remove(sn);
            // Resetting the first-seen time gives a dropped phone 4 seconds at rank 2 before it
            // shows as not connected. The stopped set is not touched here.
            phoneSince[sn] = DateTime.Now;
        }

        private void MarkPhoneStopped(string serial)
        {
            var sn = NormalizeSerial(serial);
            if (sn.Length == 0) return;
            phoneConnected.Remove(sn);
            // Unlike a disconnect, a stopped phone drops straight to rank 0 on the next refresh,
            // unless it qualifies for rank 3 through ADB.
            phoneStopped.Add(sn);
            aoaHelloPending.Remove(sn);
            legacyReadyStreak.Remove(sn);
            phoneSince[sn] = DateTime.Now;
        }

        /// <summary>
        /// Derives every phone card's rank and hint from the per-serial sets, then splits relay
        /// traffic that no card accounts for among ADB-only connected phones. It redraws only if a
        /// card changed.
        /// </summary>
        private void RefreshPhoneCards()
        {
            bool changed = false;
            // True when the relay reports more online clients than phones known to be connected.
            // That lets an ADB-ready phone count as connected even without its own connect line.
            bool relayHasMore = relayOnline > phoneConnected.Count;

            foreach (var kv in devices)
            {
                if (!kv.Key.StartsWith("phone:")) continue;
                var serial = SerialOfKey(kv.Key);
                var dev = kv.Value;
                int rank;
                string hint;
                // Precedence: connected (or ADB-ready while the relay has extra clients) gives 3,
                // stopped gives 0, ADB-ready gives 2, otherwise 2 within 4 seconds of the
                // first-seen time and 0 after. A missing time counts as 999 seconds, so the result
                // is 0.
                if (phoneConnected.Contains(serial) || (adbReady.Contains(serial) && relayHasMore))
                {
                    rank = 3;
                    hint = null;
                }
                else if (phoneStopped.Contains(serial))
                {
                    rank = 0;
                    hint = "未连接";
                }
                else if (adbReady.Contains(serial))
                {
                    rank = 2;
                    hint = null;
                }
                else
                {
                    DateTime since;
                    double age = phoneSince.TryGetValue(serial, out since) ? (DateTime.Now - since).TotalSeconds : 999d;
                    if (age < 4d)
                    {
                        rank = 2;
                        hint = null;
                    }
                    else
                    {
                        rank = 0;
                        hint = "未连接";
                    }
                }
                if (dev.rank != rank || dev.hint != hint)
                {
                    // connectedAt is stamped only when a card first reaches rank 3 and cleared
                    // whenever it falls below.
                    if (rank >= 3 && dev.rank < 3) dev.connectedAt = DateTime.Now;
                    if (rank < 3) dev.connectedAt = null;
                    dev.rank = rank;
                    dev.hint = hint;
                    changed = true;
                }
            }

            // 只经 ADB 连通、没有自身速率的手机平分中继总速率中未归属的部分
            var shared = new List<Dev>();
            double knownDown = 0d, knownUp = 0d;
            foreach (var kv in devices)
            {
                if (!kv.Key.StartsWith("phone:")) continue;
                var dev = kv.Value;
                var serial = SerialOfKey(kv.Key);
                // A rank-3 phone reached only through ADB has no transfer lines of its own, so it
                // joins the group that shares the rest. Every other rank-3 card's own rates count
                // as already known.
                if (dev.rank >= 3 && adbReady.Contains(serial) && !phoneConnected.Contains(serial))
                    shared.Add(dev);
                else if (dev.rank >= 3)
                {
                    knownDown += dev.downRate;
                    knownUp += dev.upRate;
                }
            }

            if (shared.Count > 0)
            {
                // Stale totals, older than 6 seconds, give shared phones 0 instead of an outdated
                // rate.
                bool fresh = (DateTime.Now - lastRelayRateAt).TotalSeconds <= 6d;
                double restDown = fresh ? Math.Max(0d, relayTotalDown - knownDown) : 0d;
                double restUp = fresh ? Math.Max(0d, relayTotalUp - knownUp) : 0d;
                // Example: total down 3,145,728 B/s, known 1,048,576, two shared phones, so each
                // shows 1,048,576 B/s. The rest never goes below 0.
                long eachDown = (long)(restDown / shared.Count);
                long eachUp = (long)(restUp / shared.Count);
                foreach (var dev in shared)
                {
                    if (dev.downRate != eachDown || dev.upRate != eachUp)
                    {
                        dev.downRate = eachDown;
                        dev.upRate = eachUp;
                        changed = true;
                    }
                }
            }

            if (changed) RenderDevices();
        }

        /// <summary>
        /// Reads the first "&lt;number&gt; &lt;prefix&gt;B/s" in the text. Only uppercase K, M and
        /// G are scaled, by powers of 1024; "1.5 MB/s" gives 1,572,864. No match or a failed parse
        /// gives 0.
        /// </summary>
        private static double ParseRate(string s)
        {
            try
            {
                var m = Regex.Match(s, @"([\d.]+)\s*([KMG]?)B/s");
                if (!m.Success) return 0d;
                double value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                switch (m.Groups[2].Value)
                {
                    case "K": return value * 1024d;
                    case "M": return value * 1024d * 1024d;
                    case "G": return value * 1024d * 1024d * 1024d;
                    default: return value;
                }
            }
            catch { return 0d; }
        }

        /// <summary>
        /// Keeps a rolling window of the latest 60 download samples, oldest dropped first, then
        /// asks the chart to repaint.
        /// </summary>
        private void PushDownSample(double bps)
        {
            downSamples.Enqueue(bps);
            while (downSamples.Count > 60) downSamples.Dequeue();
            if (sparkPanel != null) sparkPanel.Invalidate();
        }
    }
}
