/*
 * Drives the main form's diagnostics end to end: the feedback dialog's checks, the report file a
 * submitted feedback writes, the local listener that stores uploaded phone logs, and the persisted
 * daily core log. Form tests run on the shared UI thread through Ui.Run or Harness.WithMainForm
 * and reach private members by name through Priv, so renaming those members fails these tests at
 * run time, not at compile time. ModalAnswerer timers answer message boxes while PumpUntil pumps
 * messages and waits for work done off the UI thread. The last three tests drive
 * DailyDiagnosticLog directly against a fresh temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using FastCat.Views.MainViews;
using Xunit;

namespace FastCat.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Reads the diagnostics folder from MainForm's private static DiagDir; the report, upload
        /// and daily-log tests all look for their files under it.
        /// </summary>
        static string DiagDir() => (string)Priv.CallStatic(typeof(MainForm), "DiagDir");

        /// <summary>
        /// Matches a button by its exact caption among the form's top-level controls only; First
        /// throws when none matches, which fails the test.
        /// </summary>
        static Button Find(Form form, string text) => form.Controls.OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void Job8_FeedbackDialogRefusesNoTopicAndOtherWithoutText()
        {
            Ui.Run(() =>
            {
                // Both stay null unless the dialog calls its submit callback, so the null check
                // after two refused clicks proves nothing was submitted.
                string topic = null, description = null;
                using (var dialog = MainForm.CreateProblemFeedbackDialog((t, d) => { topic = t; description = d; }))
                using (var boxes = new ModalAnswerer(DialogResult.OK))
                {
                    // Show rather than ShowDialog keeps this method running; the refusal boxes
                    // that the clicks raise are modal and are answered OK by the ModalAnswerer
                    // timer while PumpUntil pumps.
                    dialog.Show();
                    Find(dialog, "提交反馈").PerformClick();
                    Ui.PumpUntil(() => boxes.Seen.Count == 1, 5000, "the topic refusal");
                    Assert.Contains("请先选择问题类型", boxes.Seen[0]);

                    dialog.Controls.OfType<RadioButton>().First(r => r.Text == "其他问题").Checked = true;
                    // Only spaces and a line break, which the dialog must treat as no description
                    // when the topic is the other-problem choice.
                    dialog.Controls.OfType<TextBox>().First().Text = "   \r\n ";
                    Find(dialog, "提交反馈").PerformClick();
                    Ui.PumpUntil(() => boxes.Seen.Count == 2, 5000, "the description refusal");
                    Assert.Contains("请填写补充说明", boxes.Seen[1]);
                    Assert.Null(topic);

                    // The line break and the spaces around it collapse to one space, which gives
                    // the description asserted below.
                    dialog.Controls.OfType<TextBox>().First().Text = "手机\r\n  一直断开";
                    Find(dialog, "提交反馈").PerformClick();
                    // The accepted click calls the callback synchronously, so the topic is set
                    // without any pumping.
                    Assert.Equal("other", topic);
                    Assert.Equal("手机 一直断开", description);
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
            });
        }

        [Fact]
        public void Job8_SubmittedFeedbackWritesReportWithTodaysLogAndNamesItInToast()
        {
            Harness.WithMainForm(form =>
            {
                // Feeds a marker line through the form's private core-line handler, so today's
                // persisted log holds text the report must include.
                Priv.Call(form, "OnCoreLine", "relay", "feedback-marker connection failed");
                var feedback = Priv.Get<MenuStrip>(form, "MSMain").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "问题反馈");
                // The handler answers only the feedback dialog: it picks a topic and submits, then
                // returns true so the timer does not overwrite the result. Any other modal box
                // gets Cancel.
                using (new ModalAnswerer(DialogResult.Cancel, dialog =>
                {
                    if (dialog.Text != "问题反馈") return false;
                    dialog.Controls.OfType<RadioButton>().First(r => r.Text == "网速慢").Checked = true;
                    Find(dialog, "提交反馈").PerformClick();
                    return true;
                }))
                    feedback.DropDownItems[0].PerformClick();

                // The report id is the second word of the toast text, split on spaces and the
                // full-width comma; the toast's second control holds that text.
                var toastText = AppState.Toast.Controls[1].Text;
                Assert.True(AppState.Toast.Visible);
                string reportId = toastText.Split(' ', '，')[1];
                Assert.StartsWith("FC-", reportId);
                string report = null;
                // The report is written in the background; its file name ends with two underscores
                // and the id, so this pattern finds it once the file exists.
                Ui.PumpUntil(() => (report = Directory.GetFiles(DiagDir(), "*__" + reportId + ".log").FirstOrDefault()) != null, 10000, "the report file");
                string text = File.ReadAllText(report);
                Assert.Contains("feedback_topic      : slow_speed", text);
                Assert.Contains("---- TODAY'S PERSISTED CORE LOG ----", text);
                Assert.Contains("feedback-marker connection failed", text);
            });
        }

        [Fact]
        public void Job9_PhoneUploadIsSavedWithHeadersAndAnsweredOk()
        {
            Harness.WithMainForm(form =>
            {
                // A unique marker in the body picks this upload's file out of any earlier ones in
                // the shared folder.
                string marker = "body-" + Guid.NewGuid().ToString("N");
                string answer = null;
                // The client runs on its own thread so that this UI thread stays free to pump
                // messages while it waits for the answer.
                var client = new System.Threading.Thread(() =>
                {
                    using (var tcp = new TcpClient("localhost", 41574))
                    using (var stream = tcp.GetStream())
                    {
                        byte[] body = Encoding.UTF8.GetBytes(marker);
                        // A raw HTTP/1.1 POST whose X-Fastcat headers name the platform, device
                        // and transport; Content-Length must equal the body's byte count so the
                        // listener reads the whole body.
                        byte[] head = Encoding.UTF8.GetBytes("POST /upload HTTP/1.1\r\nHost: pc\r\nX-Fastcat-Platform: android\r\n" +
                            "X-Fastcat-Device: Pixel 7\r\nX-Fastcat-Transport: aoa\r\nContent-Length: " + body.Length + "\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        // ReadToEnd returns only when the listener closes the connection, so the
                        // thread ends after the full response has arrived.
                        answer = new StreamReader(stream).ReadToEnd();
                    }
                });
                client.Start();
                Ui.PumpUntil(() => !client.IsAlive, 10000, "the upload answer");
                Assert.StartsWith("HTTP/1.1 200 OK", answer);
                Assert.EndsWith("OK", answer);
                // The saved file name carries the platform and the device name with its space
                // turned into an underscore, as this pattern expects.
                var saved = Directory.GetFiles(DiagDir(), "*__android__Pixel_7__*.log").Select(File.ReadAllText).First(t => t.Contains(marker));
                Assert.Contains("device_name         : Pixel 7", saved);
                Assert.Contains("transport           : aoa", saved);
            });
        }

        [Fact]
        public void Job10_CoreLinesArePersistedInTodaysDailyLog()
        {
            Harness.WithMainForm(form =>
            {
                string marker = "daily-" + Guid.NewGuid().ToString("N");
                // The token value in this line must appear as [redacted] in the daily file.
                Priv.Call(form, "OnCoreLine", "ios-host", marker + " token=abc123");
                var daily = Priv.Static<DailyDiagnosticLog>(typeof(MainForm), "_dailyCoreLog");
                // Flush must report success within 5000 ms before the file is read; otherwise the
                // read could run before the queued line reaches disk.
                Assert.True(daily.Flush(5000));
                // Daily files sit in a daily subfolder and are named core- plus the local date as
                // yyyy-MM-dd.
                string file = Path.Combine(DiagDir(), "daily", "core-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                string text = File.ReadAllText(file);
                // Each stored line is prefixed with [gui] and the tag in brackets.
                Assert.Contains("[gui] [ios-host] " + marker + " token=[redacted]", text);
                Assert.Contains("---- PROCESS SESSION ----", text);
            });
        }

        [Fact]
        public void DailyLog_KeyEventsKeepContextAndRepeatsAreSuppressed()
        {
            string dir = Harness.TempDir();
            // The first lambda supplies the folder and the second the metadata text that heads the
            // key file.
            using (var log = new DailyDiagnosticLog(() => dir, () => "meta: 1\r\n"))
            {
                var at = new DateTime(2026, 12, 13, 10, 0, 0);
                log.Append(at, "relay", "line one");
                log.Append(at, "relay", "line two");
                // A failure line is a key event: the key file keeps the lines before it and the
                // following lines up to after two, but not after three.
                log.Append(at, "relay", "link failed");
                log.Append(at.AddSeconds(1), "relay", "after one");
                log.Append(at.AddSeconds(2), "relay", "after two");
                log.Append(at.AddSeconds(3), "relay", "after three");
                // The same key text again, four seconds later, is dropped from the key file as a
                // repeat.
                log.Append(at.AddSeconds(4), "relay", "link failed");
                Assert.True(log.Flush(5000));
                string key = File.ReadAllText(Path.Combine(dir, "core-key-2026-12-13.log"));
                Assert.Contains("meta: 1", key);
                Assert.Contains("line one", key);
                Assert.Contains("after two", key);
                Assert.DoesNotContain("after three", key);
                // Splitting on the text and subtracting one counts its occurrences, which must be
                // exactly one.
                Assert.Equal(1, key.Split(new[] { "link failed" }, StringSplitOptions.None).Length - 1);
                // Capture reads from the daily file, which holds every line, including those the
                // key file left out.
                string capture = log.Capture(at);
                Assert.Contains("daily_log_scope: daily_file", capture);
                Assert.Contains("after three", capture);
            }
        }

        [Fact]
        public void DailyLog_TrimsAtCapacityAndPrunesOldDays()
        {
            string dir = Harness.TempDir();
            // Dated files from an older day and from yesterday, plus one name outside the dated
            // pattern; with two days kept, only the older dated files may be removed.
            File.WriteAllText(Path.Combine(dir, "core-2026-12-01.log"), "old");
            File.WriteAllText(Path.Combine(dir, "core-key-2026-12-01.log"), "old");
            File.WriteAllText(Path.Combine(dir, "core-2026-12-12.log"), "yesterday");
            File.WriteAllText(Path.Combine(dir, "core-notes.log"), "not ours");
            // A capacity of 4096 bytes and two retained days; the test expects the trimmed file to
            // end up at no more than 3072 bytes, three quarters of that capacity.
            using (var log = new DailyDiagnosticLog(() => dir, () => "", 4096, 2))
            {
                var at = new DateTime(2026, 12, 13, 10, 0, 0);
                // 100 entries of over 70 bytes each, well past 4096 bytes in total, force
                // trimming.
                for (int i = 0; i < 100; i++) log.Append(at, "relay", "entry " + i + " " + new string('x', 60));
                Assert.True(log.Flush(5000));
            }
            string today = Path.Combine(dir, "core-2026-12-13.log");
            Assert.True(new FileInfo(today).Length <= 3072);
            string text = File.ReadAllText(today);
            // Trimming keeps the newest entries and marks the file at its start.
            Assert.StartsWith("daily_log_truncated: true", text);
            Assert.Contains("entry 99 ", text);
            Assert.False(File.Exists(Path.Combine(dir, "core-2026-12-01.log")));
            Assert.False(File.Exists(Path.Combine(dir, "core-key-2026-12-01.log")));
            Assert.True(File.Exists(Path.Combine(dir, "core-2026-12-12.log")));
            Assert.True(File.Exists(Path.Combine(dir, "core-notes.log")));
        }

        [Fact]
        public void DailyLog_RedactsSecretsAndLimitsReports()
        {
            // Bearer tokens and password values must be removed entirely, while email addresses
            // and phone numbers are replaced by tagged placeholders.
            string redacted = DailyDiagnosticLog.Redact("Authorization: Bearer abc\npassword=hunter2 mail a.b@example.com call 13812345678");
            Assert.DoesNotContain("abc", redacted);
            Assert.DoesNotContain("hunter2", redacted);
            Assert.Contains("[redacted-email]", redacted);
            Assert.Contains("[redacted-phone]", redacted);

            // Over 600 KiB of filler between two markers; LimitReport must fit ReportBytes by
            // cutting the middle, keeping both ends and adding a truncation note.
            string big = "HEAD" + new string('a', 600 * 1024) + "TAIL";
            string limited = DailyDiagnosticLog.LimitReport(big);
            Assert.True(Encoding.UTF8.GetByteCount(limited) <= DailyDiagnosticLog.ReportBytes);
            Assert.StartsWith("HEAD", limited);
            Assert.EndsWith("TAIL", limited);
            Assert.Contains("upload_truncated: true", limited);
        }
    }
}
