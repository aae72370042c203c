/*
 * Runs this machine as a secondary computer that reaches the network through a phone hotspot, in a
 * fixed-size borderless window; in preview mode it shows a static mock of that window and never
 * calls FastCatCore. In live mode a 350 ms timer calls RefreshRuntimeState, which rediscovers the
 * wireless gateway and reads a SecondarySnapshot from the core. UpdatePresentation turns that
 * snapshot into text, colours and levels for the custom-painted panels and the action button. The
 * action button and every close path go through StartRuntime and StopRuntime, which keep
 * nativeStartAccepted and hostTransportPaused in step with the core: the host transport is paused
 * before a start and resumed only after a confirmed stop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Linq;

namespace FastCat.Views.MainViews
{
    internal sealed class HotspotClientPreviewForm : Form
    {
        /// <summary>
        /// Win32 message and hit-test value that BeginWindowDrag sends, so the system treats a
        /// press on the client area as a press on the caption and runs its own window move.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 0x2;
        private const string FontFamilyName = "Microsoft YaHei UI";
        /// <summary>
        /// Dark palette shared by the form and every nested panel; Orange, Green and Red also mark
        /// status levels 1, 2 and 3 in the path, pill and shield painters.
        /// </summary>
        private static readonly Color Page = Color.FromArgb(19, 23, 27);
        private static readonly Color Card = Color.FromArgb(32, 36, 42);
        private static readonly Color CardLine = Color.FromArgb(52, 56, 63);
        private static readonly Color TextPrimary = Color.FromArgb(247, 247, 247);
        private static readonly Color TextSecondary = Color.FromArgb(184, 187, 194);
        private static readonly Color TextMuted = Color.FromArgb(156, 160, 168);
        private static readonly Color Green = Color.FromArgb(83, 211, 123);
        private static readonly Color Orange = Color.FromArgb(248, 164, 72);
        private static readonly Color Blue = Color.FromArgb(90, 149, 230);
        private static readonly Color Red = Color.FromArgb(232, 92, 92);

        /// <summary>
        /// Base for the transparent, double-buffered custom panels; subclasses paint everything
        /// themselves and call PaintCard first to get the shared rounded background.
        /// </summary>
        private abstract class PreviewSurface : Control
        {
            protected PreviewSurface()
            {
                SetStyle(
                    ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            /// <summary>
            /// Fills and outlines the whole control as a rounded card. The rectangle is inset by
            /// half a pixel and shrunk by one, so the 1-pixel border lands on whole pixels and its
            /// right and bottom edges stay inside the client area.
            /// </summary>
            protected void PaintCard(Graphics graphics, float radius)
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = HotspotUiDrawing.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), radius))
                using (SolidBrush fill = new SolidBrush(Card))
                using (Pen border = new Pen(CardLine, 1f))
                {
                    graphics.FillPath(fill, path);
                    graphics.DrawPath(border, path);
                }
            }
        }

        /// <summary>
        /// Stateless GDI+ helpers used by every panel; each call creates and disposes its own pens,
        /// brushes and fonts, so callers supply only the Graphics and the geometry.
        /// </summary>
        private static class HotspotUiDrawing
        {
            /// <summary>
            /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the
            /// top-left corner, with GraphicsPath joining consecutive arcs by straight lines. The
            /// diameter is never below 1, so a zero radius still gives valid arcs. Example: a 407
            /// by 43 card at (0.5, 0.5) with radius 6 gives diameter 12, so the right-hand arcs
            /// start at x 395.5 and the bottom arcs at y 31.5.
            /// </summary>
            public static GraphicsPath RoundRect(RectangleF rectangle, float radius)
            {
                float diameter = Math.Max(1f, radius * 2f);
                float right = rectangle.Right - diameter;
                float bottom = rectangle.Bottom - diameter;
                GraphicsPath path = new GraphicsPath();
                path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
                path.AddArc(right, rectangle.Top, diameter, diameter, 270, 90);
                path.AddArc(right, bottom, diameter, diameter, 0, 90);
                path.AddArc(rectangle.Left, bottom, diameter, diameter, 90, 90);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// Draws one line of text with a font built for this call only. NoPrefix keeps an
            /// ampersand literal instead of turning it into a mnemonic underline. The caller's
            /// alignment flags are combined with the fixed ones, so VerticalCenter or
            /// HorizontalCenter place the text inside bounds.
            /// </summary>
            public static void DrawText(
                Graphics graphics, string text, Rectangle bounds, float size,
                Color color, bool bold, TextFormatFlags alignment)
            {
                using (Font font = new Font(FontFamilyName, size,
                    bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
                {
                    TextRenderer.DrawText(
                        graphics, text, font, bounds, color,
                        alignment | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                }
            }

            /// <summary>
            /// Draws a two-arc wireless symbol with a dot below it. Both arcs start at 215 degrees
            /// and sweep 110; with GDI+ measuring angles clockwise, that covers the upper part of
            /// the ellipse. The inner arc's bounds are shrunk by 24 percent of the width and height
            /// on each side. The dot is at least 3 pixels: a pen width of 2 gives 3, a width of 3
            /// gives 4.
            /// </summary>
            public static void DrawWifi(Graphics g, RectangleF bounds, Color color, float width)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(color, width))
                using (SolidBrush fill = new SolidBrush(color))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawArc(pen, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 215f, 110f);
                    RectangleF middle = RectangleF.Inflate(bounds, -bounds.Width * 0.24f, -bounds.Height * 0.24f);
                    g.DrawArc(pen, middle.Left, middle.Top, middle.Width, middle.Height, 215f, 110f);
                    float dot = Math.Max(3f, width + 1f);
                    g.FillEllipse(fill, bounds.Left + bounds.Width / 2f - dot / 2f, bounds.Bottom - dot - 1f, dot, dot);
                }
            }

            /// <summary>
            /// Draws a socket-like outline with two feet and four contact ticks, placed 3 pixels
            /// apart at 5, 8, 11 and 14 pixels from the left edge.
            /// </summary>
            public static void DrawEthernet(Graphics g, RectangleF bounds, Color color)
            {
                using (Pen pen = new Pen(color, 1.5f))
                {
                    g.DrawRectangle(pen, bounds.X + 2f, bounds.Y + 2f, bounds.Width - 4f, bounds.Height - 5f);
                    g.DrawLine(pen, bounds.X + 6f, bounds.Bottom - 3f, bounds.X + 6f, bounds.Bottom);
                    g.DrawLine(pen, bounds.Right - 6f, bounds.Bottom - 3f, bounds.Right - 6f, bounds.Bottom);
                    for (int port = 0; port < 4; port++)
                    {
                        float x = bounds.X + 5f + port * 3;
                        g.DrawLine(pen, x, bounds.Y + 3f, x, bounds.Y + 7f);
                    }
                }
            }

            public static void DrawLaptop(Graphics g, RectangleF bounds, Color color)
            {
                using (Pen pen = new Pen(color, 1.6f))
                {
                    g.DrawRectangle(pen, bounds.X + 3f, bounds.Y + 3f, bounds.Width - 6f, bounds.Height - 9f);
                    g.DrawLine(pen, bounds.X, bounds.Bottom - 3f, bounds.Right, bounds.Bottom - 3f);
                    g.DrawLine(pen, bounds.X + 5f, bounds.Bottom - 1f, bounds.Right - 5f, bounds.Bottom - 1f);
                }
            }

            /// <summary>
            /// Draws a handset outline with a short line near the top. When wifi is true a small
            /// wireless symbol fills the screen area; otherwise only a 2-pixel dot is drawn near
            /// the bottom edge.
            /// </summary>
            public static void DrawPhone(Graphics g, RectangleF bounds, Color color, bool wifi)
            {
                using (Pen pen = new Pen(color, 1.6f))
                {
                    g.DrawRectangle(pen, bounds.X + 6f, bounds.Y + 1f, bounds.Width - 12f, bounds.Height - 2f);
                    g.DrawLine(pen, bounds.X + 10f, bounds.Y + 4f, bounds.Right - 10f, bounds.Y + 4f);
                }
                if (wifi)
                    DrawWifi(g, new RectangleF(bounds.X + 8f, bounds.Y + 8f, bounds.Width - 16f, bounds.Height - 12f), color, 1.2f);
                else
                    using (SolidBrush fill = new SolidBrush(color))
                        g.FillEllipse(fill, bounds.X + bounds.Width / 2f - 1f, bounds.Bottom - 4f, 2f, 2f);
            }

            /// <summary>
            /// Draws a screen rectangle on a stand: a vertical neck from 7 to 3 pixels above the
            /// bottom and a 14-pixel-wide base 2 pixels above the bottom.
            /// </summary>
            public static void DrawMonitor(Graphics g, RectangleF bounds, Color color)
            {
                using (Pen pen = new Pen(color, 1.6f))
                {
                    g.DrawRectangle(pen, bounds.X + 2f, bounds.Y + 2f, bounds.Width - 4f, bounds.Height - 9f);
                    float x = bounds.X + bounds.Width / 2f;
                    g.DrawLine(pen, x, bounds.Bottom - 7f, x, bounds.Bottom - 3f);
                    g.DrawLine(pen, x - 7f, bounds.Bottom - 2f, x + 7f, bounds.Bottom - 2f);
                }
            }

            /// <summary>
            /// Draws a globe from an outer ellipse, an inner ellipse 44 percent as wide, an equator
            /// line and an upper half-arc (start 180, sweep 180) as a latitude line.
            /// </summary>
            public static void DrawGlobe(Graphics g, RectangleF bounds, Color color)
            {
                using (Pen pen = new Pen(color, 1.5f))
                {
                    g.DrawEllipse(pen, bounds);
                    g.DrawEllipse(pen, bounds.X + bounds.Width * 0.28f, bounds.Y, bounds.Width * 0.44f, bounds.Height);
                    g.DrawLine(pen, bounds.Left + 1f, bounds.Y + bounds.Height / 2f, bounds.Right - 1f, bounds.Y + bounds.Height / 2f);
                    g.DrawArc(pen, bounds.X + 2f, bounds.Y + bounds.Height * 0.2f, bounds.Width - 4f, bounds.Height * 0.6f, 180f, 180f);
                }
            }

            /// <summary>
            /// Draws a 14-pixel filled disc centred on center with a white tick inside; the path
            /// panel uses it as the badge on connected nodes.
            /// </summary>
            public static void DrawCheck(Graphics g, PointF center, Color color)
            {
                using (SolidBrush fill = new SolidBrush(color))
                using (Pen pen = new Pen(Color.White, 1.5f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.FillEllipse(fill, center.X - 7f, center.Y - 7f, 14f, 14f);
                    g.DrawLines(pen, new[]
                    {
                        new PointF(center.X - 3.5f, center.Y),
                        new PointF(center.X - 0.8f, center.Y + 2.8f),
                        new PointF(center.X + 4f, center.Y - 3f)
                    });
                }
            }

            /// <summary>
            /// Draws a six-point shield outline, widest at 20 percent of the height and narrowing
            /// to a point at the bottom, with a plus sign centred at 48 percent of the height.
            /// </summary>
            public static void DrawShield(Graphics g, RectangleF bounds, Color color)
            {
                PointF[] points = new[]
                {
                    new PointF(bounds.X + bounds.Width / 2f, bounds.Y),
                    new PointF(bounds.Right, bounds.Y + bounds.Height * 0.2f),
                    new PointF(bounds.Right - 2f, bounds.Y + bounds.Height * 0.65f),
                    new PointF(bounds.X + bounds.Width / 2f, bounds.Bottom),
                    new PointF(bounds.X + 2f, bounds.Y + bounds.Height * 0.65f),
                    new PointF(bounds.X, bounds.Y + bounds.Height * 0.2f)
                };
                using (Pen pen = new Pen(color, 2f))
                {
                    pen.LineJoin = LineJoin.Round;
                    g.DrawPolygon(pen, points);
                    float midX = bounds.X + bounds.Width / 2f;
                    float midY = bounds.Y + bounds.Height * 0.48f;
                    g.DrawLine(pen, midX - 4f, midY, midX + 4f, midY);
                    g.DrawLine(pen, midX, midY - 4f, midX, midY + 4f);
                }
            }

            /// <summary>
            /// Draws a right-pointing chevron 5 pixels wide and 10 high, with its tip 2 pixels
            /// right of center.
            /// </summary>
            public static void DrawChevron(Graphics g, PointF center, Color color)
            {
                using (Pen pen = new Pen(color, 1.5f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, center.X - 3f, center.Y - 5f, center.X + 2f, center.Y);
                    g.DrawLine(pen, center.X + 2f, center.Y, center.X - 3f, center.Y + 5f);
                }
            }
        }

        /// <summary>
        /// Transparent, double-buffered label that paints its Text through DrawText with a size,
        /// colour and weight fixed at construction; MakeLabel builds the title and subtitle with
        /// it.
        /// </summary>
        private sealed class HeaderLabel : Control
        {
            private readonly float pointSize;
            private readonly Color textColor;
            private readonly bool bold;

            public HeaderLabel(float pointSize, Color textColor, bool bold)
            {
                this.pointSize = pointSize;
                this.textColor = textColor;
                this.bold = bold;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                HotspotUiDrawing.DrawText(e.Graphics, Text, ClientRectangle, pointSize, textColor, bold,
                    TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Two-segment switch. The right half is always painted as the selected segment. Only a
        /// left-button release on the left half raises PrimaryModeRequested, which BuildContent
        /// handles by leaving this window.
        /// </summary>
        private sealed class ModeSelector : PreviewSurface
        {
            public event EventHandler PrimaryModeRequested;
            public ModeSelector() { Cursor = Cursors.Hand; }

            /// <summary>
            /// Icon and text positions are fixed pixel offsets laid out for the 408 by 44 size that
            /// BuildContent sets. The divider sits at the exact midpoint with 8 pixels of margin
            /// above and below.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                PaintCard(g, 6f);
                float middle = Width / 2f;

                using (GraphicsPath selectedPath = HotspotUiDrawing.RoundRect(new RectangleF(middle + 0.5f, 0.5f, middle - 1f, Height - 1f), 6f))
                using (SolidBrush selectedFill = new SolidBrush(Color.FromArgb(44, 49, 57)))
                using (Pen selectedBorder = new Pen(Blue, 1f))
                {
                    g.FillPath(selectedFill, selectedPath);
                    g.DrawPath(selectedBorder, selectedPath);
                }
                using (Pen divider = new Pen(Color.FromArgb(45, 50, 59), 1f))
                    g.DrawLine(divider, middle, 8, middle, Height - 8);

                HotspotUiDrawing.DrawEthernet(g, new RectangleF(30f, 13f, 18f, 18f), TextSecondary);
                HotspotUiDrawing.DrawWifi(g, new RectangleF(238f, 11f, 20f, 20f), TextPrimary, 2f);
                HotspotUiDrawing.DrawText(g, "给手机提供网络", new Rectangle(58, 0, 136, Height),
                    10f, TextSecondary, true, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawText(g, "通过手机热点上网", new Rectangle(270, 0, 132, Height), 10f, TextPrimary, true, TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Acts on button release and compares against half the width, so with a width of 408
            /// any x below 204 switches mode and releases on the right half do nothing. The handler
            /// is copied to a local before the null check, so it cannot become null between the
            /// test and the call.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button == MouseButtons.Left && e.X < Width / 2)
                {
                    EventHandler switchToPrimary = PrimaryModeRequested;
                    if (switchToPrimary != null)
                        switchToPrimary(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Panels built once in BuildContent and changed only through their Set methods, from
        /// UpdatePresentation or from the preview mock.
        /// </summary>
        private ConnectionHeroPanel heroPanel;
        private ConnectionPathPanel pathPanel;
        private ConnectionStatusPanel statusPanel;
        private RoundedActionButton connectButton;
        private SafetyPanel safetyPanel;
        /// <summary>
        /// Pointer offset inside the window when a drag starts, and whether a left-button drag is
        /// in progress; ContinueWindowDrag moves the window only while dragging is set.
        /// </summary>
        private Point dragOrigin;
        private bool dragging;
        /// <summary>
        /// When true the window is a static mock: no timer is created, and start, stop and refresh
        /// all return before reaching FastCatCore.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// Gate checked before every start; a null delegate is treated like one that returns false,
        /// so the start is refused.
        /// </summary>
        private readonly Func<bool> mayConnect;
        /// <summary>
        /// Callbacks that pause and resume the host's own transport around a secondary run. Either
        /// may be null; a null pause never sets hostTransportPaused, and a null resume is simply
        /// skipped.
        /// </summary>
        private readonly Action pauseHostTransport;
        private readonly Action resumeHostTransport;
        /// <summary>
        /// Calls RefreshRuntimeState every 350 ms in live mode. It is null in preview mode, so
        /// every use is null-checked.
        /// </summary>
        private readonly Timer runtimeTimer;
        /// <summary>
        /// Most recently discovered hotspot gateway and its display text. While a start is accepted
        /// they keep the last successful discovery; otherwise a failed discovery resets them.
        /// </summary>
        private string gatewayAddress;
        private string wifiDisplay = "手机热点 (未检测到)";
        /// <summary>
        /// Last state read from the core or built locally. It is null until the first refresh,
        /// start or stop, and ConnectButtonClick treats null as Idle.
        /// </summary>
        private FastCatCore.SecondarySnapshot lastSnapshot;
        /// <summary>
        /// Set only after StartSecondary succeeds. Cleared when the core reports Idle, reports an
        /// Error with no cleanup pending, or a stop is confirmed. While set, the action button
        /// stops instead of starting and a failed discovery keeps the last gateway.
        /// </summary>
        private bool nativeStartAccepted;
        /// <summary>
        /// True from a successful pauseHostTransport call until ResumeHostIfNeeded runs, so the
        /// host is paused at most once per run and resumed only if this form paused it.
        /// </summary>
        private bool hostTransportPaused;
        /// <summary>
        /// Set by StopForOwnerExit after a successful stop, so the close that follows skips a
        /// second StopRuntime.
        /// </summary>
        private bool ownerExit;

        /// <summary>
        /// The parameterless form opens in preview mode with no gate and no host callbacks.
        /// </summary>
        public HotspotClientPreviewForm() : this(true, null, null, null) { }

        /// <summary>
        /// Builds the fixed 444 by 720 borderless window, adds the caption controls and panels, and
        /// in preview mode fills them with mock data. Minimum and maximum size equal the client
        /// size, so the window cannot be resized. The polling timer is created here but not
        /// started; OnShown starts it after a first refresh.
        /// </summary>
        internal HotspotClientPreviewForm(bool previewOnly, Func<bool> mayConnect, Action pauseHostTransport, Action resumeHostTransport)
        {
            this.previewOnly = previewOnly;
            this.mayConnect = mayConnect;
            this.pauseHostTransport = pauseHostTransport;
            this.resumeHostTransport = resumeHostTransport;
            SuspendLayout();
            Text = previewOnly ? "有线快猫 · 副电脑模式预览" : "有线快猫 · 副电脑模式";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(444, 720);
            MinimumSize = new Size(444, 720);
            MaximumSize = new Size(444, 720);
            BackColor = Page;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            KeyPreview = true;
            ShowInTaskbar = true;
            // The icon is optional: any failure to extract it from the executable leaves the
            // default icon in place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BuildChrome();
            BuildContent();
            if (previewOnly)
                ApplyReferencePreviewMock();
            MouseDown += BeginWindowDrag;
            MouseMove += ContinueWindowDrag;
            MouseUp += EndWindowDrag;
            // KeyPreview lets the form see Escape before child controls. Escape takes the same
            // Close path as the close button, so in live mode it still has to pass the stop check
            // in OnFormClosing.
            KeyDown += (sender, args) => { if (args.KeyCode == Keys.Escape) Close(); };
            ResumeLayout(false);
            // The rounded region is applied after layout resumes, and again in OnShown.
            ApplyRoundedWindow();
            if (!previewOnly)
            {
                runtimeTimer = new Timer();
                runtimeTimer.Interval = 350;
                runtimeTimer.Tick += (sender, args) => RefreshRuntimeState();
            }
        }

        /// <summary>
        /// Reports whether the secondary run may still hold network state: a start was accepted,
        /// the host transport is still paused, or the last snapshot is anything other than a clean
        /// Idle. An Idle snapshot with CleanupPending still counts. A null snapshot with neither
        /// flag set gives false.
        /// </summary>
        internal bool SecondaryMayOwnNetwork
        {
            get
            {
                return nativeStartAccepted || hostTransportPaused ||
                    (lastSnapshot != null && (lastSnapshot.State != FastCatCore.SecondaryState.Idle || lastSnapshot.CleanupPending));
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ClassStyle |= 0x00020000;
                return parameters;
            }
        }

        /// <summary>
        /// In live mode the first refresh runs at once, so the panels show real state before the
        /// first 350 ms tick.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplyRoundedWindow();
            if (!previewOnly && runtimeTimer != null)
            {
                RefreshRuntimeState();
                runtimeTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer so no refresh runs during the stop. Unless the form is in preview mode
        /// or the owner has already stopped the run, closing needs StopRuntime to succeed, with the
        /// host resumed. If it fails, the close is cancelled, the timer restarts and the window
        /// stays open with the recovery error shown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (runtimeTimer != null)
            {
                runtimeTimer.Stop();
            }
            if (!previewOnly && !ownerExit && !StopRuntime(true, true))
            {
                e.Cancel = true;
                if (runtimeTimer != null)
                    runtimeTimer.Start();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The timer was created with new and is not in the Controls collection, so it is disposed
        /// here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && runtimeTimer != null)
                runtimeTimer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws the 1-pixel window outline with the same radius 7 as the window region, inset half
        /// a pixel like PaintCard.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Color.FromArgb(85, 84, 87), 1f))
            using (GraphicsPath path = HotspotUiDrawing.RoundRect(new RectangleF(0.5f, 0.5f, ClientSize.Width - 1f, ClientSize.Height - 1f), 7f))
                e.Graphics.DrawPath(border, path);
        }

        /// <summary>
        /// Clips the window to a rounded rectangle. The new region is assigned before the previous
        /// one is disposed, so the form never holds a disposed region.
        /// </summary>
        private void ApplyRoundedWindow()
        {
            using (GraphicsPath outline = HotspotUiDrawing.RoundRect(new RectangleF(0f, 0f, ClientSize.Width, ClientSize.Height), 7f))
            {
                Region oldRegion = Region;
                Region = new Region(outline);
                if (oldRegion != null)
                    oldRegion.Dispose();
            }
        }

        /// <summary>
        /// Adds the title, subtitle and three caption buttons at fixed positions. The maximise
        /// button only shows a tooltip and has no Click handler, which suits the fixed window size.
        /// Title and subtitle get the same drag handlers as the form, because they cover the
        /// caption area and would otherwise take the mouse press themselves.
        /// </summary>
        private void BuildChrome()
        {
            Control title = MakeLabel("有线快猫", 18, 13, 245, 29, 14f, TextPrimary, true);
            Control subtitle = MakeLabel("电脑端 · 副电脑模式", 18, 42, 250, 23, 9f, Color.FromArgb(175, 178, 185), false);
            Controls.Add(title);
            Controls.Add(subtitle);

            ChromeButton minimise = new ChromeButton(ChromeButtonKind.Minimise) { Location = new Point(330, 10) };
            minimise.Click += (sender, args) => WindowState = FormWindowState.Minimized;

            ChromeButton maximise = new ChromeButton(ChromeButtonKind.Maximise) { Location = new Point(370, 10) };
            ToolTip maximiseTip = new ToolTip();
            maximiseTip.SetToolTip(maximise, "界面使用固定尺寸");

            ChromeButton close = new ChromeButton(ChromeButtonKind.Close) { Location = new Point(410, 10) };
            close.Click += (sender, args) => Close();

            Controls.Add(minimise);
            Controls.Add(maximise);
            Controls.Add(close);

            foreach (Control draggableSurface in new Control[] { title, subtitle })
            {
                draggableSurface.MouseDown += BeginWindowDrag;
                draggableSurface.MouseMove += ContinueWindowDrag;
                draggableSurface.MouseUp += EndWindowDrag;
            }
        }

        /// <summary>
        /// Creates the mode selector and five content panels stacked at fixed y positions, each 408
        /// pixels wide, leaving 18 pixels on each side of the 444-pixel window.
        /// </summary>
        private void BuildContent()
        {
            ModeSelector modeSelector = new ModeSelector();
            modeSelector.Location = new Point(18, 74);
            modeSelector.Size = new Size(408, 44);
            // Owner is read before Close, because the form may be disposed once closed. In live
            // mode the run must stop first; if StopRuntime fails, the window stays open and the
            // owner is not shown.
            modeSelector.PrimaryModeRequested += (sender, args) =>
            {
                Form owner = Owner;
                if (!previewOnly && !StopRuntime(true, true))
                    return;
                Close();
                if (owner != null && !owner.IsDisposed)
                {
                    owner.Show();
                    owner.Activate();
                }
            };

            heroPanel = new ConnectionHeroPanel();
            heroPanel.Location = new Point(18, 131);
            heroPanel.Size = new Size(408, 118);

            pathPanel = new ConnectionPathPanel();
            pathPanel.Location = new Point(18, 260);
            pathPanel.Size = new Size(408, 135);

            statusPanel = new ConnectionStatusPanel();
            statusPanel.Location = new Point(18, 404);
            statusPanel.Size = new Size(408, 158);

            connectButton = new RoundedActionButton();
            connectButton.Location = new Point(18, 573);
            connectButton.Size = new Size(408, 50);
            connectButton.Text = "连接";
            connectButton.Click += ConnectButtonClick;

            safetyPanel = new SafetyPanel();
            safetyPanel.Location = new Point(18, 634);
            safetyPanel.Size = new Size(408, 62);

            Controls.Add(modeSelector);
            Controls.Add(heroPanel);
            Controls.Add(pathPanel);
            Controls.Add(statusPanel);
            Controls.Add(connectButton);
            Controls.Add(safetyPanel);
        }

        /// <summary>
        /// Chooses start or stop from the last snapshot. Stopping and Recovering are ignored, and
        /// Idle starts. Every other state stops, except an Error with no accepted start and no
        /// pending cleanup, which starts again. Example: an Error with nativeStartAccepted false
        /// and CleanupPending false retries the start, while the same Error after an accepted start
        /// runs StopRuntime.
        /// </summary>
        private void ConnectButtonClick(object sender, EventArgs e)
        {
            if (previewOnly)
            {
                MessageBox.Show(this, "这是隔离的界面预览，不会调用网络核心或修改系统网络。",
                    "副电脑模式 · 界面预览", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            FastCatCore.SecondaryState state = lastSnapshot == null
                ? FastCatCore.SecondaryState.Idle
                : lastSnapshot.State;
            if (state == FastCatCore.SecondaryState.Stopping || state == FastCatCore.SecondaryState.Recovering)
                return;
            // lastSnapshot cannot be null here, because a null snapshot was mapped to Idle above.
            if (state != FastCatCore.SecondaryState.Idle &&
                (state != FastCatCore.SecondaryState.Error || nativeStartAccepted || lastSnapshot.CleanupPending))
            {
                StopRuntime(true, true);
                return;
            }
            StartRuntime();
        }

        /// <summary>
        /// Fills every panel with fixed sample values for the preview; nothing here reads the
        /// network or the core.
        /// </summary>
        private void ApplyReferencePreviewMock()
        {
            heroPanel.SetState("准备连接", "已找到热点手机", "黑鲨 5 · FastCat-Hotspot", Orange);
            pathPanel.SetNodeStates(0, 2, 2, 0);
            statusPanel.SetRows(
                "FastCat-Hotspot", "已连接", 2,
                "黑鲨 5", "已发现", 2,
                "DESKTOP-MAIN", "已就绪", 2);
            safetyPanel.SetState("安全断网已启用", "连接中断后立即停止联网，不会回退到其它网络", 1);
            connectButton.Text = "安全连接";
        }

        /// <summary>
        /// Starts a run in a fixed order: the mayConnect gate, gateway discovery, recovery of any
        /// stale earlier run, pausing the host transport, then StartSecondary. A failure at any
        /// step ends the sequence before the later steps. Only a failure of StartSecondary has an
        /// earlier step to undo, which it does by resuming the host.
        /// </summary>
        private void StartRuntime()
        {
            if (mayConnect == null || !mayConnect())
            {
                MessageBox.Show(this, "电脑端完成更新检查后才能启用副电脑模式。",
                    "正在检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Discovery writes straight into gatewayAddress and wifiDisplay. On failure both
            // become null, which UpdatePresentation shows as no hotspot.
            if (!TryDiscoverWirelessGateway(out gatewayAddress, out wifiDisplay))
            {
                ShowLocalError("请先把这台电脑连接到热点手机开启的 Wi-Fi");
                return;
            }

            string error;
            // State left by an earlier run has to be cleared before a new start. If the core is
            // available, its own snapshot is turned into an Error carrying the message, so fields
            // such as CleanupPending still reach the panels; otherwise a local Error snapshot is
            // shown.
            if (!FastCatCore.RecoverSecondaryStale(out error))
            {
                string message = "无法准备副电脑模式：" + FriendlyError(error);
                FastCatCore.SecondarySnapshot staleSnapshot = FastCatCore.GetSecondarySnapshot();
                if (staleSnapshot != null && staleSnapshot.NativeAvailable)
                {
                    staleSnapshot.State = FastCatCore.SecondaryState.Error;
                    staleSnapshot.LastError = message;
                    lastSnapshot = staleSnapshot;
                    UpdatePresentation(lastSnapshot);
                }
                else ShowLocalError(message);
                return;
            }
            try
            {
                // The pause runs at most once per run. If it throws, hostTransportPaused stays
                // false because the assignment comes after the call, so nothing is resumed later.
                if (!hostTransportPaused && pauseHostTransport != null)
                {
                    pauseHostTransport();
                    hostTransportPaused = true;
                }
            }
            catch (Exception exception)
            {
                ShowLocalError("无法切换到副电脑模式：" + exception.Message);
                return;
            }
            // A rejected start resumes the host that was just paused, so a failed start leaves the
            // host transport as it was.
            if (!FastCatCore.StartSecondary(gatewayAddress, out error))
            {
                ResumeHostIfNeeded();
                ShowLocalError(FriendlyError(error));
                return;
            }

            // The start is accepted but not yet confirmed. The immediate refresh shows the core's
            // current state, and later ticks track it.
            nativeStartAccepted = true;
            RefreshRuntimeState();
        }

        /// <summary>
        /// Stops the run and reports whether the network state is confirmed restored. The action
        /// button is disabled first; UpdatePresentation enables it again unless the state is
        /// Stopping or Recovering. A failed StopSecondary falls back to RecoverSecondaryStale only
        /// when cleanup is pending. A reported success is checked again: if the core is available
        /// and not Idle, or has cleanup pending, the stop counts as failed. resumeHost chooses
        /// whether to resume the host after a confirmed stop, and showError whether to show a
        /// message box on failure.
        /// </summary>
        private bool StopRuntime(bool resumeHost, bool showError)
        {
            if (previewOnly)
                return true;
            if (connectButton != null)
                connectButton.Enabled = false;
            string error;
            lastSnapshot = FastCatCore.GetSecondarySnapshot();
            bool stopped = FastCatCore.StopSecondary(out error);
            if (!stopped)
            {
                FastCatCore.SecondarySnapshot afterStop = FastCatCore.GetSecondarySnapshot();
                lastSnapshot = afterStop;
                if (CanRecoverSecondaryStale(afterStop))
                    stopped = FastCatCore.RecoverSecondaryStale(out error);
            }
            if (stopped)
            {
                lastSnapshot = FastCatCore.GetSecondarySnapshot();
                if (lastSnapshot.NativeAvailable && (lastSnapshot.State != FastCatCore.SecondaryState.Idle || lastSnapshot.CleanupPending))
                {
                    stopped = false;
                    // The core's own error is preferred; the fixed text is used only when the core
                    // gives none.
                    error = string.IsNullOrWhiteSpace(lastSnapshot.LastError)
                        ? "网络恢复状态尚未确认" : lastSnapshot.LastError;
                }
                else
                {
                    nativeStartAccepted = false;
                    if (resumeHost)
                        ResumeHostIfNeeded();
                    UpdatePresentation(lastSnapshot);
                    return true;
                }
            }
            // On the failure path a fresh snapshot replaces lastSnapshot when one is returned. An
            // Error without text gets the translated stop error, so the hero subtitle shows a
            // cause instead of the default.
            FastCatCore.SecondarySnapshot snapshot = FastCatCore.GetSecondarySnapshot();
            if (snapshot != null)
            {
                lastSnapshot = snapshot;
                if (lastSnapshot.State == FastCatCore.SecondaryState.Error && string.IsNullOrWhiteSpace(lastSnapshot.LastError))
                    lastSnapshot.LastError = FriendlyError(error);
            }
            // Keep host transport paused after a failed recovery: resuming now could
            // reintroduce host ownership over stale FastCat-side network state.
            UpdatePresentation(lastSnapshot);
            if (showError)
            {
                MessageBox.Show(this, "网络恢复未完成：\r\n" + FriendlyError(error) + "\r\n\r\n请点击“恢复原网络”重试，完成前不要强制结束程序。",
                    "网络恢复未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        /// <summary>
        /// Stale recovery is tried only when the snapshot exists and reports cleanup pending; a
        /// null snapshot never triggers it.
        /// </summary>
        private static bool CanRecoverSecondaryStale(FastCatCore.SecondarySnapshot snapshot)
        {
            return snapshot != null && snapshot.CleanupPending;
        }

        /// <summary>
        /// Used when the owner exits. It stops the timer and the run without resuming the host or
        /// showing a message. On success ownerExit lets the later close skip StopRuntime; on
        /// failure polling restarts and false goes back to the caller.
        /// </summary>
        internal bool StopForOwnerExit()
        {
            if (runtimeTimer != null)
                runtimeTimer.Stop();
            bool stopped = StopRuntime(false, false);
            if (stopped)
            {
                ownerExit = true;
                return stopped;
            }
            if (runtimeTimer != null)
                runtimeTimer.Start();
            return stopped;
        }

        /// <summary>
        /// Calls the resume callback only if this form paused the host. The flag is cleared in
        /// finally, so a throwing callback is not retried on the next call, and its exception still
        /// reaches the caller.
        /// </summary>
        private void ResumeHostIfNeeded()
        {
            if (!hostTransportPaused)
                return;
            try
            {
                if (resumeHostTransport != null)
                    resumeHostTransport();
            }
            finally
            {
                hostTransportPaused = false;
            }
        }

        /// <summary>
        /// Timer tick and post-start refresh: rediscovers the gateway, reads the core snapshot and
        /// resumes the host once the run has ended. Example: after an accepted start the core
        /// reports Idle, so nativeStartAccepted is cleared and the host resumed. An Error with
        /// CleanupPending keeps both, so the action button offers recovery.
        /// </summary>
        private void RefreshRuntimeState()
        {
            // Returns without touching the panels once the form is disposed or being disposed.
            if (previewOnly || IsDisposed || Disposing)
                return;
            string gateway;
            string wifi;
            if (TryDiscoverWirelessGateway(out gateway, out wifi))
            {
                gatewayAddress = gateway;
                wifiDisplay = wifi;
            }
            else if (!nativeStartAccepted)
            {
                gatewayAddress = null;
                wifiDisplay = "手机热点 (未检测到)";
            }

            lastSnapshot = FastCatCore.GetSecondarySnapshot();
            if (lastSnapshot.State == FastCatCore.SecondaryState.Idle && nativeStartAccepted)
            {
                nativeStartAccepted = false;
                ResumeHostIfNeeded();
            }
            else if (lastSnapshot.State == FastCatCore.SecondaryState.Error && !lastSnapshot.CleanupPending)
            {
                nativeStartAccepted = false;
                ResumeHostIfNeeded();
            }
            UpdatePresentation(lastSnapshot);
        }

        /// <summary>
        /// Shows a failure that never reached the core by replacing lastSnapshot with a minimal
        /// Error snapshot. ConnectButtonClick then sees Error and, unless a start was accepted or
        /// cleanup is pending, retries on the next click.
        /// </summary>
        private void ShowLocalError(string error)
        {
            lastSnapshot = new FastCatCore.SecondarySnapshot {
                State = FastCatCore.SecondaryState.Error, LastError = error
            };
            UpdatePresentation(lastSnapshot);
        }

        /// <summary>
        /// Maps one snapshot onto every panel. The defaults describe the idle case; each listed
        /// state overwrites only the values it changes, and any state not listed keeps the
        /// defaults. The levels passed on mean 0 inactive, 1 in progress, 2 done and 3 warning.
        /// Returns early when there is no snapshot or before BuildContent has created the panels.
        /// </summary>
        private void UpdatePresentation(FastCatCore.SecondarySnapshot snapshot)
        {
            if (snapshot == null || heroPanel == null)
                return;
            // Having any gateway is the only hotspot signal used here; it sets the first status
            // row and the starting level of the phone node.
            bool hasHotspot = !string.IsNullOrEmpty(gatewayAddress);
            string gatewayText = hasHotspot ? gatewayAddress : "未检测到";
            string hero = "准备连接";
            string subtitle = hasHotspot ? "已找到手机热点网络" : "请先连接手机热点";
            string detail = wifiDisplay;
            Color accent = Orange;
            string button = "连接";
            bool enabled = true;
            int mainState = 0;
            int wifiState = hasHotspot ? 1 : 0;
            int phoneState = 0;
            int internetState = 0;
            string wifiStatus = hasHotspot ? "待检测" : "未发现";
            int wifiValueState = hasHotspot ? 1 : 0;
            string phoneStatus = "等待连接";
            string phoneValue = "未连接";
            int phoneValueState = 0;
            // The safety texts depend on the core's KillSwitchActive flag; for example, Connected
            // with the flag false sets level 3, a red shield, instead of 2.
            bool protectionActive = snapshot.KillSwitchActive;
            bool cleanupPending = snapshot.CleanupPending;
            int safetyState = protectionActive ? 2 : 0;
            string safetyTitle = protectionActive ? "默认路由保护已启用" : "默认路由保护待启用";
            string safetyDetail = protectionActive
                ? "连接中断时保留 FastCat 默认路由"
                : "连接后将启用 FastCat 默认路由保护";

            switch (snapshot.State)
            {
                case FastCatCore.SecondaryState.LoadingDriver:
                    hero = "正在加载网络组件"; subtitle = "正在准备连接"; button = "取消连接";
                    mainState = 1;
                    safetyState = protectionActive ? 2 : 1;
                    safetyTitle = protectionActive ? "默认路由保护已启用" : "正在准备默认路由保护";
                    break;
                case FastCatCore.SecondaryState.Connecting:
                    hero = "正在连接"; subtitle = "正在查找热点手机和电脑端"; button = "取消连接";
                    mainState = 1; wifiState = 1;
                    wifiStatus = "连接中"; wifiValueState = 1;
                    phoneStatus = "正在查找电脑端"; phoneValue = "检测中"; phoneValueState = 1;
                    safetyState = protectionActive ? 2 : 1;
                    safetyTitle = protectionActive ? "默认路由保护已启用" : "正在准备默认路由保护";
                    break;
                case FastCatCore.SecondaryState.Configuring:
                    hero = "正在建立加密连接"; subtitle = "已检测到电脑端"; button = "取消连接";
                    mainState = 1; wifiState = 2; phoneState = 2;
                    wifiStatus = "已发现"; wifiValueState = 2;
                    phoneStatus = "FastCat 电脑端"; phoneValue = "已就绪"; phoneValueState = 2;
                    safetyState = protectionActive ? 2 : 1;
                    safetyTitle = protectionActive ? "默认路由保护已启用" : "正在启用默认路由保护";
                    break;
                // Only Connected shows traffic, formatted by FormatBytes; for example, 5,000,000
                // bytes down shows as 4.8MB.
                case FastCatCore.SecondaryState.Connected:
                    hero = "已加密连接"; subtitle = "正在通过手机热点使用电脑网络";
                    detail = wifiDisplay + " · ↓" + FormatBytes(snapshot.BytesDown) + " ↑" + FormatBytes(snapshot.BytesUp);
                    accent = Green; button = "断开连接"; mainState = internetState = phoneState = wifiState = 2;
                    wifiStatus = "已发现"; wifiValueState = 2;
                    phoneStatus = "FastCat 电脑端"; phoneValue = "已就绪"; phoneValueState = 2;
                    safetyState = protectionActive ? 2 : 3;
                    safetyTitle = protectionActive ? "默认路由保护已启用" : "默认路由保护未确认";
                    safetyDetail = protectionActive
                        ? "连接中断时保留 FastCat 默认路由"
                        : "保护状态未确认，请断开后重试";
                    break;
                case FastCatCore.SecondaryState.Reconnecting:
                    hero = "连接中断，正在恢复"; subtitle = protectionActive
                        ? "正在保留 FastCat 默认路由" : "默认路由保护状态未确认";
                    button = "断开连接"; mainState = 2; phoneState = wifiState = 1;
                    wifiStatus = "重连中"; wifiValueState = 1;
                    phoneStatus = "正在重新连接电脑端"; phoneValue = "重连中"; phoneValueState = 1;
                    safetyState = protectionActive ? 2 : 3;
                    safetyTitle = protectionActive ? "默认路由保护仍在生效" : "默认路由保护未确认";
                    safetyDetail = protectionActive
                        ? "连接中断时继续保留 FastCat 默认路由"
                        : "保护状态未确认，请立即恢复原网络";
                    break;
                // Stopping and Recovering are the only states that disable the action button, and
                // ConnectButtonClick ignores clicks in them as well.
                case FastCatCore.SecondaryState.Stopping:
                    hero = "正在恢复原网络"; subtitle = "正在恢复原网络设置"; button = "正在断开…"; enabled = false;
                    mainState = phoneState = wifiState = 1;
                    safetyState = cleanupPending ? 1 : 0;
                    safetyTitle = cleanupPending ? "正在恢复默认路由" : "FastCat 路由已停止";
                    safetyDetail = "请稍候，不要强制结束程序";
                    break;
                case FastCatCore.SecondaryState.Recovering:
                    hero = "正在恢复网络"; subtitle = "检测到上次连接未正常退出"; button = "正在恢复…"; enabled = false;
                    safetyState = cleanupPending ? 1 : 0;
                    safetyTitle = cleanupPending ? "网络恢复未完成" : "正在核对网络设置";
                    safetyDetail = "恢复完成后才能重新连接";
                    break;
                // The button text set here matches what ConnectButtonClick will do: with a start
                // accepted or cleanup pending the click stops the run and restores the network,
                // otherwise it retries the start.
                case FastCatCore.SecondaryState.Error:
                    string friendly = FriendlyError(snapshot.LastError);
                    hero = "连接失败"; subtitle = friendly; detail = wifiDisplay; accent = Red;
                    button = nativeStartAccepted || cleanupPending ? "恢复原网络" : "重试连接"; mainState = cleanupPending ? 1 : 0;
                    wifiState = hasHotspot ? 1 : 0; wifiStatus = hasHotspot ? "已连接" : "未发现"; wifiValueState = hasHotspot ? 1 : 0;
                    phoneStatus = "未检测到电脑端"; phoneValue = "未连接";
                    safetyState = cleanupPending ? 1 : 3;
                    safetyTitle = cleanupPending ? "网络恢复未完成" : "FastCat 路由未启用";
                    safetyDetail = cleanupPending
                        ? "网络设置状态不确定，请立即恢复原网络"
                        : "系统原网络未被副电脑模式占用";
                    break;
            }
            // Arguments go by position. mainState drives the first (local machine) node, wifiState
            // the phone node, and phoneState the main-computer node. In the status rows, the
            // second row shows the gateway with wifiStatus, and the third shows phoneStatus as its
            // value and phoneValue in its pill.
            heroPanel.SetState(hero, subtitle, detail, accent);
            pathPanel.SetNodeStates(mainState, wifiState, phoneState, internetState);
            statusPanel.SetRows(
                wifiDisplay, hasHotspot ? "已连接" : "未连接", hasHotspot ? 2 : 0,
                gatewayText, wifiStatus, wifiValueState,
                phoneStatus,
                phoneValue, phoneValueState);
            // Invalidate is needed because the button paints its own text and colours.
            connectButton.Text = button;
            connectButton.Enabled = enabled;
            connectButton.Invalidate();
            safetyPanel.SetState(safetyTitle, safetyDetail, safetyState);
        }

        /// <summary>
        /// Top card with a tinted badge, a wireless icon and three lines of text, all coloured by
        /// the accent passed in.
        /// </summary>
        private sealed class ConnectionHeroPanel : PreviewSurface
        {
            private string title = "准备连接";
            private string subtitle = "等待检测热点网络";
            private string detail = "手机热点 (未检测到)";
            private Color accent = Orange;

            public ConnectionHeroPanel() { }

            /// <summary>
            /// Null texts become empty strings, so painting never receives null; each call
            /// repaints.
            /// </summary>
            public void SetState(string title, string subtitle, string detail, Color accent)
            {
                this.title = title ?? string.Empty;
                this.subtitle = subtitle ?? string.Empty;
                this.detail = detail ?? string.Empty;
                this.accent = accent;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                PaintCard(g, 6f);
                RectangleF badge = new RectangleF(30f, 27f, 64f, 64f);
                // The badge is filled with the accent at alpha 48 and ringed with the full accent
                // colour.
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(48, accent)))
                using (Pen ring = new Pen(accent, 2.5f))
                {
                    g.FillEllipse(fill, badge);
                    g.DrawEllipse(ring, badge);
                }
                HotspotUiDrawing.DrawWifi(g, new RectangleF(47f, 44f, 30f, 30f), accent, 3f);
                HotspotUiDrawing.DrawText(g, title, new Rectangle(111, 21, 276, 31), 15f, accent, true, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawText(g, subtitle, new Rectangle(111, 55, 276, 21), 10f, Color.FromArgb(175, 178, 185), false, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawText(g, detail, new Rectangle(111, 77, 275, 21), 9f, Color.FromArgb(175, 178, 185), false, TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Card showing the four-step path as nodes joined by dotted lines, each node coloured by
        /// its own state.
        /// </summary>
        private sealed class ConnectionPathPanel : PreviewSurface
        {
            private readonly int[] nodeStates = new int[4]; // 0 idle, 1 connecting, 2 connected

            public ConnectionPathPanel() { }

            /// <summary>
            /// Stores the states by position, first node to fourth, and repaints; values above 2
            /// are drawn the same as 2.
            /// </summary>
            public void SetNodeStates(int local, int phone, int main, int internet)
            {
                nodeStates[0] = local;
                nodeStates[1] = phone;
                nodeStates[2] = main;
                nodeStates[3] = internet;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                PaintCard(g, 6f);
                HotspotUiDrawing.DrawText(g, "本机  →  热点手机  →  主电脑  →  互联网", new Rectangle(18, 13, Width - 36, 24), 10.5f, Color.FromArgb(188, 190, 198), true, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Node centres are fixed pixel positions for the 408-pixel width. Each connector
                // starts and ends 24 pixels from a centre, just outside the 23.5-pixel circle; for
                // example, the first one runs from x 69 to x 124.
                float[] centers = { 45f, 148f, 253f, 362f };
                string[] labels = { "本机", "热点手机", "主电脑", "互联网" };
                using (Pen dash = new Pen(Color.FromArgb(112, 119, 130), 1.5f))
                {
                    dash.DashStyle = DashStyle.Dot;
                    dash.DashCap = DashCap.Round;
                    for (int i = 0; i < centers.Length - 1; i++)
                        g.DrawLine(dash, centers[i] + 24f, 70f, centers[i + 1] - 24f, 70f);
                }
                for (int i = 0; i < centers.Length; i++)
                {
                    Color color = nodeStates[i] >= 2 ? Green : nodeStates[i] == 1 ? Orange : TextMuted;
                    DrawNode(g, centers[i], 70f, color, i, nodeStates[i]);
                    HotspotUiDrawing.DrawText(g, labels[i], new Rectangle((int)centers[i] - 38, 104, 76, 20), 9f, Color.FromArgb(188, 190, 198), false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // Check badges appear only on the phone and main-computer nodes, beside their
                // labels.
                if (nodeStates[1] >= 2) HotspotUiDrawing.DrawCheck(g, new PointF(174f, 110f), Green);
                if (nodeStates[2] >= 2) HotspotUiDrawing.DrawCheck(g, new PointF(274f, 110f), Green);
            }

            /// <summary>
            /// Draws one node: a faint glow, a tinted circle and an icon chosen by kind, where 3 or
            /// more draws the globe. An active state (above 0) roughly doubles the glow and fill
            /// alpha, from 8 to 15 and from 16 to 31, and thickens the ring from 1.2 to 1.7.
            /// </summary>
            private static void DrawNode(Graphics g, float cx, float cy, Color color, int kind, int state)
            {
                RectangleF circle = new RectangleF(cx - 23.5f, cy - 23.5f, 47f, 47f);
                RectangleF glow = new RectangleF(cx - 26f, cy - 26f, 52f, 52f);
                using (SolidBrush glowFill = new SolidBrush(Color.FromArgb(state > 0 ? 15 : 8, color)))
                    g.FillEllipse(glowFill, glow);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(state > 0 ? 31 : 16, color)))
                using (Pen ring = new Pen(color, state > 0 ? 1.7f : 1.2f))
                {
                    g.FillEllipse(fill, circle);
                    g.DrawEllipse(ring, circle);
                }
                RectangleF icon = new RectangleF(cx - 13f, cy - 13f, 26f, 26f);
                switch (kind)
                {
                    case 0: HotspotUiDrawing.DrawLaptop(g, icon, color); break;
                    case 1: HotspotUiDrawing.DrawPhone(g, icon, color, true); break;
                    case 2: HotspotUiDrawing.DrawMonitor(g, icon, color); break;
                    default: HotspotUiDrawing.DrawGlobe(g, icon, color); break;
                }
            }
        }

        /// <summary>
        /// Card with three fixed 53-pixel rows, each showing an icon, a title, a value line and a
        /// coloured status pill.
        /// </summary>
        private sealed class ConnectionStatusPanel : PreviewSurface
        {
            private string wifiValue = "手机热点 (未检测到)";
            private string wifiStatus = "未连接";
            private int wifiLevel;
            private string phoneValue = "未检测到";
            private string phoneStatus = "未发现";
            private int phoneLevel;
            private string mainValue = "未检测到电脑端";
            private string mainStatus = "未连接";
            private int mainLevel;

            public ConnectionStatusPanel() { }

            /// <summary>
            /// Takes a value, status and level for each row in top-to-bottom order; nulls become
            /// empty strings and the card repaints.
            /// </summary>
            public void SetRows(string wifiValue, string wifiStatus, int wifiLevel,
                string phoneValue, string phoneStatus, int phoneLevel,
                string mainValue, string mainStatus, int mainLevel)
            {
                this.wifiValue = wifiValue ?? string.Empty; this.wifiStatus = wifiStatus ?? string.Empty; this.wifiLevel = wifiLevel;
                this.phoneValue = phoneValue ?? string.Empty; this.phoneStatus = phoneStatus ?? string.Empty; this.phoneLevel = phoneLevel;
                this.mainValue = mainValue ?? string.Empty; this.mainStatus = mainStatus ?? string.Empty; this.mainLevel = mainLevel;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                PaintCard(g, 6f);
                using (Pen divider = new Pen(Color.FromArgb(44, 47, 54), 1f))
                {
                    g.DrawLine(divider, 0, 53, Width, 53);
                    g.DrawLine(divider, 0, 106, Width, 106);
                }
                DrawRow(g, 0, "当前 Wi-Fi", wifiValue, wifiStatus, wifiLevel, StatusIcon.Wifi);
                DrawRow(g, 53, "热点手机", phoneValue, phoneStatus, phoneLevel, StatusIcon.Phone);
                DrawRow(g, 106, "主电脑通道", mainValue, mainStatus, mainLevel, StatusIcon.Computer);
            }

            private enum StatusIcon { Wifi, Phone, Computer }

            /// <summary>
            /// The row layout is relative to y, the top of the row. The pill colour follows level:
            /// 3 or more red, 2 green, 1 orange and anything else grey, with matching text colours.
            /// </summary>
            private static void DrawRow(Graphics g, int y, string title, string value, string status, int level, StatusIcon icon)
            {
                RectangleF iconBounds = new RectangleF(16f, y + 15, 22f, 22f);
                switch (icon)
                {
                    case StatusIcon.Wifi: HotspotUiDrawing.DrawWifi(g, iconBounds, TextSecondary, 1.8f); break;
                    case StatusIcon.Phone: HotspotUiDrawing.DrawPhone(g, iconBounds, TextSecondary, false); break;
                    default: HotspotUiDrawing.DrawMonitor(g, iconBounds, TextSecondary); break;
                }
                HotspotUiDrawing.DrawText(g, title, new Rectangle(55, y + 6, 198, 22), 9.5f, Color.FromArgb(182, 185, 192), true, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawText(g, value, new Rectangle(55, y + 27, 218, 19), 9f, Color.FromArgb(173, 176, 182), false, TextFormatFlags.VerticalCenter);
                RectangleF pillBounds = new RectangleF(292f, y + 14, 67f, 23f);
                using (GraphicsPath pill = HotspotUiDrawing.RoundRect(pillBounds, 11.5f))
                using (SolidBrush pillFill = new SolidBrush(
                    level >= 3 ? Color.FromArgb(78, 39, 42) :
                    level == 2 ? Color.FromArgb(37, 67, 46) :
                    level == 1 ? Color.FromArgb(75, 57, 35) : Color.FromArgb(51, 54, 60)))
                    g.FillPath(pillFill, pill);
                HotspotUiDrawing.DrawText(g, status, Rectangle.Round(pillBounds), 9f,
                    level >= 3 ? Red :
                    level == 2 ? Color.FromArgb(114, 226, 119) :
                    level == 1 ? Orange : TextMuted, true, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawChevron(g, new PointF(386f, y + 26), TextSecondary);
            }
        }

        /// <summary>
        /// Action button drawn as a vertical green gradient. Disabled takes precedence over
        /// pressed, and pressed over hover.
        /// </summary>
        private sealed class RoundedActionButton : PreviewSurface
        {
            private bool hot;
            private bool pressed;

            public RoundedActionButton() { Cursor = Cursors.Hand; TabStop = true; }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = HotspotUiDrawing.RoundRect(new RectangleF(0f, 0f, Width, Height), 6f))
                using (LinearGradientBrush fill = new LinearGradientBrush(
                    ClientRectangle,
                    !Enabled ? Color.FromArgb(76, 80, 86) :
                    pressed ? Color.FromArgb(66, 195, 107) : hot ? Color.FromArgb(112, 238, 151) : Color.FromArgb(102, 233, 137),
                    !Enabled ? Color.FromArgb(57, 61, 67) :
                    pressed ? Color.FromArgb(56, 178, 91) : hot ? Color.FromArgb(79, 211, 117) : Color.FromArgb(69, 201, 112),
                    LinearGradientMode.Vertical))
                    g.FillPath(fill, path);
                HotspotUiDrawing.DrawText(g, Text, ClientRectangle, 13f, Color.White, true, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Hover and press flags only change the gradient. Leaving the control clears both, so
            /// a press dragged off the button does not stay drawn as pressed.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; pressed = false; Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
            /// <summary>
            /// Enter and Space raise Click, which runs ConnectButtonClick, so the focused button
            /// also works from the keyboard.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
                { OnClick(EventArgs.Empty); e.Handled = true; }
            }
        }

        /// <summary>
        /// Bottom card with a shield coloured by level and two lines of text about default-route
        /// protection.
        /// </summary>
        private sealed class SafetyPanel : PreviewSurface
        {
            private string title = "默认路由保护待启用";
            private string detail = "连接后将启用 FastCat 默认路由保护";
            private int level;

            public SafetyPanel() { }

            /// <summary>
            /// Nulls become empty strings; level 0 is grey, 1 orange, 2 green, and 3 or more red.
            /// </summary>
            public void SetState(string title, string detail, int level)
            {
                this.title = title ?? string.Empty;
                this.detail = detail ?? string.Empty;
                this.level = level;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                PaintCard(g, 6f);
                Color shieldColor = level >= 3 ? Red : level == 2 ? Green : level == 1 ? Orange : TextMuted;
                HotspotUiDrawing.DrawShield(g, new RectangleF(16f, 16f, 24f, 29f), shieldColor);
                HotspotUiDrawing.DrawText(g, title, new Rectangle(55, 8, 300, 23), 9.5f, Color.FromArgb(230, 232, 235), true, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawText(g, detail, new Rectangle(55, 31, 315, 20), 9f, Color.FromArgb(159, 162, 166), false, TextFormatFlags.VerticalCenter);
                HotspotUiDrawing.DrawChevron(g, new PointF(386f, 31f), TextSecondary);
            }
        }

        private enum ChromeButtonKind { Minimise, Maximise, Close }

        /// <summary>
        /// Fixed 28-pixel caption button that draws its glyph by kind and highlights on hover, in
        /// red for Close.
        /// </summary>
        private sealed class ChromeButton : Control
        {
            private readonly ChromeButtonKind kind;
            private bool hot;

            public ChromeButton(ChromeButtonKind kind)
            {
                this.kind = kind;
                Size = new Size(28, 28);
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (hot)
                    using (SolidBrush fill = new SolidBrush(kind == ChromeButtonKind.Close ? Color.FromArgb(176, 54, 64) : Color.FromArgb(46, 51, 60)))
                        g.FillRectangle(fill, ClientRectangle);
                using (Pen pen = new Pen(TextPrimary, 1.25f))
                {
                    if (kind == ChromeButtonKind.Minimise) g.DrawLine(pen, 9, 16, 19, 16);
                    else if (kind == ChromeButtonKind.Maximise) g.DrawRectangle(pen, 9, 9, 10, 10);
                    else { g.DrawLine(pen, 9, 9, 19, 19); g.DrawLine(pen, 19, 9, 9, 19); }
                }
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
        }

        /// <summary>
        /// Win32 calls BeginWindowDrag uses to hand the mouse press to the system's window-move
        /// handling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Releases this window's mouse capture and sends a caption press, so the system moves the
        /// borderless window from any surface wired to this handler. The drag offset is recorded
        /// afterwards, for ContinueWindowDrag.
        /// </summary>
        private void BeginWindowDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A native move works from anywhere outside the interactive mode/button controls.
            ReleaseCapture();
            SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
            dragging = true;
            dragOrigin = e.Location;
        }

        /// <summary>
        /// Places the window so the recorded offset stays under the pointer. Example: an offset of
        /// (100, 20) with the pointer at screen (600, 320) puts the window at (500, 300).
        /// </summary>
        private void ContinueWindowDrag(object sender, MouseEventArgs e)
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            Point screen = PointToScreen(e.Location);
            Location = new Point(screen.X - dragOrigin.X, screen.Y - dragOrigin.Y);
        }

        private void EndWindowDrag(object sender, MouseEventArgs e) { dragging = false; }

        /// <summary>
        /// Returns the first IPv4 gateway of the first wireless adapter that is up, in the order
        /// the system lists adapters. Unspecified, broadcast, loopback and link-local gateways are
        /// skipped. Any exception during enumeration ends the search with false and both outputs
        /// null.
        /// </summary>
        private static bool TryDiscoverWirelessGateway(out string gateway, out string display)
        {
            gateway = null;
            display = null;
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 ||
                        networkInterface.OperationalStatus != OperationalStatus.Up)
                        continue;
                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    foreach (GatewayIPAddressInformation gatewayInfo in properties.GatewayAddresses)
                    {
                        IPAddress address = gatewayInfo.Address;
                        if (address == null || address.AddressFamily != AddressFamily.InterNetwork ||
                            address.Equals(IPAddress.Any) || address.Equals(IPAddress.None))
                            continue;
                        string text = address.ToString();
                        if (text.StartsWith("127.") || text.StartsWith("169.254."))
                            continue;
                        gateway = text;
                        display = "手机热点 (" + gateway + ")";
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Turns raw core errors into user-facing text by keyword, checked in order so the first
        /// match wins; the English keywords match case-insensitively. Example: a message containing
        /// both refused and gateway gets the third message, not the fourth. Null or blank input
        /// gives the default text, and an unmatched message is returned trimmed.
        /// </summary>
        private static string FriendlyError(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "未检测到电脑端";
            string lower = raw.ToLowerInvariant();
            if (lower.Contains("wintun") || lower.Contains("driver") || lower.Contains("dll"))
                return "网络组件加载失败，请重新安装最新版有线快猫";
            if (lower.Contains("permission") || lower.Contains("access denied") || lower.Contains("拒绝访问"))
                return "无法创建 FastCat 网络，请以管理员身份重新打开";
            if (lower.Contains("refused") || lower.Contains("timed out") || lower.Contains("timeout") || lower.Contains("电脑端"))
                return "未检测到电脑端，请确认主电脑端和热点手机均已开启有线网络";
            if (lower.Contains("gateway") || lower.Contains("hotspot") || lower.Contains("热点"))
                return "未检测到热点手机，请确认本机已连接手机热点";
            return raw.Trim();
        }

        /// <summary>
        /// Formats a byte count in binary units with one decimal, or two for gigabytes, using the
        /// current culture's decimal separator. Example: 1536 gives 1.5KB and 5,000,000 gives
        /// 4.8MB. The thresholds are int constants small enough not to overflow, so the comparisons
        /// with the ulong are exact.
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            if (bytes < 1024) return bytes + "B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + "KB";
            if (bytes < 1024 * 1024 * 1024) return (bytes / 1048576.0).ToString("0.0") + "MB";
            return (bytes / 1073741824.0).ToString("0.00") + "GB";
        }

        /// <summary>
        /// Builds a transparent HeaderLabel at a fixed position and size; BuildChrome uses it for
        /// the title and subtitle.
        /// </summary>
        private static Control MakeLabel(string text, int x, int y, int width, int height, float size, Color color, bool bold)
        {
            return new HeaderLabel(size, color, bold)
            {
                BackColor = Color.Transparent, Location = new Point(x, y),
                Size = new Size(width, height), Text = text
            };
        }
    }
}
