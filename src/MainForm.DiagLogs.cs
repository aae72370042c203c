/*
 * Collects diagnostic logs on the Windows side in two ways. A background TCP listener on DiagPort
 * accepts HTTP-style uploads from phones, saves each one as a header-stamped .log file under the
 * diag_logs folder, and answers 200 or 500. A runtime "问题反馈" menu opens a validated dialog,
 * freezes local state on the UI thread, and then builds a report on a pool thread from build
 * metadata, that frozen state and today's persisted core log; the report is saved locally and
 * passed to UploadToServer. DiagDir and the lazily created DailyCoreLog instance are shared by
 * both paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Azylee.WinformSkin.FormUI.Toast;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// 诊断日志收集（Windows 端）。
    ///
    /// 1) 监听 { DiagPort }，接收手机端经 TCP 上传的诊断日志和设备识别信息，
    ///    落盘到 %LOCALAPPDATA%\FastCat\diag_logs\。
    /// 2) 菜单「问题反馈」：冻结本机当前状态，附带当日 Core 日志，保存到本地并上传。
    /// </summary>
    public partial class MainForm
    {
        // ---------- 路径 ----------

        private static string DiagDir()
        {
            // Resolves the per-user local app-data folder and falls back to the application base
            // directory if that lookup throws. The result is base\FastCat\diag_logs.
            string baseDir;
            try
            {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch
            {
                baseDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            string dir = Path.Combine(baseDir, "FastCat", "diag_logs");
            // A failure to create the folder is ignored, so the returned path may not exist. Every
            // caller that writes there wraps the write in its own try/catch.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// Creates the shared daily core log on first use and returns the same instance afterwards.
        /// The lock makes concurrent first callers share one instance.
        /// </summary>
        private static DailyDiagnosticLog DailyCoreLog()
        {
            lock (_diagLogGate)
            {
                if (_dailyCoreLog == null)
                {
                    // The daily subfolder path and the metadata text are passed as factories, so
                    // they are evaluated each time the log asks for them rather than once here.
                    _dailyCoreLog = new DailyDiagnosticLog(
                        () => Path.Combine(DiagDir(), "daily"),
                        () =>
                        {
                            var metadata = new StringBuilder();
                            AppendDiagnosticBuildMetadata(metadata);
                            return metadata.ToString();
                        },
                        DailyDiagnosticLog.DefaultDailyBytes, 7);
                    // This sits inside the null check, so the exit hook is registered only once
                    // per process.
                    AppDomain.CurrentDomain.ProcessExit += delegate
                    {
                        _dailyCoreLog.Flush(1500);
                    };
                }
                return _dailyCoreLog;
            }
        }

        /// <summary>
        /// Records one core log line and never lets a logging failure reach the caller. A null line
        /// is dropped before the log is even created.
        /// </summary>
        private static void DiagAppendCore(string tag, string line)
        {
            if (line == null) return;
            try { DailyCoreLog().Append(DateTime.Now, tag, line); }
            catch { }
        }

        /// <summary>
        /// 初始化诊断日志收集：目录、防火墙、上传服务器和菜单入口。
        /// </summary>
        private void InitDiagLog()
        {
            // 元事件：确认收集器活着
            DiagAppendCore("gui", "diagnostic logging started");

            // 确保目标目录存在
            try { DiagDir(); } catch { }

            // 防火墙放行
            EnsureDiagFirewallRule();

            // 启动 TCP 服务器；{ DiagPort } 是手机端的「上传诊断日志」回传端口，必须常开
            StartDiagServer();
            // Windows 菜单入口
            InitDiagMenu();

            // 启动标记
            LogIOS("diag: 日志收集器已启动 :" + DiagPort.ToString() + " -> " + DiagDir(), true);
        }

        /// <summary>
        /// 运行时追加菜单：问题反馈。
        /// </summary>
        private void InitDiagMenu()
        {
            // Adds the feedback menu at runtime. Any failure, including a missing MSMain, leaves
            // the window without the menu rather than breaking startup.
            try
            {
                if (MSMain == null) return;

                var miFeedback = new ToolStripMenuItem("问题反馈");
                var miUploadNow = new ToolStripMenuItem("反馈问题并上传诊断日志");
                miUploadNow.Click += delegate
                {
                    string feedbackTopic, userDescription;
                    // If the user cancels or closes the dialog, no report id is created and
                    // nothing is written or uploaded.
                    if (!ShowProblemFeedbackDialog(this, out feedbackTopic, out userDescription)) return;
                    string reportId = CreateFeedbackReportId();
                    // WriteLocalSnapshot returns the report id once the work is queued, or null on
                    // an invalid topic or an early failure. The toast therefore means "queued",
                    // not "uploaded", and a later background failure raises its own toast.
                    string savedPath = WriteLocalSnapshot("user_feedback", feedbackTopic, userDescription, reportId);
                    AppState.Toast.Show("问题反馈",
                        savedPath != null ? "反馈编号 " + reportId + "，诊断日志正在上传…" : "反馈生成失败，请稍后重试",
                        ToastForm.ToastType.info);
                };

                miFeedback.DropDownItems.Add(miUploadNow);
                MSMain.Items.Add(miFeedback);
            }
            catch { }
        }
        /// <summary>
        /// Shows the feedback dialog modally. It returns true and fills both out values only when
        /// the dialog ends with OK; otherwise both stay empty strings.
        /// </summary>
        internal static bool ShowProblemFeedbackDialog(IWin32Window owner,
            out string feedbackTopic, out string userDescription)
        {
            feedbackTopic = "";
            userDescription = "";
            string selectedFeedbackTopic = "";
            string selectedUserDescription = "";
            // The submit callback copies the validated values into locals, so they survive after
            // the form is disposed by the using block.
            using (var form = CreateProblemFeedbackDialog(
                delegate(string topic, string description)
                {
                    selectedFeedbackTopic = topic;
                    selectedUserDescription = description;
                }))
            {
                // With no owner, the dialog is shown unparented, so CenterParent has no window to
                // center on.
                var result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                if (result != DialogResult.OK) return false;
                feedbackTopic = selectedFeedbackTopic;
                userDescription = selectedUserDescription;
                return true;
            }
        }

        /// <summary>
        /// Builds the feedback form without showing it. The caller owns the returned form and must
        /// dispose it.
        /// </summary>
        internal static Form CreateProblemFeedbackDialog(Action<string, string> onSubmit)
        {
            var form = new Form();
            form.Text = "问题反馈";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // The fixed pixel layout below assumes this 520x575 client area. AutoScaleMode.Dpi
            // rescales it on high-DPI screens.
            form.ClientSize = new Size(520, 575);

            var lblIntro = new Label();
            lblIntro.AutoSize = false;
            lblIntro.Location = new Point(24, 20);
            lblIntro.Size = new Size(472, 42);
            lblIntro.Text = "请选择遇到的问题。提交后会附带本机系统、设备连接状态和近期运行日志，用于排查问题。";
            form.Controls.Add(lblIntro);

            var lblTopic = new Label();
            lblTopic.AutoSize = true;
            lblTopic.Location = new Point(24, 72);
            lblTopic.Text = "问题类型（必选）";
            form.Controls.Add(lblTopic);

            // The radio buttons are spaced 38 pixels apart, starting at y=100 and ending at y=252.
            // Each one carries its topic constant in Tag, which the submit handler reads back.
            var topics = new[]
            {
                CreateFeedbackRadioButton("无法建立连接", FeedbackTopicCannotConnect, 100),
                CreateFeedbackRadioButton("已连接但无法上网", FeedbackTopicConnectedNoInternet, 138),
                CreateFeedbackRadioButton("连接不稳定或经常断开", FeedbackTopicUnstableConnection, 176),
                CreateFeedbackRadioButton("网速慢", FeedbackTopicSlowSpeed, 214),
                CreateFeedbackRadioButton("其他问题", FeedbackTopicOther, 252)
            };
            foreach (var topic in topics)
                form.Controls.Add(topic);

            var lblDescription = new Label();
            lblDescription.AutoSize = true;
            lblDescription.Location = new Point(24, 300);
            lblDescription.Text = "补充说明（选择“其他问题”时必填）";
            form.Controls.Add(lblDescription);

            var description = new TextBox();
            description.Location = new Point(24, 327);
            description.Size = new Size(472, 118);
            description.Multiline = true;
            description.ScrollBars = ScrollBars.Vertical;
            // MaxLength 1000 matches the 1000-character cap in NormalizeFeedbackDescription.
            description.MaxLength = 1000;
            form.Controls.Add(description);

            var lblNotice = new Label();
            lblNotice.AutoSize = false;
            lblNotice.Location = new Point(24, 458);
            lblNotice.Size = new Size(472, 38);
            lblNotice.Text = "点击提交即表示你同意上传上述反馈内容和本机诊断信息。";
            form.Controls.Add(lblNotice);

            var btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(314, 516);
            btnCancel.Size = new Size(84, 34);
            btnCancel.DialogResult = DialogResult.Cancel;
            // The send button has no static DialogResult. The form stays open while validation
            // fails, and the click handler sets OK itself only after both checks pass.
            var btnSend = new Button();
            btnSend.Text = "提交反馈";
            btnSend.Location = new Point(412, 516);
            btnSend.Size = new Size(84, 34);
            btnSend.Click += delegate
            {
                var selectedTopic = topics.FirstOrDefault(topic => topic.Checked);
                // If no radio button is checked, the topic becomes an empty string, which
                // IsFeedbackTopic rejects.
                string feedbackTopic = selectedTopic == null ? "" : Convert.ToString(selectedTopic.Tag);
                if (!IsFeedbackTopic(feedbackTopic))
                {
                    MessageBox.Show(form, "请先选择问题类型。", "问题反馈",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                string userDescription = NormalizeFeedbackDescription(description.Text);
                // The description is checked only after normalization, so text made up only of
                // spaces or control characters counts as empty for "其他问题".
                if (feedbackTopic == FeedbackTopicOther && String.IsNullOrWhiteSpace(userDescription))
                {
                    MessageBox.Show(form, "选择“其他问题”时，请填写补充说明。", "问题反馈",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    description.Focus();
                    return;
                }
                // onSubmit runs before DialogResult is set, so the caller's captured values are in
                // place by the time ShowDialog returns.
                if (onSubmit != null) onSubmit(feedbackTopic, userDescription);
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.Controls.Add(btnCancel);
            form.Controls.Add(btnSend);
            // CancelButton maps Esc to the cancel result. AcceptButton routes Enter through the
            // same validating click handler.
            form.CancelButton = btnCancel;
            form.AcceptButton = btnSend;

            return form;
        }

        private static RadioButton CreateFeedbackRadioButton(string text, string topic, int top)
        {
            var radio = new RadioButton();
            radio.AutoSize = false;
            radio.Location = new Point(24, top);
            radio.Size = new Size(472, 32);
            radio.Text = text;
            radio.Tag = topic;
            return radio;
        }

        /// <summary>
        /// Whitelist check against the five topic constants. Both the dialog and WriteLocalSnapshot
        /// use it, so an unknown topic never gets into a report.
        /// </summary>
        private static bool IsFeedbackTopic(string topic)
        {
            return topic == FeedbackTopicCannotConnect ||
                topic == FeedbackTopicConnectedNoInternet ||
                topic == FeedbackTopicUnstableConnection ||
                topic == FeedbackTopicSlowSpeed ||
                topic == FeedbackTopicOther;
        }

        /// <summary>
        /// Collapses every run of whitespace or control characters into one space, drops leading
        /// runs, and caps the output at 1000 characters. For example, "  a \n\n b " becomes "a b":
        /// the leading spaces are skipped because the builder is empty, and the newlines only set
        /// pendingBreak, which adds a single space before 'b'.
        /// </summary>
        private static string NormalizeFeedbackDescription(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) return "";
            var builder = new StringBuilder(Math.Min(text.Length, 1000));
            bool pendingBreak = false;
            foreach (char ch in text)
            {
                if (Char.IsWhiteSpace(ch) || Char.IsControl(ch))
                {
                    pendingBreak = builder.Length > 0;
                    continue;
                }
                // The separator space counts toward the 1000 limit. If the builder is already
                // full, the space is skipped and the next check stops the loop.
                if (pendingBreak && builder.Length < 1000) builder.Append(' ');
                if (builder.Length >= 1000) break;
                builder.Append(ch);
                pendingBreak = false;
            }
            // Cutting at the limit can leave an unpaired high surrogate at the end, so that half
            // of the character is removed.
            if (builder.Length > 0 && Char.IsHighSurrogate(builder[builder.Length - 1]))
                builder.Length--;
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Builds an id of "FC-" followed by the first 12 hex digits of a new GUID in upper case,
        /// for example FC-3F2A9C0B71DE. This is 15 characters in total.
        /// </summary>
        private static string CreateFeedbackReportId()
        {
            return "FC-" + Guid.NewGuid().ToString("N").Substring(0, 12)
                .ToUpperInvariant();
        }

        // ---------- TCP 服务器（监听 { DiagPort }，接收手机端上传） ----------

        private void StartDiagServer()
        {
            // A second call while the server flag is set returns early, so only one listener
            // thread is started.
            if (_diagRunning) return;
            _diagRunning = true;
            // Making this a background thread keeps it from holding the process open at exit.
            _diagThread = new Thread(DiagServerLoop) { IsBackground = true, Name = "diag-upload-server" };
            _diagThread.Start();
        }

        /// <summary>
        /// Clears the flag first, then stops the listener. The blocked AcceptTcpClient call then
        /// throws, and the loop sees the cleared flag and exits without retrying.
        /// </summary>
        private void StopDiagServer()
        {
            _diagRunning = false;
            try { if (_diagListener != null) _diagListener.Stop(); } catch { }
        }

        private void DiagServerLoop()
        {
            // 监听端口失败时 3 秒后自动重试
            while (_diagRunning)
            {
                try
                {
                    // A fresh listener is bound on every outer pass because a stopped TcpListener
                    // is not reused here.
                    _diagListener = new TcpListener(IPAddress.Any, DiagPort);
                    _diagListener.Start();
                    LogIOS("diag: 监听 0.0.0.0:" + DiagPort.ToString(), true);

                    while (_diagRunning)
                    {
                        TcpClient client = _diagListener.AcceptTcpClient();
                        // Each connection is handled on the thread pool, so a slow phone does not
                        // block accepting the next one.
                        ThreadPool.QueueUserWorkItem(delegate { HandleDiagClient(client); });
                    }
                }
                catch (Exception ex)
                {
                    // _diagRunning == false 时是 StopDiagServer 主动关掉导致的，安静退出
                    if (_diagRunning)
                    {
                        // The failed listener releases the port before the retry binds it again.
                        try { _diagListener.Stop(); } catch { }
                        // After a bind or accept failure, the outer loop retries every 3 seconds
                        // for as long as the flag stays set.
                        LogIOS("diag: 监听异常，3 秒后重试: " + ex.Message, true);
                        try { Thread.Sleep(3000); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one HTTP-style request, saves it with SaveUpload, writes a status reply, and
        /// always closes the socket. Any read, parse or write exception is logged instead of being
        /// rethrown.
        /// </summary>
        private void HandleDiagClient(TcpClient client)
        {
            string remoteIp = "?";
            try
            {
                try { remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); }
                catch { }
                // A 15-second read timeout makes a stalled sender throw. The catch below logs it,
                // and the finally block closes the socket.
                client.ReceiveTimeout = 15000;

                using (var stream = client.GetStream())
                {
                    // 读取请求头直至 \r\n\r\n
                    var headBuf = new List<byte>(2048);
                    int b;
                    // Reads byte by byte until a blank line (CR LF CR LF), end of stream, or 64
                    // KiB, so the header read is bounded and the body bytes are left unread.
                    while (headBuf.Count < 64 * 1024 && (b = stream.ReadByte()) != -1)
                    {
                        headBuf.Add((byte)b);
                        int n = headBuf.Count;
                        if (n >= 4 &&
                            headBuf[n - 4] == 13 && headBuf[n - 3] == 10 &&
                            headBuf[n - 2] == 13 && headBuf[n - 1] == 10)
                            break;
                    }
                    string headStr = Encoding.UTF8.GetString(headBuf.ToArray());
                    Dictionary<string, string> headers = ParseHeaders(headStr);

                    int contentLength = 0;
                    string contentLengthStr;
                    // A missing or non-numeric Content-Length leaves the value at 0, and the body
                    // is then skipped.
                    if (headers.TryGetValue("content-length", out contentLengthStr))
                        int.TryParse(contentLengthStr.Trim(), out contentLength);
                    // Clamps the length to 0 through 16 MiB. For example, -5 becomes 0 and
                    // 20,000,000 becomes 16,777,216, which bounds the buffer allocated next.
                    contentLength = Math.Max(0, Math.Min(contentLength, 16 * 1024 * 1024));

                    byte[] bodyBuf = new byte[contentLength];
                    int readOff = 0;
                    while (readOff < contentLength)
                    {
                        int got = stream.Read(bodyBuf, readOff, contentLength - readOff);
                        // If the peer closes early, the loop stops short. Only the readOff bytes
                        // actually received are decoded below.
                        if (got <= 0) break;
                        readOff += got;
                    }

                    string platform = HeaderOr(headers, "x-fastcat-platform", "unknown");
                    string device = HeaderOr(headers, "x-fastcat-device", "device");
                    string deviceId = HeaderOr(headers, "x-fastcat-device-id", "");
                    string transport = HeaderOr(headers, "x-fastcat-transport", "");
                    string pcHint = HeaderOr(headers, "x-fastcat-pc-hint", "");
                    string bodyText = Encoding.UTF8.GetString(bodyBuf, 0, readOff);

                    string savedPath = SaveUpload(
                        platform, device, deviceId, transport, pcHint, remoteIp, bodyText);

                    LogIOS("diag: 收到上传 <" + platform + "/" + device + "> from " + remoteIp +
                        " -> " + (savedPath == null ? "(写入失败)" : Path.GetFileName(savedPath)), true);

                    // A lost upload is not answered OK, so the phone does not take it as stored.
                    string respText = savedPath == null ? "ERROR" : "OK";
                    // Content-Length is counted in UTF-8 bytes of the reply text: 2 for "OK" and 5
                    // for "ERROR".
                    byte[] respBytes = Encoding.UTF8.GetBytes(
                        (savedPath == null ? "HTTP/1.1 500 Internal Server Error\r\n" : "HTTP/1.1 200 OK\r\n") +
                        "Content-Type: text/plain; charset=utf-8\r\n" +
                        "Content-Length: " + Encoding.UTF8.GetByteCount(respText).ToString() + "\r\n" +
                        "Connection: close\r\n\r\n" + respText);
                    stream.Write(respBytes, 0, respBytes.Length);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                LogIOS("diag: 处理上传异常 from " + remoteIp + ": " + ex.Message, true);
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Returns the trimmed header value, or the default when the key is missing or the value is
        /// empty. A whitespace-only value is trimmed to "" rather than falling back to the default.
        /// </summary>
        private static string HeaderOr(Dictionary<string, string> h, string key, string dflt)
        {
            string v;
            if (h.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v.Trim();
            return dflt;
        }

        /// <summary>
        /// Skips the first line (the request line) and splits each later line at its first colon,
        /// so values may contain further colons. Keys are lower-cased, a later duplicate overwrites
        /// an earlier one, and lines with no key are ignored.
        /// </summary>
        private static Dictionary<string, string> ParseHeaders(string head)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(head)) return d;
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                int idx = line.IndexOf(':');
                if (idx <= 0) continue;
                string key = line.Substring(0, idx).Trim().ToLowerInvariant();
                string val = line.Substring(idx + 1).Trim();
                d[key] = val;
            }
            return d;
        }

        /// <summary>
        /// Writes one phone upload to a file named timestamp__platform__device__ip.log, with a
        /// receipt header above the raw body. Returns the full path, or null after logging a
        /// failure; HandleDiagClient turns that null into a 500 reply.
        /// </summary>
        private string SaveUpload(string platform, string device, string deviceId,
            string transport, string pcHint, string clientIp, string bodyText)
        {
            try
            {
                string dir = DiagDir();
                // The timestamp has one-second resolution and uses the invariant culture, so file
                // names sort in time order whatever the locale.
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string safeP = Sanitize(platform);
                string safeD = Sanitize(device);
                string safeIp = Sanitize(clientIp);
                string fileName = ts + "__" + safeP + "__" + safeD + "__" + safeIp + ".log";
                string fullPath = Path.Combine(dir, fileName);

                var sb = new StringBuilder();
                sb.AppendLine("==== FASTCAT DIAG UPLOAD ====");
                sb.AppendLine("received_by_windows : " + SafeMachineName());
                sb.AppendLine("received_at         : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("client_ip           : " + clientIp);
                sb.AppendLine("platform            : " + platform);
                sb.AppendLine("device_name         : " + device);
                sb.AppendLine("device_id           : " + deviceId);
                sb.AppendLine("transport           : " + transport);
                sb.AppendLine("pc_hint(dialed)     : " + pcHint);
                sb.AppendLine("windows_devices_now : " + ConnectedDevicesSummary());
                sb.AppendLine("---- CLIENT BODY ----");
                sb.AppendLine(bodyText == null ? "" : bodyText);

                // Passing false to UTF8Encoding writes the file without a byte-order mark.
                File.WriteAllText(fullPath, sb.ToString(), new UTF8Encoding(false));
                return fullPath;
            }
            catch (Exception ex)
            {
                LogIOS("diag: SaveUpload 失败: " + ex.Message, true);
                return null;
            }
        }

        // ---------- 本地反馈快照（附带当日 Core 日志） ----------

        /// <summary>
        /// Windows 本地反馈快照，由「问题反馈」菜单触发。
        ///
        /// 步骤：
        ///  1) 冻结当前可观测状态（本机系统、端口、本机 IPv4、已连接设备、ADB 就绪设备数、中转客户端数），
        ///  2) 在后台拼接构建信息、冻结内容和当日 Core 日志，脱敏并限长，
        ///  3) 写到 %LOCALAPPDATA%\FastCat\diag_logs\<ts>__windows__<machine>__<reportId>.log，再上传。
        /// 返回反馈编号；问题类型无效或失败时返回 null。
        /// </summary>
        private string WriteLocalSnapshot(string reason, string feedbackTopic,
            string userDescription, string reportId)
        {
            try
            {
                // The topic is checked again here because this method is also reachable without
                // the dialog. An unknown topic returns null and nothing is queued.
                if (!IsFeedbackTopic(feedbackTopic)) return null;
                // Normalizing here, after the whitelist check, keeps the topic in the report in
                // one canonical form.
                feedbackTopic = feedbackTopic.Trim().ToLowerInvariant();
                userDescription = NormalizeFeedbackDescription(userDescription);

                // --- 冻结当前状态 ---
                var snapshot = new StringBuilder();
                // One timestamp is used for the generated_at line, the file name, and the log
                // capture cutoff, so all three match.
                DateTime collectedAt = DateTime.Now;
                string machineName = SafeMachineName();
                string ts = collectedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                snapshot.AppendLine("machine_name        : " + machineName);
                snapshot.AppendLine("generated_at        : " + collectedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                snapshot.AppendLine("reason              : " + reason);
                snapshot.AppendLine("upload_trigger      : user_feedback");
                snapshot.AppendLine("report_id           : " + reportId);
                snapshot.AppendLine("feedback_topic      : " + feedbackTopic);
                snapshot.AppendLine("user_description    : " + (String.IsNullOrEmpty(userDescription) ? "(未填写)" : userDescription));
                snapshot.AppendLine("user_consent        : explicit_upload_tap");
                // The OS line is optional; if reading it throws, the snapshot continues without
                // it.
                try { snapshot.AppendLine("os                  : " + (Environment.OSVersion == null ? null : Environment.OSVersion.ToString()) + " / x64=" + Environment.Is64BitOperatingSystem.ToString()); }
                catch { }
                snapshot.AppendLine("relay_port          : 41573");
                snapshot.AppendLine("diag_port           : " + DiagPort.ToString());
                snapshot.AppendLine("local_ipv4          : " + LocalIPv4Summary());
                snapshot.AppendLine("connected_devices   : " + ConnectedDevicesSummary());
                // adbReady and relayOnline are read here on the calling thread, so the report
                // reflects the state at the moment of the click.
                snapshot.AppendLine("adb_ready_devices   : " + adbReady.Count.ToString(CultureInfo.InvariantCulture));
                snapshot.AppendLine("relay_clients       : " + relayOnline.ToString(CultureInfo.InvariantCulture));

                string frozen = snapshot.ToString();
                // The log instance is fetched before queuing, so the background work uses the same
                // shared instance.
                DailyDiagnosticLog daily = DailyCoreLog();

                // --- 反馈上传 ---
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var bodyBuilder = new StringBuilder("==== FASTCAT DIAG (WINDOWS SELF) ====\r\n");
                        AppendDiagnosticBuildMetadata(bodyBuilder);
                        bodyBuilder.Append(frozen);

                        bodyBuilder.AppendLine("---- TODAY'S PERSISTED CORE LOG ----");
                        // Appends today's persisted core log captured at collectedAt. The second
                        // argument is 448 * 1024 = 458,752.
                        bodyBuilder.Append(daily.Capture(collectedAt, 448 * 1024));

                        // Redaction runs on the fully built text, and the length limit is applied
                        // after it. The same text is both saved and uploaded.
                        string uploadBody = DailyDiagnosticLog.LimitReport(
                            DailyDiagnosticLog.Redact(bodyBuilder.ToString()));
                        try
                        {
                            string savedPath = Path.Combine(DiagDir(), ts + "__windows__" +
                                Sanitize(machineName) + "__" + reportId + ".log");
                            File.WriteAllText(savedPath, uploadBody, new UTF8Encoding(false));
                            LogIOS("diag: 本机快照已写入 " + Path.GetFileName(savedPath), true);
                        }
                        catch (Exception sx)
                        {
                            // A failed local save is only logged, and the upload below still runs
                            // with the same body.
                            LogIOS("diag: 本地反馈保存失败，继续上传: " + sx.GetType().Name, true);
                        }

                        UploadToServer("windows", machineName, "", "local",
                            "user_feedback", reportId, feedbackTopic, uploadBody);
                    }
                    catch (Exception x)
                    {
                        LogIOS("diag: 反馈日志生成失败: " + x.GetType().Name, true);
                        try
                        {
                            // This runs on a pool thread, so the toast is sent to the UI thread
                            // with BeginInvoke, and only while the form still has a live handle.
                            if (!IsDisposed && IsHandleCreated)
                                BeginInvoke(new Action(delegate
                                {
                                    AppState.Toast.Show("问题反馈", "反馈生成失败，请稍后重试",
                                        ToastForm.ToastType.info);
                                }));
                        }
                        catch { }
                    }
                });

                // The report id is returned before the background work finishes, so a later
                // failure can only be reported through the toast above.
                return reportId;
            }
            catch (Exception ex)
            {
                LogIOS("diag: WriteLocalSnapshot 失败: " + ex.Message, true);
                return null;
            }
        }
    }
}
