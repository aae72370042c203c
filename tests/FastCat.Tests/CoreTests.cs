using System;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FastCat.Views.MainViews;
using Xunit;

namespace FastCat.Tests
{
    public class CoreTests
    {
        const string Status = "在线设备 2 | ↓ 1.5 MB/s | ↑ 200.0 KB/s | 累计 ↓ 10.0 MB ↑ 2.0 MB | 运行 00:01:05";

        static object Device(MainForm form, string key)
        {
            var devices = Priv.Get<IDictionary>(form, "devices");
            return devices.Contains(key) ? devices[key] : null;
        }

        static int Rank(MainForm form, string key) => Priv.Get<int>(Device(form, key), "rank");

        static bool UsbStarted() => Priv.Static<bool>(typeof(FastCatCore), "_usbStarted");

        [Fact]
        public void Job3_RelayStatusLineSetsPillSpeedsTotalsAndSparkline()
        {
            Harness.WithMainForm(form =>
            {
                Harness.PlayCore(form, "relay\tlistening on 127.0.0.1:41573", "relay\t" + Status);
                Ui.PumpUntil(() => Priv.Get<Label>(form, "lblDown").Text != "↓ 0 B/s", 5000, "the status line");
                Assert.Equal("运行中", Harness.Pill(form));
                Assert.Equal("↓ 1.5 MB/s", Priv.Get<Label>(form, "lblDown").Text);
                Assert.Equal("↑ 200.0 KB/s", Priv.Get<Label>(form, "lblUp").Text);
                Assert.Equal("累计 ↓ 10.0 MB  ↑ 2.0 MB   ·   运行 00:01:05", Priv.Get<Label>(form, "lblAgg").Text);
                Assert.Equal(2, Priv.Get<int>(form, "relayOnline"));
                Assert.Contains(1572864d, Priv.Get<System.Collections.Generic.Queue<double>>(form, "downSamples"));
            });
        }

        [Fact]
        public void Job3_TwelveSecondsOfSilenceSetsNotRunning()
        {
            Harness.WithMainForm(form =>
            {
                Priv.Call(form, "ParseRelayStatus", "relay", Status);
                Priv.Set(form, "lastRelayLine", DateTime.Now.AddSeconds(-13));
                Ui.PumpUntil(() => Harness.Pill(form) == "未运行", 5000, "the silent pill");
            });
        }

        [Fact]
        public void Job4_PhoneCardsFollowAoaAdbAndRndisLines()
        {
            Harness.PlugAndroid("SER1", "ADB42");
            Harness.WithMainForm(form =>
            {
                Harness.PlayCore(form,
                    "relay\tAOA mux [SER1] up: awaiting phone HELLO",
                    "relay\tAOA mux [SER1]: phone HELLO -> v2",
                    "relay\tAOA USB pipeline [SER1] enabled: speed=Some(High)",
                    "relay\tAOA mux [SER1] xfer down=1000 up=1000",
                    "sleep\t400",
                    "relay\tAOA mux [SER1] xfer down=5000 up=3000",
                    "relay\tAOA mux [SER1]: phone READY -> channel 0 connected",
                    "sleep\t400",
                    "relay\tAOA mux [SER1] xfer down=9000 up=5000");
                Ui.PumpUntil(() => Device(form, "phone:ser1") != null && Rank(form, "phone:ser1") == 3
                    && Priv.Get<long>(Device(form, "phone:ser1"), "downRate") > 0, 8000, "the AOA phone to connect with its rate");
                var phone = Device(form, "phone:ser1");
                Assert.Equal("High", Priv.Get<string>(phone, "usbSpeed"));
                Assert.Equal("USB 2.0", Priv.CallStatic(typeof(MainForm), "ConnectionBadgeLabel", phone));

                Harness.PlayCore(form,
                    "rndis-host\t[usb] adb gateway up: ADB42",
                    "rndis-host\trndis adapter index 7 appeared",
                    "rndis-host\t[rndis_host] [if7] connected to relay");
                Ui.PumpUntil(() => Device(form, "rndis_host:if7") != null && Rank(form, "rndis_host:if7") == 3, 5000, "the rndis phone");
                Ui.PumpUntil(() => Device(form, "phone:adb42") != null && Rank(form, "phone:adb42") == 2, 5000, "the adb phone");

                Harness.PlayCore(form,
                    "rndis-host\t[rndis_host] [if7] session error: reset",
                    "relay\tAOA mux [SER1] ended");
                Ui.PumpUntil(() => Rank(form, "rndis_host:if7") == 1, 5000, "the link error");
                Assert.Equal("请在手机打开有线网络", Priv.Get<string>(Device(form, "rndis_host:if7"), "hint"));
                Ui.PumpUntil(() => Rank(form, "phone:ser1") < 3, 5000, "the AOA phone to end");
                Assert.Contains("设备 (3)", Priv.Get<Label>(form, "lblDevCount").Text);
            });
        }

        [Fact]
        public void Job4_IosLinesWithALongIdReachOneCard()
        {
            Harness.WithMainForm(form =>
            {
                const string id = "00008030001A2B3C4D5E6F70";
                Priv.Call(form, "ParseBridge", "ios-host", "[ios_host] device 1 (" + id + ") attached");
                Priv.Call(form, "ParseBridge", "ios-host", "[ios_host] [" + id + "] device name = Tom iPhone");
                Priv.Call(form, "ParseBridge", "ios-host", "[ios_host] [" + id + "] connected to relay");
                Assert.Single(Priv.Get<IDictionary>(form, "devices"));
                Assert.Equal("Tom iPhone", Priv.Get<string>(Device(form, "ios_host:00008030"), "name"));
                Assert.Equal(3, Rank(form, "ios_host:00008030"));
            });
        }

        [Fact]
        public void Job13_AndroidDriverItemStopsAndRestartsUsbButNeverPastTheGate()
        {
            Harness.WithMainForm(form =>
            {
                var item = Harness.MenuItem(form, "功能", "取消 Android 驱动（恢复文件管理）");
                Assert.True(UsbStarted());
                item.PerformClick();
                Assert.False(UsbStarted());
                Assert.Equal("启用 Android 驱动", item.Text);
                item.PerformClick();
                Assert.True(UsbStarted());
                Assert.Equal("取消 Android 驱动（恢复文件管理）", item.Text);

                item.PerformClick();
                Priv.Set(form, "_mandatoryUpdateDetected", true);
                item.PerformClick();
                Assert.False(UsbStarted());
                Assert.Equal("启用 Android 驱动", item.Text);
            });
        }

        [Fact]
        public void Job13_BusyDriverChangesNothing()
        {
            Harness.WithMainForm(form =>
            {
                var item = Harness.MenuItem(form, "功能", "取消 Android 驱动（恢复文件管理）");
                Environment.SetEnvironmentVariable("FASTCAT_CORE_DRIVER_BUSY", "1");
                try
                {
                    using (var boxes = new ModalAnswerer(DialogResult.OK))
                    {
                        item.PerformClick();
                        Assert.Single(boxes.Seen);
                    }
                    Assert.True(UsbStarted());
                    Assert.Equal("取消 Android 驱动（恢复文件管理）", item.Text);
                }
                finally { Environment.SetEnvironmentVariable("FASTCAT_CORE_DRIVER_BUSY", null); }
            });
        }

        [Fact]
        public void Job15_SecondaryModeIsRestoredOnOwnerExit()
        {
            Harness.WithMainForm(form =>
            {
                Priv.Call(form, "OpenHotspotClientPreview");
                var preview = Priv.Get<HotspotClientPreviewForm>(form, "hotspotClientPreview");
                string error;
                Assert.False(FastCatCore.StartSecondary("", out error));
                Assert.True(FastCatCore.StartSecondary("gateway.test", out error));
                var connected = FastCatCore.GetSecondarySnapshot();
                Assert.Equal(FastCatCore.SecondaryState.Connected, connected.State);
                Assert.True(connected.KillSwitchActive);

                Assert.True((bool)Priv.Call(form, "StopHotspotSecondaryForExit"));
                var after = FastCatCore.GetSecondarySnapshot();
                Assert.Equal(FastCatCore.SecondaryState.Idle, after.State);
                Assert.False(after.KillSwitchActive);
                Assert.False(preview.SecondaryMayOwnNetwork);
                preview.Close();
            });
        }

        [Fact]
        public void Parsing_RatesDurationsAndSerials()
        {
            Assert.Equal(1572864d, Priv.CallStatic(typeof(MainForm), "ParseRate", "1.5 MB/s"));
            Assert.Equal(2048d, Priv.CallStatic(typeof(MainForm), "ParseRate", "2 KB/s"));
            Assert.Equal(0d, Priv.CallStatic(typeof(MainForm), "ParseRate", "fast"));
            Assert.Equal("1.5K/s", Priv.CallStatic(typeof(MainForm), "FmtRate", 1536L));
            Assert.Equal("1时2分", Priv.CallStatic(typeof(MainForm), "FmtDur", TimeSpan.FromSeconds(3725)));
            Assert.Equal("abc", Priv.CallStatic(typeof(MainForm), "NormalizeSerial", "  ABC "));
            Assert.Equal("abc", Priv.CallStatic(typeof(MainForm), "SerialOfKey", "phone:abc"));
        }

        [Fact]
        public void Parsing_WifiSecondaryKeepsStartTimeAndNameAcrossReconnect()
        {
            Harness.WithMainForm(form =>
            {
                Priv.Call(form, "ParseBridge", "rndis-host", "fan-in: secondary connected from 10.0.0.5:5000");
                Priv.Call(form, "ParseBridge", "rndis-host", "fan-in: secondary 10.0.0.5:5000 ident platform=iOS name=My iPhone");
                Priv.Call(form, "ParseBridge", "rndis-host", "fan-in: secondary 10.0.0.5:5000 rate dn=2048 up=1024");
                var first = Device(form, "fanin:10.0.0.5:5000");
                var since = Priv.Get<DateTime?>(first, "connectedAt");
                Assert.Equal(2048L, Priv.Get<long>(first, "downRate"));

                Priv.Call(form, "ParseBridge", "rndis-host", "fan-in: secondary connected from 10.0.0.5:6000");
                Assert.Null(Device(form, "fanin:10.0.0.5:5000"));
                var again = Device(form, "fanin:10.0.0.5:6000");
                Assert.Equal("My iPhone", Priv.Get<string>(again, "name"));
                Assert.Equal("iOS", Priv.Get<string>(again, "platform"));
                Assert.Equal(since, Priv.Get<DateTime?>(again, "connectedAt"));

                Priv.Call(form, "ParseBridge", "rndis-host", "fan-in: secondary 10.0.0.5:6000 session ended");
                Assert.Null(Device(form, "fanin:10.0.0.5:6000"));
            });
        }

        [Fact]
        public void Parsing_XferRatesClampNegativeDeltasAndStoppedPhoneShowsUnconnected()
        {
            Harness.PlugAndroid("P1", "P2");
            Harness.WithMainForm(form =>
            {
                Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P1]: phone READY -> channel 0 connected");
                Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P1] xfer down=9000 up=9000");
                Ui.Pump(300);
                Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P1] xfer down=10 up=10");
                var phone = Device(form, "phone:p1");
                Assert.Equal(0L, Priv.Get<long>(phone, "downRate"));
                Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P1] stopped by phone");
                Priv.Call(form, "RefreshPhoneCards");
                Assert.Equal(0, Rank(form, "phone:p1"));
                Assert.Equal("未连接", Priv.Get<string>(phone, "hint"));

                // After a HELLO, two transfers with traffic both ways count as connected without READY.
                Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P2]: phone HELLO -> v2");
                for (int i = 1; i <= 3; i++)
                    Priv.Call(form, "ParseRelayStatus", "relay", "AOA mux [P2] xfer down=" + i * 100 + " up=" + i * 50);
                Assert.Contains("p2", Priv.Get<System.Collections.Generic.HashSet<string>>(form, "phoneConnected"));
            });
        }

        [Fact]
        public void Drawing_SvgPathReadsCompactNumbersAndRelativeCurves()
        {
            var type = typeof(MainForm).GetNestedType("IconCircle", System.Reflection.BindingFlags.NonPublic);
            using (var path = (GraphicsPath)Priv.CallStatic(type, "SvgToPath", "M10 10c0-.5 1-1 2-1s3.2.6 4 1zm-5 0c0 1 0 1 0 2z"))
            {
                var bounds = path.GetBounds();
                Assert.Equal(5f, bounds.X, 1);
                Assert.Equal(16f, bounds.Right, 1);
                Assert.Equal(12f, bounds.Bottom, 1);
                Assert.Equal(2, CountFigures(path));
            }
        }

        static int CountFigures(GraphicsPath path)
        {
            int figures = 0;
            foreach (byte t in path.PathTypes) if ((t & 0x7) == 0) figures++;
            return figures;
        }
    }
}
