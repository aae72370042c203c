/*
 * Exercises the main form's network features against local servers: the update check, the speed
 * test, the feedback upload, and the region check that decides whether the group item shows.
 * WriteState writes or deletes a named file under Harness.State to choose what the servers answer
 * next. Each test that sets such a file removes it again at the end, mostly in a finally block, so
 * later tests start without it. Pure parsing helpers are called directly through Priv.CallStatic.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FastCat.Views.MainViews;
using Xunit;

namespace FastCat.Tests
{
    /// <summary>Jobs that talk to the servers: run with stubs/servers.py up (test.sh starts it).</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Reads FastCatCore's private static flag that records whether the USB transport was
        /// started.
        /// </summary>
        static bool UsbStarted() => Priv.Static<bool>(typeof(FastCatCore), "_usbStarted");

        [Fact]
        public void Job2_MandatoryUpdateKeepsTransportsStoppedAndOlderOneLetsThemStart()
        {
            // Version 99.0.0 is newer than the running build, so the mandatory flag takes effect.
            Harness.WriteState("update", "version=99.0.0\nmandatory=1\nurl=https://fastcat-account.example/download\n");
            try
            {
                Ui.Run(() =>
                {
                    // Stops anything a previous test left running, so the flag read below reflects
                    // only this form's start.
                    FastCatCore.StopAll();
                    // Every modal box, the update prompt included, is answered No.
                    using (var boxes = new ModalAnswerer(DialogResult.No))
                    {
                        var form = Harness.OpenMainForm();
                        try
                        {
                            Assert.True(Priv.Get<bool>(form, "_mandatoryUpdateDetected"));
                            Assert.Equal("需要更新", Harness.Pill(form));
                            Assert.False(UsbStarted());
                            // Each Seen entry is the title, a bar and the message; this checks
                            // that the update box's title was seen.
                            Assert.Contains(boxes.Seen, s => s.StartsWith("需要更新|"));
                        }
                        finally { Harness.Close(form); }
                    }
                });
                // An older version does not block the start even when marked mandatory, so USB
                // starts.
                Harness.WriteState("update", "version=0.0.1\nmandatory=1\nurl=https://fastcat-account.example/download\n");
                Harness.WithMainForm(form =>
                {
                    Assert.False(Priv.Get<bool>(form, "_mandatoryUpdateDetected"));
                    Assert.True(UsbStarted());
                });
            }
            finally { Harness.WriteState("update", null); }
        }

        [Fact]
        public void Job2_CheckForUpdatesReportsUpToDateOrFailureOnlyWhenAsked()
        {
            Harness.WithMainForm(form =>
            {
                using (var boxes = new ModalAnswerer(DialogResult.OK))
                {
                    // With no update file present the check fails, and because it was asked for, a
                    // failure box is shown.
                    Harness.MenuItem(form, "功能", "检查更新").PerformClick();
                    Ui.PumpUntil(() => boxes.Seen.Count == 1, 10000, "the failure box");
                    Assert.Contains("检查更新失败", boxes.Seen[0]);

                    // Version 0.0.1 is older than the build, so the check reports up to date and
                    // does not flag a mandatory update.
                    Harness.WriteState("update", "version=0.0.1\n");
                    Harness.MenuItem(form, "功能", "检查更新").PerformClick();
                    Ui.PumpUntil(() => boxes.Seen.Count == 2, 10000, "the up-to-date box");
                    Assert.Contains("当前已是最新版本", boxes.Seen[1]);
                }
                Assert.False(Priv.Get<bool>(form, "_mandatoryUpdateDetected"));
            });
            Harness.WriteState("update", null);
        }

        [Fact]
        public void UpdateManifest_NeedsAVersionAndComparesIt()
        {
            // A manifest without a version throws FormatException; CallOn rethrows the inner
            // exception, so Assert.Throws sees that type directly.
            Assert.Throws<FormatException>(() => Priv.CallStatic(typeof(MainForm), "ParseUpdateManifest", "mandatory=1\n"));
            // Keys and values are trimmed, and the url keeps its own equals sign, so only the
            // first one splits a line.
            var manifest = (System.Collections.Generic.Dictionary<string, string>)Priv.CallStatic(typeof(MainForm), "ParseUpdateManifest", " version = 2.1 \r\nurl=https://x/?a=b\n");
            Assert.Equal("2.1", manifest["version"]);
            Assert.Equal("https://x/?a=b", manifest["url"]);
            Assert.True((bool)Priv.CallStatic(typeof(MainForm), "IsNewerVersion", "2.1"));
            Assert.False((bool)Priv.CallStatic(typeof(MainForm), "IsNewerVersion", "1.0.0.0"));
        }

        [Fact]
        public void Job7_SpeedTestMeasuresLatencyDownloadAndUpload()
        {
            Harness.WithMainForm(form =>
            {
                string[] results = null;
                // Called on each tick for every modal form: on the start prompt it clicks Start;
                // while running it returns true to leave the dialog open; once finished with Start
                // enabled again it keeps the labels and returns false, so the dialog closes with
                // OK.
                using (new ModalAnswerer(DialogResult.OK, dialog =>
                {
                    if (dialog.Text != "测速") return false;
                    var labels = dialog.Controls.OfType<Label>().Select(l => l.Text).ToArray();
                    var start = dialog.Controls.OfType<Button>().Single();
                    if (labels.Contains("点击“开始”测速")) { start.PerformClick(); return true; }
                    if (!labels.Contains("测速完成") || !start.Enabled) return true;
                    results = labels;
                    return false;
                }))
                    Harness.MenuItem(form, "功能", "测速").PerformClick();
                Assert.NotNull(results);
                // Speeds must be positive with one decimal place: a nonzero whole part, or 0.1 to
                // 0.9.
                Assert.Matches(@"^↓  ([1-9]\d*\.\d|0\.[1-9]) Mbps$", results[0]);
                Assert.Matches(@"^↑  ([1-9]\d*\.\d|0\.[1-9]) Mbps$", results[1]);
                Assert.Matches(@"^延迟  \d+ ms$", results[2]);
            });
            // A delivery_rate of 12345.6 gives 12345, so the fraction is dropped rather than
            // rounded; without the field the result is 0.
            Assert.Equal(12345d, Priv.CallStatic(typeof(MainForm), "ParseDeliveryRate", "cfL4;desc=\"?proto=TCP&delivery_rate=12345.6\""));
            Assert.Equal(0d, Priv.CallStatic(typeof(MainForm), "ParseDeliveryRate", "cfL4;desc=\"?proto=TCP\""));
        }

        [Fact]
        public void Job8_FeedbackReportIsUploadedWithItsHeaders()
        {
            Harness.WithMainForm(form =>
            {
                // The Ticks suffix makes a clash with an earlier upload in the shared folder
                // unlikely.
                string reportId = "FC-UPLOADTEST" + DateTime.Now.Ticks % 100000;
                // WriteLocalSnapshot returns the report id it was given.
                Assert.Equal(reportId, Priv.Call(form, "WriteLocalSnapshot", "user_feedback", "cannot_connect", "", reportId));
                string uploads = Path.Combine(Harness.State, "uploads");
                string upload = null;
                // The upload server stores each request it receives as a file under uploads; this
                // one is picked out by its report-id header.
                Ui.PumpUntil(() => Directory.Exists(uploads) && (upload = Directory.GetFiles(uploads).Select(File.ReadAllText)
                    .FirstOrDefault(t => t.Contains("X-Fastcat-Report-Id: " + reportId))) != null, 15000, "the upload");
                Assert.Contains("X-Fastcat-Platform: windows", upload);
                Assert.Contains("X-Fastcat-Feedback-Topic: cannot_connect", upload);
                Assert.Contains("X-Fastcat-Trigger: user_feedback", upload);
                Assert.Contains("report_id           : " + reportId, upload);
            });
        }

        [Fact]
        public void Job11_JoinGroupShowsOnlyForChinaAndAboutShowsTheAboutBox()
        {
            try
            {
                // The trace answer for this run reports the CN location.
                Harness.WriteState("loc", "CN");
                Harness.WithMainForm(form =>
                {
                    var join = Harness.MenuItem(form, "帮助", "加入Q群");
                    // The item becomes available only after the region check answers, so the test
                    // pumps until then.
                    Ui.PumpUntil(() => join.Available, 10000, "加入Q群 for loc=CN");
                    using (var boxes = new ModalAnswerer(DialogResult.OK))
                    {
                        Harness.MenuItem(form, "帮助", "关于").PerformClick();
                        Assert.Contains("有线快猫电脑端", boxes.Seen.Single());
                    }
                });
                Harness.WriteState("loc", "US");
                Harness.WithMainForm(form =>
                {
                    // Gives the region check 1.5 seconds to answer before asserting that the item
                    // stays hidden.
                    Ui.Pump(1500);
                    Assert.False(Harness.MenuItem(form, "帮助", "加入Q群").Available);
                });
            }
            finally { Harness.WriteState("loc", null); }
        }

        [Fact]
        public void Trace_OnlyTheFirstLocLineDecides()
        {
            // Only the first loc line counts, compared without regard to case and with trailing
            // space ignored.
            Assert.True((bool)Priv.CallStatic(typeof(MainForm), "IsChinaTrace", "ip=1\nloc=cn \nloc=US\n"));
            Assert.False((bool)Priv.CallStatic(typeof(MainForm), "IsChinaTrace", "loc=US\nloc=CN"));
            // Text with no loc line, or empty text, is not counted as China.
            Assert.False((bool)Priv.CallStatic(typeof(MainForm), "IsChinaTrace", "ip=1\n"));
            Assert.False((bool)Priv.CallStatic(typeof(MainForm), "IsChinaTrace", ""));
        }
    }
}
