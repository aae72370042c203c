using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// 各部分共用的状态、常量与系统接口声明。
    /// </summary>
    public partial class MainForm
    {
        // ——— 常量 ———
        const string APPLE_USB_VID = "VID_05AC";
        const int MSI_REBOOT_REQUIRED = 3010;
        const int ERROR_NO_MORE_ITEMS = 259;
        const int ERROR_INSUFFICIENT_BUFFER = 122;
        const string UiFontName = "Microsoft YaHei UI";
        // Google, Samsung, Xiaomi, Huawei, OPPO/realme, vivo, OnePlus, Motorola, LG, Sony, HTC, ZTE, Lenovo, Meizu, Honor, ASUS
        const string PhoneVidPattern = @"VID_(18D1|04E8|2717|12D1|22D9|2D95|2A70|22B8|1004|0FCE|0BB4|19D2|17EF|2A45|339B|0B05)&";
        const string FeedbackTopicCannotConnect = "cannot_connect";
        const string FeedbackTopicConnectedNoInternet = "connected_no_internet";
        const string FeedbackTopicUnstableConnection = "unstable_connection";
        const string FeedbackTopicSlowSpeed = "slow_speed";
        const string FeedbackTopicOther = "other";
        const int DiagPort = 41574;
        const int ServerPort = 8088;
        const string UpdateUrl = "https://fastcat-account.example/update/windows";
        // 测速
        const string DownUrl = "https://speed.cloudflare.com/__down?bytes=";
        const string UpUrl = "https://speed.cloudflare.com/__up";
        const string PingHost = "speed.cloudflare.com";
        const int PingPort = 443;
        const int StWarmupMs = 1000;
        const long StPerStreamBytes = 25000000;
        const long StUpChunk = 4 * 1024 * 1024;
        const long StUpPost = 8 * 1024 * 1024;

        // ——— 主题色（初始为深色） ———
        Color CBg = Color.FromArgb(15, 17, 21);
        Color CCard = Color.FromArgb(26, 29, 36);
        Color CCard2 = Color.FromArgb(33, 37, 46);
        Color CGray = Color.FromArgb(139, 143, 150);
        Color CWhite = Color.FromArgb(230, 232, 235);
        bool darkTheme = true;

        // ——— 看板控件 ———
        Panel uiHost;
        Label uiTitle;
        Label uiSub;
        Panel uiSpeedCard;
        Label lblStatusPill;
        Label lblDown;
        Label lblUp;
        Label lblAgg;
        Label lblDevCount;
        Panel sparkPanel;
        DoubleBufferedFlow deviceList;
        ToolTip usbSpeedToolTip;
        ToolStripMenuItem androidDriverToggleMenuItem;
        NotifyIcon _trayIcon;

        // ——— 设备与速率 ———
        readonly Dictionary<string, Dev> devices = new Dictionary<string, Dev>();
        readonly HashSet<string> phoneConnected = new HashSet<string>();
        readonly HashSet<string> phoneStopped = new HashSet<string>();
        readonly HashSet<string> adbReady = new HashSet<string>();
        readonly HashSet<string> aoaHelloPending = new HashSet<string>();
        readonly Dictionary<string, DateTime> phoneSince = new Dictionary<string, DateTime>();
        readonly Dictionary<string, int> legacyReadyStreak = new Dictionary<string, int>();
        readonly Dictionary<string, XferSample> xferLast = new Dictionary<string, XferSample>();
        readonly Queue<double> downSamples = new Queue<double>();
        readonly Dictionary<Control, RoundedRegionState> roundedRegionStates = new Dictionary<Control, RoundedRegionState>();
        string renderedDeviceSignature;
        int relayOnline;
        double relayTotalDown;
        double relayTotalUp;
        DateTime lastRelayRateAt;
        DateTime lastRelayLine = DateTime.MinValue;
        int usbPollInProgress;

        // ——— 进程与开关 ———
        Process CmdProcess;
        Process iosHostProcess;
        Process rndisHostProcess;
        Process relayProcess;
        Process iosRelayProcess;
        volatile bool shuttingDown;
        volatile bool iosHintShown;
        bool appleUsbmuxRecoveryAttempted;
        DateTime nextAppleDriverRepairUtc = DateTime.MinValue;
        bool _loaded;
        bool _reallyExit;
        bool _trayHintShown;
        bool _startupUpdateGatePending;
        bool _mandatoryUpdateDetected;
        bool androidDriverReleased;
        int _groupRegionCheckGeneration;
        HotspotClientPreviewForm hotspotClientPreview;
        bool hotspotClientMenuAdded;
        bool hotspotHostTransportPaused;

        // ——— 诊断日志 ———
        static DailyDiagnosticLog _dailyCoreLog;
        volatile bool _diagRunning;
        TcpListener _diagListener;
        Thread _diagThread;

        // ——— SetupAPI / GDI ———
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId, uint deviceInstanceIdSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr handle);

        /// <summary>双缓冲的设备列表，避免重建行时闪烁。</summary>
        class DoubleBufferedFlow : FlowLayoutPanel
        {
            public DoubleBufferedFlow() { DoubleBuffered = true; }
        }

        partial class IconCircle
        {
            // 白色粗体字形，按圆的直径缩放并居中
            void DrawAndroid(Graphics g, int s)
            {
                if (string.IsNullOrEmpty(Glyph)) return;
                using (var font = new Font(UiFontName, Math.Max(1f, s * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.White))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Glyph, font, brush, new RectangleF(0, 0, s, s), format);
            }

            static readonly Regex SvgToken = new Regex(@"[MmCcSsZz]|-?(?:\d+\.?\d*|\.\d+)");

            /// <summary>SVG 路径数据（M m C c S s Z z 及其隐式重复）转 GraphicsPath。</summary>
            static GraphicsPath SvgToPath(string data)
            {
                var path = new GraphicsPath();
                var tokens = new List<string>();
                foreach (Match m in SvgToken.Matches(data)) tokens.Add(m.Value);
                PointF cur = PointF.Empty, start = PointF.Empty, lastCtrl = PointF.Empty;
                char cmd = ' ', prev = ' ';
                int i = 0;
                Func<float> num = () => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
                while (i < tokens.Count)
                {
                    if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
                    bool rel = char.IsLower(cmd);
                    float ox = rel ? cur.X : 0f, oy = rel ? cur.Y : 0f;
                    switch (char.ToUpperInvariant(cmd))
                    {
                        case 'M':
                            cur = new PointF(ox + num(), oy + num());
                            path.StartFigure();
                            start = cur;
                            // 后续成对的坐标按直线处理
                            cmd = rel ? 'l' : 'L';
                            break;
                        case 'L':
                            var to = new PointF(ox + num(), oy + num());
                            path.AddLine(cur, to);
                            cur = to;
                            break;
                        case 'C':
                        case 'S':
                            PointF c1;
                            if (char.ToUpperInvariant(cmd) == 'C') c1 = new PointF(ox + num(), oy + num());
                            else c1 = "CcSs".IndexOf(prev) >= 0 ? new PointF(2 * cur.X - lastCtrl.X, 2 * cur.Y - lastCtrl.Y) : cur;
                            var c2 = new PointF(ox + num(), oy + num());
                            var end = new PointF(ox + num(), oy + num());
                            path.AddBezier(cur, c1, c2, end);
                            lastCtrl = c2;
                            cur = end;
                            break;
                        case 'Z':
                            path.CloseFigure();
                            cur = start;
                            break;
                        default:
                            i++;
                            break;
                    }
                    prev = cmd;
                }
                return path;
            }
        }
    }
}
