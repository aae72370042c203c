/*
 * A borderless modal dialog with a dark or light theme, used in two modes: an install prompt that
 * returns Yes or No, and an information notice closed with OK. The two static entry methods
 * construct the form, show it modally over the owner and dispose it. The constructor stores the
 * theme and mode flags, then BuildLayout creates every control with fixed 96-DPI coordinates; the
 * default and cancel buttons can only be assigned after that. Rounded corners come from GDI
 * regions that are applied again whenever a control is resized, and a class-style bit adds the
 * drop shadow.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FastCat.Views.MainViews
{
    internal sealed class AppleDriverDialog : Form
    {
        /// <summary>
        /// Font family for every label and action button; only the close glyph uses a different
        /// font.
        /// </summary>
        private const string FontFamily = "Microsoft YaHei UI";
        /// <summary>
        /// Window class style bit that asks Windows for a drop shadow, added in CreateParams
        /// because a borderless form has no frame to cast one.
        /// </summary>
        private const int CsDropShadow = 0x00020000;
        /// <summary>
        /// Chooses between the dark and light palettes at the bottom of the class; read only while
        /// building and painting.
        /// </summary>
        private readonly bool dark;
        /// <summary>
        /// True for the install prompt; it changes the texts, the heights and positions, and
        /// whether a secondary button exists.
        /// </summary>
        private readonly bool installPrompt;
        private Button primaryButton;
        /// <summary>
        /// Created only in install mode, so it stays null in the information mode.
        /// </summary>
        private Button secondaryButton;
        private Button closeButton;

        /// <summary>
        /// Returns a GDI region handle that the caller must delete; ApplyRoundedRegion pairs it
        /// with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        /// <summary>
        /// Private, so callers get a dialog only through ShowInstallPrompt or
        /// ShowMissingDriverInfo, which also dispose it.
        /// </summary>
        private AppleDriverDialog(bool darkTheme, bool canInstall)
        {
            dark = darkTheme;
            installPrompt = canInstall;
            // Coordinates are written for 96 DPI and scaled afterwards; that scaling resizes
            // controls, which fires the SizeChanged handlers that round them again.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = dark ? DarkBackground : LightBackground;
            // Install mode is taller because its buttons sit lower: 270 + 42 = 312 leaves 28
            // pixels below them, against 252 + 42 = 294 in a 316 window.
            ClientSize = new Size(548, canInstall ? 340 : 316);
            Font = new Font(FontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = canInstall ? "连接 iPhone 需要驱动" : "缺少 Apple 设备驱动";
            // Must run before the next two lines, because BuildLayout is what creates
            // primaryButton and secondaryButton.
            BuildLayout();
            AcceptButton = primaryButton;
            // Escape clicks this button: in install mode it answers No, in the information mode it
            // closes with OK.
            CancelButton = installPrompt ? secondaryButton : primaryButton;
            // At Shown the final scaled size is known, so the form region is applied here rather
            // than in the constructor.
            Shown += (s, e) =>
            {
                ApplyRoundedRegion(this, 18);
                primaryButton.Focus();
            };
            SizeChanged += (s, e) => ApplyRoundedRegion(this, 18);
            // Draws the 1-pixel outline that stands in for the missing window frame.
            Paint += PaintBorder;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // CreateParams is read when the window handle is created, so the shadow bit is in
                // place before the window exists.
                CreateParams createParams = base.CreateParams;
                createParams.ClassStyle |= CsDropShadow;
                return createParams;
            }
        }

        /// <summary>
        /// Returns Yes from the install button, No from the decline button or Escape, and Cancel
        /// from the close button.
        /// </summary>
        internal static DialogResult ShowInstallPrompt(IWin32Window owner, bool darkTheme)
        {
            using (AppleDriverDialog dialog = new AppleDriverDialog(darkTheme, true))
                return dialog.ShowDialog(owner);
        }

        /// <summary>
        /// The result is discarded because every button only dismisses the notice.
        /// </summary>
        internal static void ShowMissingDriverInfo(IWin32Window owner, bool darkTheme)
        {
            using (AppleDriverDialog dialog = new AppleDriverDialog(darkTheme, false))
                dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Places every control at an absolute position inside a root panel that fills the form;
        /// the vertical positions depend on installPrompt so that each block sits below the
        /// previous one.
        /// </summary>
        private void BuildLayout()
        {
            Color text = dark ? DarkText : LightText;
            Color muted = dark ? DarkMuted : LightMuted;
            Color card = dark ? DarkCard : LightCard;
            Panel root = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                Padding = new Padding(28, 22, 28, 24)
            };
            Controls.Add(root);

            Label eyebrow = new Label
            {
                AutoSize = true,
                Font = new Font(FontFamily, 9f, FontStyle.Bold),
                ForeColor = muted,
                Location = new Point(28, 23),
                Text = "有线快猫  ·  iPhone 连接"
            };

            // Its DialogResult of Cancel closes the dialog without running any handler; the x
            // position 548 - 52 = 496 is anchored to the right edge so it follows width changes.
            closeButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = BackColor,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 13f, FontStyle.Regular),
                ForeColor = muted,
                Location = new Point(ClientSize.Width - 52, 13),
                Size = new Size(36, 36),
                TabStop = false,
                Text = "×",
                UseVisualStyleBackColor = false
            };
            closeButton.FlatAppearance.BorderSize = 0;
            // Hover shows the card colour behind the glyph, and leaving the button restores the
            // form background.
            closeButton.MouseEnter += (s, e) => closeButton.BackColor = card;
            closeButton.MouseLeave += (s, e) => closeButton.BackColor = BackColor;
            ApplyRoundedRegion(closeButton, 10);

            Panel icon = new Panel
            {
                BackColor = Accent,
                Location = new Point(28, 65),
                Size = new Size(48, 48)
            };
            Label iconText = new Label
            {
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily, 10f, FontStyle.Bold),
                ForeColor = Color.White,
                Text = "iOS",
                TextAlign = ContentAlignment.MiddleCenter
            };
            icon.Controls.Add(iconText);
            // Rounds the icon again when DPI scaling resizes it after construction.
            icon.SizeChanged += (s, e) => ApplyRoundedRegion(icon, 14);
            ApplyRoundedRegion(icon, 14);

            Label title = new Label
            {
                AutoSize = false,
                Font = new Font(FontFamily, 16f, FontStyle.Bold),
                ForeColor = text,
                Location = new Point(92, 61),
                Size = new Size(410, 31),
                Text = installPrompt ? "连接 iPhone 需要安装驱动" : "暂时无法连接这台 iPhone"
            };
            Label message = new Label
            {
                AutoSize = false,
                Font = new Font(FontFamily, 9.5f, FontStyle.Regular),
                ForeColor = muted,
                Location = new Point(93, 94),
                Size = new Size(410, installPrompt ? 46 : 64),
                Text = installPrompt
                    ? "已检测到 iPhone。安装 Apple 设备驱动后，\r\n才能通过 USB 使用有线快猫。"
                    : "Windows 中还没有 Apple 设备驱动。\r\n请安装 iTunes 或 Apple Mobile Device Support，\r\n安装完成后重新打开有线快猫。"
            };

            // The card starts just below the message: 94 + 46 = 140 leads to top 145, and 94 + 64
            // = 158 leads to top 165.
            Panel infoCard = new Panel
            {
                BackColor = card,
                Location = new Point(28, installPrompt ? 145 : 165),
                Size = new Size(492, installPrompt ? 104 : 72)
            };
            // Rounding follows DPI scaling after construction, as the buttons' does.
            infoCard.SizeChanged += (s, e) => ApplyRoundedRegion(infoCard, 14);
            ApplyRoundedRegion(infoCard, 14);
            Label infoTitle = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font(FontFamily, 10f, FontStyle.Bold),
                ForeColor = text,
                Location = new Point(18, 15),
                Text = installPrompt ? "Apple 设备驱动" : "如何继续"
            };
            Label infoText = new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                Font = new Font(FontFamily, 9f, FontStyle.Regular),
                ForeColor = muted,
                Location = new Point(18, 42),
                Size = new Size(455, installPrompt ? 46 : 24),
                Text = installPrompt
                    ? "仅安装连接所需组件，不会安装 iTunes\r\n约 30 MB   ·   安装后自动继续   ·   通常无需重启"
                    : "安装驱动后保持 iPhone 已解锁，并在手机上选择“信任”。"
            };
            infoCard.Controls.Add(infoTitle);
            infoCard.Controls.Add(infoText);

            // Buttons sit about 20 pixels below the card: 145 + 104 = 249 leads to 270, and 165 +
            // 72 = 237 leads to 252.
            int buttonTop = installPrompt ? 270 : 252;
            primaryButton = CreateActionButton(installPrompt ? "立即安装" : "知道了", Accent, Color.White,
                installPrompt ? DialogResult.Yes : DialogResult.OK);
            // 388 + 132 = 520 lines the right edge up with the card's right edge, 28 + 492 = 520.
            primaryButton.Location = new Point(388, buttonTop);
            primaryButton.MouseEnter += (s, e) => primaryButton.BackColor = AccentHover;
            primaryButton.MouseLeave += (s, e) => primaryButton.BackColor = Accent;
            if (installPrompt)
            {
                // Built only in install mode, on the card colour with a thin border; at x 254 it
                // ends at 386, two pixels left of the primary button.
                secondaryButton = CreateActionButton("暂不安装", card, text, DialogResult.No);
                secondaryButton.FlatAppearance.BorderSize = 1;
                secondaryButton.FlatAppearance.BorderColor = dark ? Color.FromArgb(55, 60, 72) : Color.FromArgb(218, 223, 231);
                secondaryButton.Location = new Point(254, buttonTop);
                secondaryButton.MouseEnter += (s, e) => secondaryButton.BackColor = dark ? Color.FromArgb(45, 50, 61) : Color.FromArgb(236, 240, 245);
                secondaryButton.MouseLeave += (s, e) => secondaryButton.BackColor = card;
                root.Controls.Add(secondaryButton);
            }
            root.Controls.Add(eyebrow);
            root.Controls.Add(closeButton);
            root.Controls.Add(icon);
            root.Controls.Add(title);
            root.Controls.Add(message);
            root.Controls.Add(infoCard);
            root.Controls.Add(primaryButton);
        }

        /// <summary>
        /// Shared factory for the action buttons; the caller sets the location and the hover
        /// colours.
        /// </summary>
        private Button CreateActionButton(string text, Color background, Color foreground, DialogResult result)
        {
            Button button = new Button
            {
                BackColor = background,
                Cursor = Cursors.Hand,
                DialogResult = result,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(FontFamily, 9.5f, FontStyle.Bold),
                ForeColor = foreground,
                Size = new Size(132, 42),
                Text = text,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            // Keeps the 10-pixel corners correct after DPI scaling changes the button's size.
            button.SizeChanged += (s, e) => ApplyRoundedRegion(button, 10);
            ApplyRoundedRegion(button, 10);
            return button;
        }

        private void PaintBorder(object sender, PaintEventArgs e)
        {
            // Inset by one pixel on the right and bottom because DrawRectangle covers width + 1
            // pixels, so the full client size would fall outside the window.
            using (Pen pen = new Pen(dark ? Color.FromArgb(47, 52, 63) : Color.FromArgb(218, 223, 231)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private static void ApplyRoundedRegion(Control control, int radius)
        {
            // A zero or negative size cannot form a region, so the control keeps its current
            // clipping.
            if (control.Width <= 0 || control.Height <= 0)
                return;
            // The +1 on right and bottom makes up for the region excluding its far edges; radius *
            // 2 is the diameter of the corner ellipse.
            IntPtr handle = CreateRoundRectRgn(0, 0, control.Width + 1, control.Height + 1, radius * 2, radius * 2);
            // The GDI handle is deleted in finally, even if building the Region or assigning it
            // throws.
            try { control.Region = Region.FromHrgn(handle); }
            finally { DeleteObject(handle); }
        }

        /// <summary>
        /// Dark and light sets are picked by the dark flag; the accent pair is shared by both
        /// themes.
        /// </summary>
        private static readonly Color DarkBackground = Color.FromArgb(15, 17, 21);
        private static readonly Color DarkCard = Color.FromArgb(33, 37, 46);
        private static readonly Color DarkText = Color.FromArgb(239, 241, 245);
        private static readonly Color DarkMuted = Color.FromArgb(157, 163, 175);
        private static readonly Color LightBackground = Color.FromArgb(248, 250, 252);
        private static readonly Color LightCard = Color.White;
        private static readonly Color LightText = Color.FromArgb(24, 31, 42);
        private static readonly Color LightMuted = Color.FromArgb(92, 101, 115);
        private static readonly Color Accent = Color.FromArgb(59, 130, 246);
        private static readonly Color AccentHover = Color.FromArgb(37, 99, 235);
    }
}
