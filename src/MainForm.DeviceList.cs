/*
 * Turns tagged text lines from the ios-host and rndis-host bridges into entries in the shared
 * devices dictionary, and draws a list of rounded device rows from that dictionary. ParseBridge
 * tries a chain of regexes in a fixed order and acts on the first match. It edits a Dev in place,
 * calls Upsert, or removes a key, then calls RenderDevices, or only RefreshDurations when just the
 * rates changed. RenderDevices rebuilds every row only when a signature of the theme and the
 * device fields changes. Otherwise it updates the subtitles of the existing rows, and each row
 * reaches its Dev through its Tag array. The file also paints the speed sparkline, builds the
 * theme menu and entries in the 查看ToolStripMenuItem menu, and pauses or resumes the USB transport
 * around the hotspot secondary window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FastCat.Views.MainViews;

public partial class MainForm : Form
{
    /// <summary>折线图：画全部下行采样点（连线）</summary>
    private void SparkPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var panel = (Panel)sender;
        int w = panel.Width, h = panel.Height;
        // At least two samples are needed, because the x step below divides by n - 1, which is
        // zero for a single sample.
        if (w <= 2 || h <= 2 || downSamples.Count < 2) return;

        // Works on an array copy, so the count and the values stay fixed for both loops.
        var data = downSamples.ToArray();
        // The scale starts at 1, not 0, so all-zero or tiny samples never divide by zero and stay
        // near the bottom edge instead of filling the panel.
        double max = 1; foreach (var v in data) if (v > max) max = v;
        int n = data.Length;
        var pts = new PointF[n];
        for (int i = 0; i < n; i++)
        {
            // Maps index 0 to x = 1 and the last index to x = w - 1; with w = 102 and n = 3 the
            // points land at x = 1, 51 and 101.
            float x = (float)i / (n - 1) * (w - 2) + 1;
            // With h = 50, a zero sample sits at y = 48 and the peak sample at y = 48 - 44 = 4,
            // leaving a few pixels of margin at the top.
            float y = (h - 2) - (float)(data[i] / max) * (h - 6); // 底端为 0，峰值越高越靠上
            pts[i] = new PointF(x, y);
        }
        // 面积填充（折线 + 底边）
        var fill = new PointF[n + 2];
        // The polygon is the line's points plus two corners on the bottom edge, under the last and
        // the first point, so the fill closes down to the baseline.
        Array.Copy(pts, fill, n);
        fill[n] = new PointF(pts[n - 1].X, h);
        fill[n + 1] = new PointF(pts[0].X, h);
        // Alpha 40 gives a faint area in the same green as the line drawn over it.
        using (var br = new SolidBrush(Color.FromArgb(40, CGreen)))
            g.FillPolygon(br, fill);
        using (var pen = new Pen(CGreen, 1.6f))
            g.DrawLines(pen, pts);
    }

    // ===== 主题菜单 =====
    private void AddThemeMenu()
    {
        // Any exception while building the menu is swallowed, so the form still comes up, just
        // without the theme menu.
        try
        {
            if (MSMain == null) return;
            var theme = new ToolStripMenuItem("主题");
            var dark = new ToolStripMenuItem("深色") { Checked = darkTheme };
            var light = new ToolStripMenuItem("浅色") { Checked = !darkTheme };
            // Each handler sets darkTheme, keeps the two checks mutually exclusive and reapplies
            // the palette at once.
            dark.Click += (s, e) => { darkTheme = true; dark.Checked = true; light.Checked = false; ApplyTheme(); };
            light.Click += (s, e) => { darkTheme = false; dark.Checked = false; light.Checked = true; ApplyTheme(); };
            theme.DropDownItems.Add(dark);
            theme.DropDownItems.Add(light);
            MSMain.Items.Add(theme);
        }
        catch { }
    }

    /// <summary>应用当前主题：重设颜色 + 修补窗体/顶栏/卡片 + 重建设备列表</summary>
    private void ApplyTheme()
    {
        // Only the background, card, gray and foreground fields change; CGreen and COrange keep
        // one value for both themes. In the light theme CWhite becomes dark text, so it acts as
        // the foreground colour rather than literal white.
        if (darkTheme)
        {
            CBg = Color.FromArgb(15, 17, 21);
            CCard = Color.FromArgb(26, 29, 36);
            CCard2 = Color.FromArgb(33, 37, 46);
            CGray = Color.FromArgb(139, 143, 150);
            CWhite = Color.FromArgb(230, 232, 235);
        }
        else
        {
            CBg = Color.FromArgb(244, 246, 249);
            CCard = Color.FromArgb(255, 255, 255);
            CCard2 = Color.FromArgb(248, 250, 252);
            CGray = Color.FromArgb(120, 126, 134);
            CWhite = Color.FromArgb(30, 34, 40);
        }
        BackColor = CBg;
        if (uiHost != null) uiHost.BackColor = CBg;
        // The first child of uiHost is recoloured too, so it does not keep the previous theme's
        // background.
        if (uiHost != null && uiHost.Controls.Count > 0) uiHost.Controls[0].BackColor = CBg;
        if (uiTitle != null) uiTitle.ForeColor = CWhite;
        if (uiSub != null) uiSub.ForeColor = CGray;
        if (uiSpeedCard != null) uiSpeedCard.BackColor = CCard;
        if (sparkPanel != null) sparkPanel.BackColor = CCard;
        if (lblDown != null) lblDown.ForeColor = CGreen;
        if (lblUp != null) lblUp.ForeColor = CWhite;
        if (lblAgg != null) lblAgg.ForeColor = CGray;
        if (lblDevCount != null) lblDevCount.ForeColor = CGray;
        if (deviceList != null) deviceList.BackColor = CBg;
        if (uiTitle != null && uiTitle.Parent != null) uiTitle.Parent.BackColor = CBg; // 顶栏卡片
        // darkTheme is part of the render signature, so this call always rebuilds every row with
        // the new card and badge colours instead of only refreshing the text.
        RenderDevices();
        // The sparkline panel is repainted so SparkPaint draws over the new card colour.
        if (sparkPanel != null) sparkPanel.Invalidate();
    }

    #region 设备列表

    /// <summary>
    /// Keys take three forms: "fanin:" plus the gateway, "ios_host:" plus a shortened id, and
    /// "rndis_host:" plus an interface or device id. Every branch returns once its regex matches,
    /// so the order of the checks decides which meaning a line gets.
    /// </summary>
    private void ParseBridge(string tag, string line)
    {
        if (tag != "ios-host" && tag != "rndis-host") return;

        var m = RxAdbUp.Match(line);
        // A newly reachable ADB serial is marked ready, cleared from the stopped set and given a
        // phone card.
        if (m.Success) { var s = NormalizeSerial(m.Groups[1].Value); adbReady.Add(s); phoneStopped.Remove(s); EnsurePhoneCard(s); return; }
        m = RxAdbGone.Match(line);
        if (m.Success) { var s = NormalizeSerial(m.Groups[1].Value); adbReady.Remove(s); MarkPhoneDisconnected(s); return; }

        // ---- 副机（Wi-Fi 接入的手机） ----
        m = RxFaninUp.Match(line);
        // A gateway coming up replaces every entry for the same host under any port. It carries
        // over the connect time, a non-default name and the platform, so the row does not reset
        // its duration. If several old entries match, the last one enumerated wins for each field.
        if (m.Success)
        {
            string gw = m.Groups[1].Value, gwIp = gw.Split(':')[0];
            DateTime? keepAt = null; string keepName = null, keepPlat = null;
            // ToList snapshots the matching keys, because removing from the dictionary while
            // enumerating its Keys would throw.
            foreach (var k in devices.Keys.Where(k => k.StartsWith("fanin:" + gwIp + ":")).ToList())
            {
                var ex = devices[k];
                if (ex.connectedAt != null) keepAt = ex.connectedAt;
                if (!string.IsNullOrEmpty(ex.name) && ex.name != "Wi-Fi 副机") keepName = ex.name;
                if (!string.IsNullOrEmpty(ex.platform)) keepPlat = ex.platform;
                devices.Remove(k);
            }
            // Wi-Fi secondaries enter directly at rank 3, so they count as connected at once; rank
            // 3 is the threshold for the green status and the subtitle.
            devices["fanin:" + gw] = new Dev { transport = "WiFi", name = keepName ?? "Wi-Fi 副机",
                platform = keepPlat, rank = 3, connectedAt = keepAt ?? DateTime.Now, connKind = "Wi-Fi 网关" };
            RenderDevices(); return;
        }
        m = RxFaninDown.Match(line);
        // The list is redrawn only when a key was actually removed, so unknown gateways cost
        // nothing.
        if (m.Success) { if (devices.Remove("fanin:" + m.Groups[1].Value)) RenderDevices(); return; }
        m = RxFaninIdent.Match(line);
        if (m.Success)
        {
            var k = "fanin:" + m.Groups[1].Value;
            // Identity lines only update an existing gateway. The platform is always overwritten,
            // but a blank name keeps the current one.
            if (devices.TryGetValue(k, out var fd))
            {
                fd.platform = m.Groups[2].Value.Trim();
                var nm = m.Groups[3].Value.Trim();
                if (nm.Length > 0) fd.name = nm;
                RenderDevices();
            }
            return;
        }
        m = RxFaninRate.Match(line);
        if (m.Success)
        {
            if (devices.TryGetValue("fanin:" + m.Groups[1].Value, out var fd))
            {
                // Rates are not part of the render signature, so only the subtitle texts are
                // refreshed, with no full rebuild.
                fd.downRate = long.Parse(m.Groups[2].Value);
                fd.upRate = long.Parse(m.Groups[3].Value);
                RefreshDurations();
            }
            return;
        }

        if (tag == "ios-host")
        {
            m = RxRate.Match(line);
            // The id is trimmed, reduced to its leading hex run and cut to 8 characters, the same
            // key the appear branch builds. For example, "00A1B2C3D4-x" becomes "00A1B2C3". If
            // there is no leading hex run, the whole trimmed id is kept.
            if (m.Success) { var t = RxDev.Match(line); if (t.Success) { var did = t.Groups[2].Value.Trim(); { var hm = Regex.Match(did, "^[0-9A-Fa-f]+"); if (hm.Success) did = hm.Value; } if (did.Length > 8) did = did.Substring(0,8); var k = "ios_host:" + did; if (devices.TryGetValue(k, out var dd)) { dd.downRate = long.Parse(m.Groups[1].Value); dd.upRate = long.Parse(m.Groups[2].Value); RefreshDurations(); } } return; }
        }
        // Reached only when the line was not a rate line; the name is applied only when it is
        // non-empty and differs, to avoid needless rebuilds.
        if (tag == "ios-host")
        {
            m = RxIosName.Match(line);
            if (m.Success)
            {
                var t = RxDev.Match(line);
                if (t.Success)
                {
                    var did = t.Groups[2].Value.Trim();
                    { var hm = Regex.Match(did, "^[0-9A-Fa-f]+"); if (hm.Success) did = hm.Value; }
                    if (did.Length > 8) did = did.Substring(0, 8);
                    var key = "ios_host:" + did; var nm = m.Groups[1].Value.Trim();
                    if (devices.TryGetValue(key, out var dev) && nm.Length > 0 && dev.name != nm) { dev.name = nm; RenderDevices(); }
                }
                return;
            }
        }

        // This removal runs for both tags and uses the "if"-prefixed key created by the RNDIS
        // appear branch.
        m = RxRndisGone.Match(line);
        if (m.Success) { if (devices.Remove("rndis_host:if" + m.Groups[1].Value)) RenderDevices(); return; }
        if (tag == "rndis-host")
        {
            var t = RxDev.Match(line);
            var nm = RxModel.Match(line);
            if (t.Success && nm.Success)
            {
                // Model and rate lines key by "rndis_host:" plus the trimmed RxDev id, so they
                // only reach an entry whose key has exactly that form.
                var key = "rndis_host:" + t.Groups[2].Value.Trim();
                if (devices.TryGetValue(key, out var dd))
                {
                    var model = nm.Groups[1].Value.Trim();
                    if (model.Length > 0 && dd.name != model) { dd.name = model; RenderDevices(); }
                }
                // A line carrying both a device and a model returns here even when no entry
                // matches, so it is never also read as a rate line.
                return;
            }

            var rate = RxRate.Match(line);
            if (t.Success && rate.Success)
            {
                var key = "rndis_host:" + t.Groups[2].Value.Trim();
                if (devices.TryGetValue(key, out var dd)) { dd.downRate = long.Parse(rate.Groups[1].Value); dd.upRate = long.Parse(rate.Groups[2].Value); RefreshDurations(); }
                return;
            }
        }

        m = RxRndisAppear.Match(line);
        // A new RNDIS interface starts at rank 1 with a placeholder name. Through Upsert's name
        // rule, this placeholder replaces an existing name unless that name looks like an IP
        // address.
        if (m.Success) { Upsert("rndis_host:if" + m.Groups[1].Value, "USB", "等待连接", 1); return; }
        if (tag == "ios-host")
        {
            m = RxIosAppear.Match(line);
            // Unlike the other iOS branches, this id is only cut to 8 characters, with no hex
            // filter, and the id itself becomes the provisional name.
            if (m.Success) { var did=m.Groups[1].Value; if (did.Length>8) did=did.Substring(0,8); Upsert("ios_host:" + did, "iOS", did, 1); return; }
        }

        // Whatever is left is treated as a generic status line of the form type plus id.
        m = RxDev.Match(line);
        if (!m.Success) return;
        var deviceType = m.Groups[1].Value;
        var deviceId = m.Groups[2].Value.Trim();
        // iOS keys keep only the leading hex run of the id, cut to 8 characters, as the appear,
        // rate and name branches above and the USB scan key them, so all reach the same entry.
        if (deviceType == "ios_host") { var hm = Regex.Match(deviceId, "^[0-9A-Fa-f]+"); if (hm.Success) deviceId = hm.Value; if (deviceId.Length > 8) deviceId = deviceId.Substring(0, 8); }
        var deviceKey = deviceType + ":" + deviceId;

        // 链路异常：撤回"已连接"
        if (line.Contains("session error") || line.Contains("refused") || line.Contains("timed out")
            || line.Contains("link unavailable") || line.Contains("session ended"))
        {
            // Errors push the entry back to rank 1 with a hint and clear connectedAt, so the row
            // turns orange and loses its subtitle. This assignment is direct because Upsert never
            // lowers a rank. On the next rank-3 line Upsert stamps a fresh connect time.
            if (devices.TryGetValue(deviceKey, out var dd)) { dd.rank = 1; dd.hint = "请在手机打开有线网络"; dd.connectedAt = null; RenderDevices(); }
            return;
        }

        bool ios = deviceType == "ios_host";
        string name;
        // 保留已有的非十六进制名称
        if (ios && devices.TryGetValue(deviceKey, out var prev) && prev.name != null
            && !Regex.IsMatch(prev.name, @"^[0-9A-Fa-f]+$")) { name = prev.name; }
        else { name = deviceId; }
        // For USB Android the phone's IP from the line wins, then any existing name, then the
        // literal "Android".
        if (!ios) { var ipm = RxPhoneIp.Match(line); if (ipm.Success) name = ipm.Groups[1].Value; else if (devices.TryGetValue(deviceKey, out var existing) && existing.name != null) name = existing.name; else name = "Android"; }

        // "connected to relay" is tested first, so a line that also mentions the phone still
        // yields rank 3. Lines with none of these phrases give -1 and change nothing.
        int rank = line.Contains("connected to relay") ? 3 : (line.Contains("connected to phone") || line.Contains("connected to device") || line.Contains("link ready")) ? 2 : -1;
        if (rank >= 0) Upsert(deviceKey, ios ? "iOS" : "USB", name, rank);
    }

    /// <summary>
    /// Creates the entry if missing, and the rank only ever rises here. connectedAt is stamped when
    /// the rank first reaches 3. The hint survives only while the rank stays 0.
    /// </summary>
    private void Upsert(string key, string transport, string name, int rank, string hint = null)
    {
        bool created = !devices.TryGetValue(key, out var d);
        if (created) { d = new Dev(); devices[key] = d; }
        d.transport = transport;
        bool incomingIsIp = Regex.IsMatch(name, @"\d+\.\d+\.\d+\.\d+");
        bool curIsIp = d.name != null && Regex.IsMatch(d.name, @"\d+\.\d+\.\d+\.\d+");
        // A name that looks like a dotted IPv4 address is never replaced by a non-address name, so
        // "Android" cannot overwrite a known address; a newer address does replace it.
        if (d.name == null || incomingIsIp || !curIsIp) d.name = name;
        if (rank >= 3 && d.rank < 3) d.connectedAt = DateTime.Now;
        if (rank > d.rank) d.rank = rank;
        d.hint = d.rank >= 1 ? null : hint;
        if (created || rank > 0) RenderDevices();
    }

    private void RenderDevices()
    {
        // lblDevCount is used without its own null check, so it must exist whenever deviceList
        // does.
        if (deviceList == null) return;
        lblDevCount.Text = "设备 (" + devices.Count + ")";
        var signature = GetDeviceRenderSignature();
        // An unchanged signature means only rates or durations moved, so the rows are kept and
        // just their text is updated, which avoids flicker.
        if (renderedDeviceSignature == signature)
        {
            RefreshDurations();
            return;
        }

        deviceList.SuspendLayout();
        try
        {
            // The old rows are copied out before Clear so each one can still be disposed together
            // with its fonts and regions.
            var oldRows = deviceList.Controls.Cast<Control>().ToArray();
            deviceList.Controls.Clear();
            foreach (var row in oldRows) DisposeDeviceControl(row);
            if (devices.Count == 0)
            {
                // This font is not collected by DisposeDeviceControl's label rule...
                deviceList.Controls.Add(new Label { Text = "暂无设备 · 用数据线连接手机并开启共享", ForeColor = CGray, Font = new Font(UiFontName, 9f), AutoSize = true, Margin = new Padding(4, 8, 0, 0) });
            }
            else
            {
                foreach (var d in devices.Values) deviceList.Controls.Add(MakeRow(d));
            }
        }
        finally { deviceList.ResumeLayout(); }
        // The signature is stored only after a full rebuild. ResizeRows then gives the new rows
        // their width and places the right-aligned status labels, because MakeRow leaves both
        // unset.
        renderedDeviceSignature = signature;
        ResizeRows();
    }

    private string GetDeviceRenderSignature()
    {
        // Includes the theme and every field MakeRow draws once, using separator U+001D between
        // fields and U+001E between devices. Rates and the exact connect time are left out, with
        // only whether connectedAt is set, so per-second updates never trigger a rebuild.
        var parts = new List<string> { darkTheme ? "dark" : "light" };
        foreach (var kv in devices)
        {
            var d = kv.Value;
            parts.Add(kv.Key + "\u001D" + d.transport + "\u001D" + d.name + "\u001D" + d.rank + "\u001D" + d.hint + "\u001D" + d.platform + "\u001D" + d.usbSpeed + "\u001D" + (d.connectedAt != null ? "1" : "0"));
        }
        return string.Join("\u001E", parts);
    }

    /// <summary>
    /// MakeRow gives each label its own new Font, so the fonts are gathered first and disposed
    /// after the control; the regions are detached and disposed while walking the tree.
    /// </summary>
    private static void DisposeDeviceControl(Control control)
    {
        var fonts = new List<Font>();
        CollectDeviceControlResources(control, fonts);
        control.Dispose();
        foreach (var font in fonts)
        {
            try { font.Dispose(); } catch { }
        }
    }

    private static void CollectDeviceControlResources(Control control, List<Font> fonts)
    {
        if (control is Label label && label.Font != null) fonts.Add(label.Font);
        var region = control.Region;
        if (region != null)
        {
            // The region is taken off the control before it is disposed, so the control never
            // holds a disposed region.
            try { control.Region = null; } catch { }
            try { region.Dispose(); } catch { }
        }
        foreach (Control child in control.Controls) CollectDeviceControlResources(child, fonts);
    }

    private Panel MakeRow(Dev d)
    {
        // Rank 3 or more shows green, ranks 1 and 2 orange, and anything lower gray. A hint
        // replaces the default text for every rank below 3.
        Color statusColor = d.rank >= 3 ? CGreen : (d.rank >= 1 ? COrange : CGray);
        string status = d.rank >= 3 ? "已连接" : (d.rank == 2 ? (d.hint ?? "连接中…") : (d.rank == 1 ? (d.hint ?? "检测中…") : (d.hint ?? "已插入")));

        var row = new Panel { Height = 62, BackColor = CCard2, Margin = new Padding(0, 0, 0, 8) };
        // Height is set in the initializer before this handler exists, so the rounding first takes
        // effect when ResizeRows sets the width and calls Round.
        row.Resize += (s, e) => Round(row, 14);
        // The platform reported by an identity line wins; the transport is used only when the
        // platform is null.
        bool apple = (d.platform ?? d.transport) == "iOS";
        var icon = new IconCircle { Size = new Size(38, 38), Location = new Point(14, 12), BackColor = CCard2,
            Ring = apple ? Color.FromArgb(120, 140, 160) : CGreen, Glyph = apple ? "" : "A", IsApple = apple };

        // Name y 11 with a subtitle and 21 without must match the values in RefreshDurations,
        // which moves the label when the connection state changes.
        bool showSub = d.rank >= 3 && d.connectedAt != null;
        var nameLbl = new Label { Text = d.name, ForeColor = CWhite, Font = new Font(UiFontName, 11f, FontStyle.Bold), AutoSize = true,
            Location = new Point(62, showSub ? 11 : 21) };
        bool isWifi = d.transport == "WiFi";
        string connectionLabel = ConnectionBadgeLabel(d);
        Label connectionBadge = null;
        int subTextX = 63;
        if (!string.IsNullOrEmpty(connectionLabel))
        {
            string connectionTip = ConnectionBadgeTip(d);
            var badgeFont = new Font(UiFontName, 7.5f, FontStyle.Bold);
            // The badge is the measured text plus 10 px of padding. The subtitle then starts 7 px
            // right of the badge, or at x 63 when there is no badge.
            int badgeWidth = TextRenderer.MeasureText(connectionLabel, badgeFont).Width + 10;
            connectionBadge = new Label
            {
                Text = connectionLabel,
                ForeColor = isWifi
                    ? (darkTheme ? Color.FromArgb(147, 197, 253) : Color.FromArgb(29, 78, 216))
                    : (darkTheme ? Color.FromArgb(134, 239, 172) : Color.FromArgb(24, 128, 70)),
                BackColor = isWifi
                    ? (darkTheme ? Color.FromArgb(30, 58, 95) : Color.FromArgb(219, 234, 254))
                    : (darkTheme ? Color.FromArgb(38, 78, 56) : Color.FromArgb(218, 245, 228)),
                Font = badgeFont,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(badgeWidth, 19),
                Location = new Point(63, 33),
                Visible = showSub,
                Cursor = Cursors.Help
            };
            connectionBadge.Resize += (s, e) => Round(connectionBadge, 9);
            // The hover tooltip and the click dialog show the same tip text.
            usbSpeedToolTip.SetToolTip(connectionBadge, connectionTip);
            connectionBadge.Click += (s, e) => MessageBox.Show(this, connectionTip, connectionLabel + " 连接信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            subTextX = connectionBadge.Right + 7;
        }
        var sub = new Label { Text = showSub ? DevSubText(d) : "", ForeColor = CGray, Font = new Font(UiFontName, 8.5f), AutoSize = true,
            Location = new Point(subTextX, 34), Visible = showSub };

        var dot = new Label { Text = "●", ForeColor = statusColor, Font = new Font(UiFontName, 9f), AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var statusLbl = new Label { Text = status, ForeColor = statusColor, Font = new Font(UiFontName, 9f, FontStyle.Bold), AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };

        row.Controls.Add(icon); row.Controls.Add(nameLbl);
        if (connectionBadge != null)
        {
            row.Controls.Add(connectionBadge);
            // The badge's size was set before its Resize handler was attached, so it is rounded
            // once here explicitly.
            Round(connectionBadge, 9);
        }
        row.Controls.Add(sub); row.Controls.Add(dot); row.Controls.Add(statusLbl);
        // ResizeRows and RefreshDurations read this array by index: status, dot, subtitle, Dev,
        // name. Changing the order breaks both.
        row.Tag = new object[] { statusLbl, dot, sub, d, nameLbl };
        return row;
    }

    private static string FmtDur(TimeSpan t)
    {
        // Truncates to whole seconds. 125 s gives "2分5秒"; 3725 s gives "1时2分", because seconds are
        // dropped from an hour on.
        int s = (int)t.TotalSeconds;
        if (s < 60) return s + "秒";
        if (s < 3600) return (s / 60) + "分" + (s % 60) + "秒";
        return (s / 3600) + "时" + ((s % 3600) / 60) + "分";
    }
    private static string FmtRate(long b)
    {
        // Uses 1024-based steps: 1536 gives "1.5K/s" and 1048576 gives "1.0M/s".
        if (b < 1024) return b + "B/s";
        if (b < 1024 * 1024) return (b / 1024.0).ToString("0.0") + "K/s";
        return (b / 1048576.0).ToString("0.0") + "M/s";
    }
    private static string DevSubText(Dev d)
    {
        string dur = d.connectedAt != null ? " · 已连 " + FmtDur(DateTime.Now - d.connectedAt.Value) : "";
        return "↓" + FmtRate(d.downRate) + " ↑" + FmtRate(d.upRate) + dur;
    }
    private static string ConnectionBadgeLabel(Dev d)
    {
        if (d.transport == "WiFi") return "Wi-Fi";
        // When no speed was reported, or it is not recognised, the badge falls back to plain
        // "USB".
        return UsbVersionLabel(d.usbSpeed) ?? "USB";
    }
    private static string ConnectionBadgeTip(Dev d)
    {
        if (d.transport == "WiFi")
            return "电脑端通过 Wi-Fi 网关连接。实际速度取决于无线信号、路由器和网络环境。";
        if (string.IsNullOrEmpty(d.usbSpeed))
            return "已识别为 USB 连接，但当前驱动没有返回 USB 协商速率。";
        return UsbPeakTip(d.usbSpeed);
    }
    private static string UsbVersionLabel(string speed)
    {
        // Matching is case-sensitive after trimming, and null is read as empty, which gives null.
        switch ((speed ?? "").Trim())
        {
            case "Super":
            case "SuperPlus":
                return "USB 3.0";
            case "High":
                return "USB 2.0";
            case "Full":
            case "Low":
                return "USB 1.x";
            default:
                return null;
        }
    }
    private static string UsbPeakTip(string speed)
    {
        switch ((speed ?? "").Trim())
        {
            case "SuperPlus":
                return "USB 3.x SuperSpeed+\r\n总线理论峰值：10 Gbps（约 1.25 GB/s）\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
            case "Super":
                return "USB 3.0 SuperSpeed\r\n总线理论峰值：5 Gbps（约 625 MB/s）\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
            case "High":
                return "USB 2.0 High Speed\r\n总线理论峰值：480 Mbps（约 60 MB/s）\r\nUSB 2.0 常见有效速度约 30–45 MB/s；AOA 依手机实现可能更低。\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
            case "Full":
                return "USB Full Speed\r\n总线理论峰值：12 Mbps（约 1.5 MB/s）\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
            case "Low":
                return "USB Low Speed\r\n总线理论峰值：1.5 Mbps（约 0.19 MB/s）\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
            default:
                return "未读取到 USB 实际协商速度。\r\n实际速度还受手机 AOA 驱动、线材、接口、系统开销和网络源限制。";
        }
    }

    private void ResizeRows()
    {
        if (deviceList == null) return;
        // Rows are 6 px narrower than the client area. Non-row controls, such as the empty-list
        // label, get the same width.
        int w = deviceList.ClientSize.Width - 6;
        foreach (Control c in deviceList.Controls)
        {
            if (c is Panel row && row.Tag is object[] tg)
            {
                row.Width = w; Round(row, 14);
                var statusLbl = tg[0] as Label; var dot = tg[1] as Label;
                // Right-aligns the status with a 16 px margin and sets the dot 16 px left of it.
                // With a row width of 300 and a status width of 50, the status sits at x 234 and
                // the dot at x 218.
                if (statusLbl != null) statusLbl.Location = new Point(row.Width - statusLbl.Width - 16, 12);
                if (dot != null) dot.Location = new Point(row.Width - 16 - (statusLbl != null ? statusLbl.Width : 0) - 16, 13);
            }
            else c.Width = w;
        }
    }

    /// <summary>刷新"已连接时长 + 实时速率"</summary>
    private void RefreshDurations()
    {
        if (deviceList == null) return;
        foreach (Control c in deviceList.Controls)
        {
            // Only device rows carry a five-item Tag, so the empty-list label is skipped.
            if (c.Tag is object[] tg && tg.Length >= 5)
            {
                var sub = tg[2] as Label; var d = tg[3] as Dev; var nm = tg[4] as Label;
                if (sub != null && d != null)
                {
                    bool show = d.rank >= 3 && d.connectedAt != null;
                    string txt = show ? DevSubText(d) : "";
                    // Each property is written only when it differs, so a periodic refresh does
                    // not repaint rows that did not change.
                    if (sub.Visible != show) sub.Visible = show;
                    if (nm != null) { int ny = show ? 11 : 21; if (nm.Location.Y != ny) nm.Location = new Point(nm.Location.X, ny); }
                    if (sub.Text != txt) sub.Text = txt;
                }
            }
        }
    }
    private void AddHotspotClientPreviewMenu()
    {
        // The flag keeps a repeated call from inserting the entry twice. Insert(0) puts it at the
        // top, above items that were inserted earlier.
        if (!HotspotClientEntryVisible || hotspotClientMenuAdded || 查看ToolStripMenuItem == null) return;
        hotspotClientMenuAdded = true;
        var item = new ToolStripMenuItem("通过手机热点上网");
        item.Click += (sender, args) => OpenHotspotClientPreview();
        查看ToolStripMenuItem.DropDownItems.Insert(0, item);
    }
    private void OpenHotspotClientPreview()
    {
        if (hotspotClientPreview == null || hotspotClientPreview.IsDisposed)
        {
            // The window gets a predicate that holds only while no startup update gate is pending
            // and no mandatory update was detected, plus the pause and resume callbacks below.
            hotspotClientPreview = new HotspotClientPreviewForm(false, () => !_startupUpdateGatePending && !_mandatoryUpdateDetected, PauseHostTransportForSecondary, ResumeHostTransportAfterSecondary);
            // Clearing the field on close makes the next open create a fresh window instead of
            // touching a disposed one.
            hotspotClientPreview.FormClosed += (sender, args) => hotspotClientPreview = null;
            hotspotClientPreview.Show(this);
            return;
        }
        if (!hotspotClientPreview.Visible) hotspotClientPreview.Show(this);
        hotspotClientPreview.Activate();
    }
    private void PauseHostTransportForSecondary()
    {
        // The flag makes repeated pauses harmless; USB is stopped only once.
        if (hotspotHostTransportPaused) return;
        FastCatCore.StopUsb();
        hotspotHostTransportPaused = true;
    }
    private void ResumeHostTransportAfterSecondary()
    {
        // While an update gate is pending or a mandatory update was detected, USB stays stopped
        // and the flag stays set, so a later call can still resume it.
        if (!hotspotHostTransportPaused || _startupUpdateGatePending || _mandatoryUpdateDetected) return;
        FastCatCore.StartUsb();
        hotspotHostTransportPaused = false;
    }
    private bool IsHotspotSecondaryActive()
    {
        return hotspotClientPreview != null && !hotspotClientPreview.IsDisposed && hotspotClientPreview.SecondaryMayOwnNetwork;
    }
    private bool StopHotspotSecondaryForExit()
    {
        // A live window handles its own shutdown. Otherwise a direct stop is tried, and recovery
        // is attempted only when the snapshot reports pending cleanup. Both error strings are
        // discarded.
        if (hotspotClientPreview != null && !hotspotClientPreview.IsDisposed) return hotspotClientPreview.StopForOwnerExit();
        string stopSecondaryError;
        if (FastCatCore.StopSecondary(out stopSecondaryError)) return true;
        string recoveryError;
        return CanRecoverSecondaryStale(FastCatCore.GetSecondarySnapshot()) && FastCatCore.RecoverSecondaryStale(out recoveryError);
    }
    private static bool CanRecoverSecondaryStale(FastCatCore.SecondarySnapshot snapshot)
    {
        return snapshot != null && snapshot.CleanupPending;
    }
    private void InitAndroidDriverMenu()
    {
        androidDriverToggleMenuItem = new ToolStripMenuItem();
        androidDriverToggleMenuItem.Text = "取消 Android 驱动（恢复文件管理）";
        androidDriverToggleMenuItem.Click += AndroidDriverToggleMenuItem_Click;
        // Inserted at index 0 as well, so whichever of this and the hotspot entry is added later
        // appears first.
        查看ToolStripMenuItem.DropDownItems.Insert(0, androidDriverToggleMenuItem);
    }
    #endregion

}
