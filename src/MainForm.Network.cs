/*
 * Provides the main form's network helpers. It uploads diagnostic reports over HTTP with one retry
 * and builds the build and environment metadata for those reports. It opens a firewall rule for
 * the diagnostic port and runs a modal speed test: TCP-connect latency, multi-stream HTTP
 * download, and an upload rate read from server-reported delivery rates. It also holds the regular
 * expressions that pull device, transport and rate events out of log lines, small data holders for
 * device state, and a panel that paints a circular platform icon. Network and process work runs on
 * thread-pool or dedicated background threads, and label updates from them go back to the UI
 * thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Base directory of the running app domain, read once when the type is first used.
        /// </summary>
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The -1 handle value that Win32 handle-returning calls use to report failure.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Same RGB as the download result label in the speed-test dialog.
        /// </summary>
        static readonly Color CGreen = Color.FromArgb(74, 222, 128);
        static readonly Color COrange = Color.FromArgb(255, 184, 92);
        /// <summary>
        /// Parses one status line in six groups: online device count, current down and up rates
        /// (each must end in "/s"), cumulative down and up totals with their units, and the run
        /// time made of digits and colons. The lazy .*? gaps let any text sit between the markers,
        /// but the markers must appear in this order.
        /// </summary>
        static readonly Regex RxStatus = new Regex(@"在线设备\s*(\d+).*?↓\s*([\d.]+\s*\S+/s).*?↑\s*([\d.]+\s*\S+/s).*?累计.*?↓\s*([\d.]+\s*\S+).*?↑\s*([\d.]+\s*\S+).*?运行\s*([\d:]+)");

        // ——— 日志路径（正则）———
        static readonly Regex RxAoaUp = new Regex(@"AOA mux \[([^\]]+)\]: phone READY -> channel 0 connected");
        /// <summary>
        /// In every AOA pattern, group 1 is the bracketed mux identifier, so all AOA events for one
        /// phone can be keyed on the same string.
        /// </summary>
        static readonly Regex RxAoaHello = new Regex(@"AOA mux \[([^\]]+)\]: phone HELLO ->");
        static readonly Regex RxAoaConnecting = new Regex(@"AOA mux \[([^\]]+)\] up: awaiting phone HELLO");
        static readonly Regex RxAoaDown = new Regex(@"AOA mux \[([^\]]+)\] ended");
        static readonly Regex RxAoaStopped = new Regex(@"AOA mux \[([^\]]+)\] stopped by phone");
        /// <summary>
        /// Group 2 captures the text inside Some(...); when the log says speed=None that group does
        /// not succeed and its value is empty.
        /// </summary>
        static readonly Regex RxAoaUsbSpeed = new Regex(@"AOA USB pipeline \[([^\]]+)\] enabled: speed=(?:Some\(([^)]+)\)|None)");
        /// <summary>
        /// Groups 2 and 3 are the cumulative down and up transfer counters as decimal digits.
        /// </summary>
        static readonly Regex RxAoaXfer = new Regex(@"AOA mux \[([^\]]+)\] xfer down=(\d+) up=(\d+)");
        /// <summary>
        /// Group 1 tells iOS hosting from RNDIS hosting, and group 2 is the bracketed device key
        /// that follows the host tag.
        /// </summary>
        static readonly Regex RxDev = new Regex(@"(ios_host|rndis_host)\]\s*\[([^\]]+)\]");
        /// <summary>
        /// Accepts either phrasing and captures only a dotted-quad IPv4 address. Each octet is just
        /// digits, so out-of-range values such as 999 still match.
        /// </summary>
        static readonly Regex RxPhoneIp = new Regex(@"(?:connected to phone|phone IP =)\s+(\d+\.\d+\.\d+\.\d+)");
        static readonly Regex RxRndisAppear = new Regex(@"rndis adapter index (\d+) appeared");
        static readonly Regex RxRndisGone = new Regex(@"rndis adapter index (\d+) gone");
        /// <summary>
        /// Needs at least six hex digits inside the parenthesis after "device N (", so short
        /// numeric ids do not count as a device appearance.
        /// </summary>
        static readonly Regex RxIosAppear = new Regex(@"device \d+ \(([0-9A-Fa-f]{6,})");
        /// <summary>
        /// Anchored with $, so the model takes the rest of the line. RxIosName below does the same
        /// for the device name.
        /// </summary>
        static readonly Regex RxModel = new Regex(@"phone model = (.+)$");
        static readonly Regex RxRate = new Regex(@"rate dn=(\d+) up=(\d+)");
        static readonly Regex RxIosName = new Regex(@"device name = (.+)$");
        /// <summary>
        /// The fan-in patterns key secondaries by their "ip:port" endpoint. Up, down, ident and
        /// rate events for the same connection therefore share group 1.
        /// </summary>
        static readonly Regex RxFaninUp = new Regex(@"fan-in: secondary connected from (\d+\.\d+\.\d+\.\d+:\d+)");
        static readonly Regex RxFaninDown = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) session ended");
        /// <summary>
        /// Group 2 is a single non-space platform token and group 3 is the name, which may contain
        /// spaces, up to end of line.
        /// </summary>
        static readonly Regex RxFaninIdent = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) ident platform=(\S+) name=(.+)$");
        static readonly Regex RxFaninRate = new Regex(@"fan-in: secondary (\d+\.\d+\.\d+\.\d+:\d+) rate dn=(\d+) up=(\d+)");
        /// <summary>
        /// Group 1 is the first whitespace-free token after the prefix, the same key used by
        /// RxAdbGone.
        /// </summary>
        static readonly Regex RxAdbUp = new Regex(@"\[usb\] adb gateway up: (\S+)");
        static readonly Regex RxAdbGone = new Regex(@"\[usb\] adb gateway gone: (\S+)");

        static readonly bool HotspotClientEntryVisible = false;
        static readonly object _diagLogGate = new object();

        /// <summary>
        /// Sends a diagnostic report without blocking the caller, since all work is queued on the
        /// thread pool. There are at most two attempts, with a 3-second pause before the second.
        /// The first success logs the HTTP status and report id and returns. If both fail, only the
        /// last exception's message is logged.
        /// </summary>
        void UploadToServer(string platform, string device, string deviceId, string transport, string trigger, string reportId, string feedbackTopic, string body)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception lastError = null;
                for (int i = 0; i < 2; i++)
                {
                    if (i > 0) Thread.Sleep(3000);
                    try
                    {
                        // Each attempt builds a fresh request, because an HttpWebRequest cannot be
                        // resent after its stream has been written.
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://diag-server.example:" + ServerPort + "/upload");
                        req.Method = "POST";
                        req.ContentType = "text/plain; charset=utf-8";
                        req.Timeout = 10000;
                        req.Headers.Add("X-Fastcat-Platform", platform);
                        // The header values go through AsciiHeader because HttpWebRequest rejects
                        // characters outside printable ASCII.
                        req.Headers.Add("X-Fastcat-Device", AsciiHeader(device));
                        req.Headers.Add("X-Fastcat-Device-Id", AsciiHeader(deviceId));
                        req.Headers.Add("X-Fastcat-Transport", AsciiHeader(transport));
                        req.Headers.Add("X-Fastcat-Pc-Hint", AsciiHeader(SafeMachineName()));
                        req.Headers.Add("X-Fastcat-Trigger", AsciiHeader(trigger));
                        req.Headers.Add("X-Fastcat-Report-Id", AsciiHeader(reportId));
                        req.Headers.Add("X-Fastcat-Feedback-Topic", AsciiHeader(feedbackTopic));
                        // The body is trimmed by DailyDiagnosticLog.LimitReport before UTF-8
                        // encoding. ContentLength is the encoded byte count, not the character
                        // count, so Chinese text takes three bytes per character.
                        byte[] data = Encoding.UTF8.GetBytes(DailyDiagnosticLog.LimitReport(body));
                        // ContentLength has to be set before GetRequestStream; the stream then
                        // expects exactly this many bytes.
                        req.ContentLength = data.Length;
                        using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                        // GetResponse throws on non-success HTTP statuses, so reaching the log
                        // line means the server accepted the upload.
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            LogIOS("diag: 已上传问题反馈到服务器 diag-server.example:" + ServerPort + " (" + (int)resp.StatusCode + ", " + reportId + ")", true);
                        }
                        return;
                    }
                    catch (Exception ex) { lastError = ex; } // 重试一次
                }
                LogIOS("diag: 上传问题反馈失败: " + (lastError == null ? "unknown" : lastError.Message), true);
            });
        }

        /// <summary>
        /// Writes fixed schema and platform lines, then the version, build id and core hash. Each
        /// lookup sits in its own try, so one failure leaves "unknown" or the earlier value rather
        /// than dropping the later lines.
        /// </summary>
        static void AppendDiagnosticBuildMetadata(StringBuilder sb)
        {
            sb.AppendLine("diag_schema         : 2");
            sb.AppendLine("platform            : windows");
            string version = "unknown";
            string assemblyBuildId = "unknown";
            try
            {
                System.Reflection.Assembly assembly = typeof(MainForm).Assembly;
                if (assembly.GetName().Version != null) version = assembly.GetName().Version.ToString();
                // The manifest module's MVID, formatted with dashes, changes whenever the assembly
                // is rebuilt, so it tells builds apart even when the version number does not
                // change.
                assemblyBuildId = assembly.ManifestModule.ModuleVersionId.ToString("D");
            }
            catch { }
            try
            {
                Version parsed;
                if (Version.TryParse(FileVersionInfo.GetVersionInfo(typeof(MainForm).Assembly.Location).FileVersion, out parsed)) version = parsed.ToString();
            }
            catch { }
            sb.AppendLine("app_version         : " + version);
            sb.AppendLine("app_build_id        : " + assemblyBuildId);
            sb.AppendLine("core_sha256         : " + DiagnosticCoreHash());
        }
        /// <summary>
        /// Returns the SHA-256 of fastcat_core.dll beside the executing assembly as 64 lowercase
        /// hex characters, or "unknown" on any failure such as a missing file.
        /// </summary>
        static string DiagnosticCoreHash()
        {
            try
            {
                // Sharing ReadWrite and Delete lets the hash be read while another handle holds
                // the DLL open.
                using (FileStream stream = new FileStream(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "fastcat_core.dll"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch { return "unknown"; }
        }
        /// <summary>
        /// Builds one line listing each entry in devices as key{transport/name/state}, joined by
        /// two spaces, for example "abc{USB/Pixel/已连接}". It returns a fixed placeholder when
        /// devices is null or empty, and another when enumeration throws.
        /// </summary>
        string ConnectedDevicesSummary()
        {
            try
            {
                if (devices == null || devices.Count == 0) return "(无)";
                var parts = new List<string>();
                foreach (var pair in devices)
                {
                    var d = pair.Value;
                    // Maps rank to a state label: 3 or higher is connected, 2 is connecting, 1 is
                    // detecting, and 0 or negative falls to plugged in.
                    string label = d.rank >= 3 ? "已连接" : d.rank == 2 ? "连接中" : d.rank == 1 ? "检测中" : "已插入";
                    parts.Add(pair.Key + "{" + d.transport + "/" + d.name + "/" + label + "}");
                }
                return string.Join("  ", parts);
            }
            catch { return "(读取失败)"; }
        }

        /// <summary>
        /// Resolves this machine's own host name and keeps only IPv4 addresses, comma-separated. It
        /// gives an empty string if there are none and a placeholder if resolution throws.
        /// </summary>
        static string LocalIPv4Summary()
        {
            try
            {
                var addrs = Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString());
                return string.Join(", ", addrs);
            }
            catch { return "(读取失败)"; }
        }

        static string SafeMachineName()
        {
            // Falls back to the literal "windows" if the machine name cannot be read.
            try { return Environment.MachineName; }
            catch { return "windows"; }
        }

        /// <summary>HttpWebRequest header only accepts ASCII; replace non-ASCII with '?'.</summary>
        static string AsciiHeader(string s)
        {
            // Null and empty both become "". Every char outside 32–126 turns into '?', including
            // tab, CR and LF, so a value such as "Pixel 7 中" is sent as "Pixel 7 ?".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c >= 32 && c <= 126 ? c : '?');
            return sb.ToString();
        }
        // 简易防路径穿越 / 非法文件名
        static string Sanitize(string s)
        {
            // Null or empty becomes "_" so the result is never an empty file name.
            if (string.IsNullOrEmpty(s)) return "_";
            var sb = new StringBuilder(s.Length);
            // Letters and digits in any script, plus '-', '.' and '_', are kept, and anything else
            // becomes '_'. For example, "a/b c" becomes "a_b_c".
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
            string r = sb.ToString();
            // The result is capped at 48 characters and is cut, not hashed, so two long inputs
            // with the same prefix give the same name.
            return r.Length > 48 ? r.Substring(0, 48) : r;
        }
        // 确保 Windows 防火墙放行诊断入站端口。线程池里异步执行，不阻塞 UI。
        void EnsureDiagFirewallRule()
        {
            // Runs netsh on the thread pool so the UI never waits on it. Output is redirected so
            // no console appears. The wait is capped at 5 seconds, and any failure, such as
            // missing elevation, is swallowed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (var p = Process.Start(new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "advfirewall firewall add rule name=\"FastCat Diag " + DiagPort + "\" dir=in action=allow protocol=TCP localport=" + DiagPort,
                        CreateNoWindow = true, UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                    }))
                        p.WaitForExit(5000);
                }
                catch { }
            });
        }

        // ========== 快速测速（独立菜单模块）==========
        // 直连 Cloudflare 测速
        void AddSpeedTestMenu()
        {
            // Each call adds another menu item, so this should run once per form. It returns
            // quietly if the 查看 menu does not exist.
            try
            {
                if (查看ToolStripMenuItem == null) return;
                var item = new ToolStripMenuItem("测速");
                item.Click += OnSpeedTestMenuClick;
                查看ToolStripMenuItem.DropDownItems.Add(item);
            }
            catch { }
        }

        void OnSpeedTestMenuClick(object s, EventArgs e)
        {
            OpenSpeedTest();
        }
        /// <summary>
        /// Shows a modal dialog whose button runs ping, download and upload in sequence on one
        /// background thread. Results update live through setText until the run finishes or fails.
        /// </summary>
        void OpenSpeedTest()
        {
            var win = new Form
            {
                Text = "测速", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(360, 240), BackColor = Color.FromArgb(15, 17, 21),
            };
            var lblDownRes = new Label { Text = "↓  --", ForeColor = Color.FromArgb(74, 222, 128), Font = new Font(UiFontName, 22, FontStyle.Bold), AutoSize = true, Location = new Point(28, 28) };
            var lblUpRes = new Label { Text = "↑  --", ForeColor = Color.FromArgb(230, 232, 235), Font = new Font(UiFontName, 22, FontStyle.Bold), AutoSize = true, Location = new Point(28, 78) };
            var lblPingRes = new Label { Text = "延迟  --", ForeColor = Color.FromArgb(139, 143, 150), Font = new Font(UiFontName, 12), AutoSize = true, Location = new Point(28, 130) };
            var lblStatus = new Label { Text = "点击“开始”测速", ForeColor = Color.FromArgb(139, 143, 150), Font = new Font(UiFontName, 9), AutoSize = true, Location = new Point(28, 162) };
            var btn = new Button
            {
                Text = "开始", ForeColor = Color.White, BackColor = Color.FromArgb(33, 37, 46),
                FlatStyle = FlatStyle.Flat, Font = new Font(UiFontName, 10, FontStyle.Bold),
                Size = new Size(304, 36), Location = new Point(28, 190), Cursor = Cursors.Hand,
            };
            btn.FlatAppearance.BorderSize = 0;
            win.Controls.Add(lblDownRes);
            win.Controls.Add(lblUpRes);
            win.Controls.Add(lblPingRes);
            win.Controls.Add(lblStatus);
            win.Controls.Add(btn);
            // Marshals label updates to the UI thread with BeginInvoke and drops them once the
            // control is disposed. A worker that is still running after the dialog closes then
            // neither throws nor touches dead controls.
            Action<Control, string> setText = delegate(Control c, string t)
            {
                if (c.IsDisposed) return;
                if (c.InvokeRequired) { try { c.BeginInvoke((Action)delegate { if (!c.IsDisposed) c.Text = t; }); } catch { } }
                else c.Text = t;
            };
            btn.Click += delegate
            {
                // Disabling the button stops a second run from starting while one is active. The
                // finally block below always re-enables it.
                btn.Enabled = false;
                // The thread is a background thread, so closing the dialog or the app does not
                // wait for a test still in progress.
                var worker = new Thread(delegate()
                {
                    try
                    {
                        setText(lblStatus, "测试延迟…");
                        double pingMs = MeasurePing();
                        setText(lblPingRes, string.Format("延迟  {0:0} ms", pingMs));
                        setText(lblStatus, "下载测速…");
                        // The callback shows the running download rate; the line after it
                        // overwrites that with the final figure.
                        double dn = Measure(false, delegate(double mbps) { setText(lblDownRes, string.Format("↓  {0:0.0} Mbps", mbps)); });
                        setText(lblDownRes, string.Format("↓  {0:0.0} Mbps", dn));
                        setText(lblStatus, "上传测速…");
                        double up = MeasureUpload(delegate(double mbps) { setText(lblUpRes, string.Format("↑  {0:0.0} Mbps", mbps)); });
                        setText(lblUpRes, string.Format("↑  {0:0.0} Mbps", up));
                        setText(lblStatus, "测速完成");
                    }
                    catch (Exception ex)
                    {
                        setText(lblStatus, "测速失败:" + ex.Message);
                    }
                    finally
                    {
                        // Re-enabling goes through BeginInvoke because this runs on the worker
                        // thread. The inner IsDisposed check covers the dialog closing between
                        // posting and running.
                        try { if (!btn.IsDisposed) btn.BeginInvoke((Action)delegate { if (!btn.IsDisposed) btn.Enabled = true; }); }
                        catch { }
                    }
                }) { IsBackground = true, Name = "speedtest" };
                worker.Start();
            };
            // Raises the process-wide per-host connection limit. The .NET Framework default of 2
            // for client apps would otherwise serialize the four concurrent download streams.
            try { ServicePointManager.DefaultConnectionLimit = 64; } catch { }
            // The using disposes the dialog and its labels when it closes, which is what the
            // IsDisposed checks in setText rely on.
            using (win) win.ShowDialog(this);
        }

        // 4 条并发流：1s 预热 + 8s 测量，速率 = 测量段字节 ÷ 测量段墙钟
        const int StStreams = 4;
        /// <summary>
        /// Length of the timed window that comes after the StWarmupMs warm-up.
        /// </summary>
        const int StMeasureMs = 8000;
        /// <summary>
        /// Starts StStreams threads that transfer in a loop, waits StWarmupMs, then samples the
        /// shared byte counter every 250 ms for StMeasureMs. Bytes moved before the warm-up ends
        /// are excluded through the b0 snapshot. The result is megabits per second over the
        /// measured window: 50,000,000 bytes in 8 s gives 50e6 × 8 / 1e6 / 8 = 50 Mbps.
        /// </summary>
        double Measure(bool upload, Action<double> onProgress)
        {
            long total = 0;
            long lastUpMs = 0; // 上传：最后一次 POST 完成的挂钟
            bool stop = false;
            // One 64 KiB buffer is shared by every stream. Downloads read into it and throw the
            // data away, and uploads send it, filled with random bytes so compression cannot
            // shrink the traffic.
            var payload = new byte[65536];
            if (upload) new Random().NextBytes(payload);
            var sw = Stopwatch.StartNew();
            var threads = new Thread[StStreams];
            for (int i = 0; i < StStreams; i++)
            {
                threads[i] = new Thread(delegate()
                {
                    while (!stop)
                    {
                        try
                        {
                            if (upload)
                            {
                                var breq = (HttpWebRequest)WebRequest.Create(UpUrl);
                                breq.Method = "POST";
                                breq.SendChunked = true;
                                breq.AllowWriteStreamBuffering = false;
                                breq.Timeout = 15000;
                                breq.ReadWriteTimeout = 15000;
                                using (var ws = breq.GetRequestStream())
                                {
                                    long sent = 0;
                                    // Writes StUpChunk bytes in buffer-sized pieces and stops
                                    // early once stop is set.
                                    while (sent < StUpChunk && !stop)
                                    {
                                        int c = (int)Math.Min(payload.Length, StUpChunk - sent);
                                        ws.Write(payload, 0, c);
                                        sent += c;
                                    }
                                }
                                using (breq.GetResponse()) { }
                                // Upload bytes are counted only after the server responds, and
                                // lastUpMs records that moment, so the byte count and the time
                                // span both end at a completed POST.
                                Interlocked.Add(ref total, StUpChunk);
                                Interlocked.Exchange(ref lastUpMs, sw.ElapsedMilliseconds);
                            }
                            else
                            {
                                // Each download request asks for StPerStreamBytes. When a response
                                // ends before the window closes, the outer loop opens a new one.
                                var dreq = (HttpWebRequest)WebRequest.Create(DownUrl + StPerStreamBytes);
                                dreq.Timeout = 6000;
                                dreq.ReadWriteTimeout = 6000;
                                using (var resp = (HttpWebResponse)dreq.GetResponse())
                                using (var stream = resp.GetResponseStream())
                                {
                                    int n;
                                    // Every read adds its byte count to total straight away, so
                                    // the progress samples see partial responses.
                                    while (!stop && (n = stream.Read(payload, 0, payload.Length)) > 0)
                                        Interlocked.Add(ref total, n);
                                }
                            }
                        }
                        catch { /* 计入实际传输量即可，单流出错由其余流补齐 */ }
                    }
                }) { IsBackground = true };
                threads[i].Start();
            }
            Thread.Sleep(StWarmupMs);
            long b0 = Interlocked.Read(ref total);
            long t0s = sw.ElapsedMilliseconds;
            while (sw.ElapsedMilliseconds - t0s < StMeasureMs)
            {
                Thread.Sleep(250);
                double el = (sw.ElapsedMilliseconds - t0s) / 1000.0;
                // The live rate is bytes since b0 over seconds since t0s. The el > 0 guard avoids
                // dividing by zero on the first sample.
                if (el > 0) onProgress((Interlocked.Read(ref total) - b0) * 8.0 / 1e6 / el);
            }
            long bEnd = Interlocked.Read(ref total);
            // Downloads use wall-clock time. Uploads use the time of the last completed POST, so
            // if no POST completes after t0s the span is zero or negative and 0 is returned.
            double elapsed = ((upload ? Interlocked.Read(ref lastUpMs) : sw.ElapsedMilliseconds) - t0s) / 1000.0;
            stop = true;
            // Each join waits up to 2 seconds. Threads still blocked in I/O after that are left
            // running as background threads.
            foreach (var t in threads) { try { t.Join(2000); } catch { } }
            return elapsed > 0 ? (bEnd - b0) * 8.0 / 1e6 / elapsed : 0;
        }

        // 从 server-timing 头中取 delivery_rate= 后的整数部分，取不到返回 0
        static double ParseDeliveryRate(string serverTiming)
        {
            // Takes only the run of decimal digits after "delivery_rate=". For example,
            // "x;delivery_rate=12345678.9" yields 12345678. A missing key or no digits after it
            // yields 0.
            if (string.IsNullOrEmpty(serverTiming)) return 0;
            int start = serverTiming.IndexOf("delivery_rate=");
            if (start < 0) return 0;
            start += "delivery_rate=".Length;
            int end = start;
            while (end < serverTiming.Length && char.IsDigit(serverTiming[end])) end++;
            double rate;
            if (end <= start || !double.TryParse(serverTiming.Substring(start, end - start), out rate)) return 0;
            return rate;
        }

        // 上传：2 条并发流循环 POST（每次至多 StUpPost 字节），
        // 每条流记下服务器回包头 server-timing 的 delivery_rate，两流相加即上传速率。
        // 最长 18s；6s 后两条流都已有数据即提前结束。
        double MeasureUpload(Action<double> onProgress)
        {
            // Each slot holds the latest server-reported rate for one stream. It is replaced, not
            // summed, on each response, so the figure reflects the most recent POST.
            long[] streamRate = new long[2];
            bool stop = false;
            var payload = new byte[65536];
            new Random().NextBytes(payload);
            var threads = new Thread[2];
            for (int i = 0; i < 2; i++)
            {
                int idx = i;
                threads[i] = new Thread(delegate()
                {
                    while (!stop)
                    {
                        try
                        {
                            var req = (HttpWebRequest)WebRequest.Create(UpUrl);
                            req.Method = "POST";
                            req.SendChunked = true;
                            req.AllowWriteStreamBuffering = false;
                            req.Timeout = 25000;
                            req.ReadWriteTimeout = 25000;
                            // Each POST sends at most StUpPost bytes in 64 KiB pieces, or stops
                            // sooner once stop is set.
                            using (var ws = req.GetRequestStream())
                            {
                                long sent = 0;
                                while (!stop && sent < StUpPost)
                                {
                                    int c = (int)Math.Min(payload.Length, StUpPost - sent);
                                    ws.Write(payload, 0, c);
                                    sent += c;
                                }
                            }
                            using (var resp = (HttpWebResponse)req.GetResponse())
                            {
                                double rate = ParseDeliveryRate(resp.Headers["server-timing"]);
                                // A response without a parseable delivery_rate leaves the stream's
                                // previous value in place rather than resetting it to zero.
                                if (rate > 0) Interlocked.Exchange(ref streamRate[idx], (long)rate);
                            }
                        }
                        catch { }
                    }
                }) { IsBackground = true };
                threads[i].Start();
            }
            var sw = Stopwatch.StartNew();
            // Polls every 300 ms for up to 18 s. After 6 s it stops early once both streams have a
            // nonzero rate.
            while (sw.ElapsedMilliseconds < 18000)
            {
                Thread.Sleep(300);
                long sum = 0;
                int reported = 0;
                for (int p = 0; p < 2; p++)
                {
                    long r = Interlocked.Read(ref streamRate[p]);
                    sum += r;
                    if (r > 0) reported++;
                }
                // The summed rates are treated as bytes per second. Two streams at 6,250,000 each
                // give 12,500,000 × 8 / 1e6 = 100 Mbps.
                if (sum > 0) onProgress(sum * 8.0 / 1e6);
                if (sw.ElapsedMilliseconds > 6000 && reported == 2) break;
            }
            stop = true;
            foreach (var t in threads) { try { t.Join(4000); } catch { } }
            long totalRate = 0;
            for (int p = 0; p < 2; p++) totalRate += Interlocked.Read(ref streamRate[p]);
            // Returns 0 if neither stream ever received a usable delivery_rate.
            return totalRate * 8.0 / 1e6;
        }

        // TCP 建连耗时，测 5 次取最小值；全部失败返回 0
        double MeasurePing()
        {
            // Keeps the fastest of five TCP connects to PingHost:PingPort. Each attempt is capped
            // at 3 s, and failed attempts are skipped.
            double best = double.MaxValue;
            for (int i = 0; i < 5; i++)
            {
                // The stopwatch starts before the TcpClient is created, so socket setup time is
                // included in each sample.
                var sw = Stopwatch.StartNew();
                try
                {
                    using (var client = new TcpClient())
                    {
                        IAsyncResult ar = client.BeginConnect(PingHost, PingPort, null, null);
                        // A wait that times out, or a completion without a connection, records no
                        // sample. Disposing the client then abandons that attempt.
                        if (ar.AsyncWaitHandle.WaitOne(3000) && client.Connected)
                        {
                            client.EndConnect(ar);
                            double ms = sw.Elapsed.TotalMilliseconds;
                            if (ms < best) best = ms;
                        }
                    }
                }
                catch { }
                // Pauses 150 ms between attempts, including after the last one.
                Thread.Sleep(150);
            }
            return best != double.MaxValue ? best : 0;
        }

        /// <summary>
        /// Mutable per-device state. rank orders the connection phase, with 3 or more meaning
        /// connected as ConnectedDevicesSummary reads it. phaseAt defaults to creation time, and
        /// connKind defaults to the USB-direct label.
        /// </summary>
        class Dev
        {
            public string transport;
            public string name;
            public int rank;
            public string hint;
            public DateTime? connectedAt;
            public long downRate;
            public long upRate;
            public string platform;
            public string usbSpeed;
            public DateTime phaseAt = DateTime.Now;
            public string connKind = "USB 直连";
        }

        sealed class RoundedRegionState
        {
            public int Width;
            public int Height;
            public int Radius;
        }

        /// <summary>
        /// One timestamped pair of down and up counters.
        /// </summary>
        class XferSample
        {
            public long down;
            public long up;
            public DateTime t;
        }

        partial class IconCircle : Panel
        {
            public bool IsApple;
            const string ApplePath = "M788.1 340.9c-5.8 4.5-108.2 62.2-108.2 190.5 0 148.4 130.3 200.9 134.2 202.2-.6 3.2-20.7 71.9-68.7 141.9-42.8 61.6-87.5 123.1-155.5 123.1s-85.5-39.5-164-39.5c-76.5 0-103.7 40.8-165.9 40.8s-105.6-57-155.5-127C46.7 790.7 0 663 0 541.8c0-194.4 126.4-297.5 250.8-297.5 66.1 0 121.2 43.4 162.7 43.4 39.5 0 101.1-46 176.3-46 28.5 0 130.9 2.6 198.3 99.2zm-234-181.5c31.1-36.9 53.1-88.1 53.1-139.3 0-7.1-.6-14.3-1.9-20.1-50.6 1.9-110.8 33.7-147.1 75.8-28.5 32.4-55.1 83.6-55.1 135.5 0 7.8 1.3 15.6 1.9 18.1 3.2.6 8.4 1.3 13.6 1.3 45.4 0 102.5-30.4 135.5-71.2z";
            public Color Ring = Color.Gray;
            public string Glyph = "A";

            /// <summary>
            /// Double buffering avoids flicker on repaint. The transparent background lets the
            /// parent show outside the circle.
            /// </summary>
            public IconCircle()
            {
                DoubleBuffered = true;
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The circle's diameter is the shorter side and it is anchored at the top-left, so
                // a non-square panel leaves the extra space on the right or bottom.
                int size = Math.Min(Width, Height);
                using (var brush = new SolidBrush(Ring))
                {
                    // The half-pixel inset and the size − 1 keep the antialiased edge inside the
                    // control bounds.
                    g.FillEllipse(brush, new RectangleF(0.5f, 0.5f, size - 1, size - 1));
                }
                if (IsApple)
                {
                    DrawApple(g, size, Ring);
                    return;
                }
                DrawAndroid(g, size);
            }

            // 白色苹果标志，缩放到圆直径的 52% 并居中
            static void DrawApple(Graphics g, int s, Color ringBg)
            {
                using (var brush = new SolidBrush(Color.White))
                using (GraphicsPath path = SvgToPath(ApplePath))
                {
                    RectangleF bounds = path.GetBounds();
                    // Scales the path's longer side to 52% of the diameter. With a 40-pixel circle
                    // and a path whose longer side spans 1000 units, scale is 40 × 0.52 / 1000 =
                    // 0.0208, giving a glyph about 20.8 pixels across.
                    float scale = s * 0.52f / Math.Max(bounds.Width, bounds.Height);
                    using (var m = new Matrix())
                    {
                        // The Matrix calls prepend by default, so points are transformed in
                        // reverse order: the path's centre moves to the origin, is scaled, then
                        // moves to the circle's centre.
                        m.Translate(s / 2f, s / 2f);
                        m.Scale(scale, scale);
                        m.Translate(-(bounds.X + bounds.Width / 2f), -(bounds.Y + bounds.Height / 2f));
                        path.Transform(m);
                    }
                    g.FillPath(brush, path);
                }
            }
        }
    }
}
