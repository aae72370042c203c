// Stand-in for the toast window of the Azylee.WinformSkin UI library, which no package
// registry serves. Only what the program calls is here: ToastType.info and Show(title, text, type).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Azylee.WinformSkin.FormUI.Toast
{
    public class ToastForm : Form
    {
        public enum ToastType { info }

        private readonly Label titleLabel;
        private readonly Label textLabel;
        private readonly Timer hideTimer;

        public ToastForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(33, 37, 46);
            ClientSize = new Size(300, 76);
            titleLabel = new Label { AutoSize = false, Location = new Point(14, 10), Size = new Size(272, 22),
                ForeColor = Color.White, Font = new Font(Font, FontStyle.Bold) };
            textLabel = new Label { AutoSize = false, Location = new Point(14, 34), Size = new Size(272, 36),
                ForeColor = Color.FromArgb(200, 204, 210) };
            Controls.Add(titleLabel);
            Controls.Add(textLabel);
            hideTimer = new Timer { Interval = 4000 };
            hideTimer.Tick += (s, e) => { hideTimer.Stop(); Hide(); };
        }

        /// <summary>Shows both texts near the bottom-right corner, then hides again after a few seconds.</summary>
        public void Show(string title, string text, ToastType type)
        {
            titleLabel.Text = title;
            textLabel.Text = text;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            hideTimer.Stop();
            Show();
            hideTimer.Start();
        }
    }
}
