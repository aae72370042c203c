/*
 * Tests the USB handling of the main form by building fake sysfs device folders and Apple registry
 * keys through Harness, then checking what the form makes of them. The tests read the form's
 * private devices dictionary and DGVUSBList grid by name, and call PollUsb directly instead of
 * waiting for it to run on its own. The driver tests create Harness.AppleUsbKey under LocalMachine
 * and delete it in finally, so a failed assertion does not leave the key behind for other tests.
 * Dialogs are answered by ModalAnswerer, which records the message boxes it sees.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FastCat.Modules.USBModule;
using FastCat.Views.MainViews;
using Microsoft.Win32;
using Xunit;

namespace FastCat.Tests
{
    public class UsbTests
    {
        /// <summary>
        /// Reads the form's private devices dictionary by field name, so renaming that field breaks
        /// every test here.
        /// </summary>
        static IDictionary Devices(MainForm form) => Priv.Get<IDictionary>(form, "devices");

        /// <summary>
        /// Runs PollUsb once, then passes the condition, a 5000 limit and a description for failure
        /// messages to Ui.PumpUntil.
        /// </summary>
        static void Poll(MainForm form, Func<bool> until, string what)
        {
            Priv.Call(form, "PollUsb");
            Ui.PumpUntil(until, 5000, what);
        }

        [Fact]
        public void Job5_PluggedPhonesGetCardsAndPulledOnesGo()
        {
            string sysfs = Harness.PlugAndroid("R58N12345");
            // An Apple serial of 00008030001A2B3C4D5E6F70 is expected to become the key
            // ios_host:00008030, its first eight characters.
            Harness.AddUsbDevice(sysfs, "1-2", "05ac", "12a8", "00008030001A2B3C4D5E6F70");
            Harness.WithMainForm(form =>
            {
                Poll(form, () => Devices(form).Contains("phone:r58n12345") && Devices(form).Contains("ios_host:00008030"), "both cards");
                // Deleting folder 1-1 unplugs the Android phone, which this test expects
                // PlugAndroid to have placed there, while the Apple device in 1-2 stays.
                Directory.Delete(Path.Combine(sysfs, "1-1"), true);
                Poll(form, () => !Devices(form).Contains("phone:r58n12345"), "the pulled phone's card to go");
                Assert.True(Devices(form).Contains("ios_host:00008030"));
            });
        }

        [Fact]
        public void UsbScan_KeepsOnlyPhoneVendorsAndShortensAppleSerials()
        {
            string sysfs = Harness.PlugAndroid();
            Harness.AddUsbDevice(sysfs, "1-1", "046d", "c52b", "MOUSE1");
            Harness.AddUsbDevice(sysfs, "1-2", "2717", "ff48", null);
            Harness.AddUsbDevice(sysfs, "1-3", "05ac", "12a8", "abc");
            Harness.AddUsbDevice(sysfs, "1-4", "05ac", "12a8", "1234ABCD9999");
            Harness.AddUsbDevice(sysfs, "1-5", "04e8", "6860", "Galaxy01");
            Harness.AddUsbDevice(sysfs, "1-6", "04e8", "6860", "two words");
            Harness.WithMainForm(form =>
            {
                // Of the six devices, only three should produce a card, so the poll waits for a
                // count of exactly three.
                Poll(form, () => Devices(form).Count == 3, "three cards");
                // Sorting the keys keeps the expected array in a fixed order, and lowercasing them
                // below makes the comparison ignore case.
                var keys = Devices(form).Keys.Cast<string>().OrderBy(k => k).ToArray();
                // The Xiaomi phone has no serial, so its folder's name stands in; the mouse, the short Apple id
                // and the id with a space in its serial get none.
                Assert.Equal(new[] { "ios_host:1234abcd", "phone:1-2", "phone:galaxy01" }, keys.Select(k => k.ToLowerInvariant()));
            });
        }

        [Fact]
        public void Job14_AppleDeviceWithoutItsServiceOpensTheDriverDialog()
        {
            // An empty key at AppleUsbKey is what makes the form open the driver dialog at
            // start-up.
            Registry.LocalMachine.CreateSubKey(Harness.AppleUsbKey).Dispose();
            try
            {
                Ui.Run(() =>
                {
                    Form dialog = null;
                    bool rounded = false;
                    RectangleF cardRegion = RectangleF.Empty;
                    Size cardSize = Size.Empty;
                    using (new ModalAnswerer(DialogResult.OK, f =>
                    {
                        if (!(f is AppleDriverDialog)) return false;
                        dialog = f;
                        // Whether the dialog has a region is captured before scaling, so it checks
                        // the region set when the dialog was built.
                        rounded = f.Region != null;
                        // As DPI auto-scaling does on a display above 100 percent.
                        f.Scale(new SizeF(1.5f, 1.5f));
                        // The info card is taken to be the first panel in the dialog's first
                        // control that has exactly two child controls.
                        var card = f.Controls[0].Controls.OfType<Panel>().First(p => p.Controls.Count == 2);
                        cardSize = card.Size;
                        using (var g = card.CreateGraphics()) cardRegion = card.Region.GetBounds(g);
                        return false;
                    }))
                    {
                        var form = Harness.OpenMainForm();
                        try { Ui.PumpUntil(() => dialog != null, 10000, "the Apple driver dialog"); }
                        finally { Harness.Close(form); }
                    }
                    Assert.Equal("缺少 Apple 设备驱动", dialog.Text);
                    Assert.True(rounded);
                    // At a scale of 1.5, a 200 by 100 card becomes 300 by 150, and its region's
                    // bounds must be at least that size.
                    Assert.True(cardRegion.Width >= cardSize.Width && cardRegion.Height >= cardSize.Height, "the info card's region follows its scaled size " + cardSize + ": " + cardRegion);
                });
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Harness.AppleUsbKey, false); }
        }

        [Fact]
        public void Job14_DriverInstallRunsOffTheUiThreadAndAFailedMsiexecIsReported()
        {
            // msiexec stands in as a script that exits with the failure code 1603 after 2 s.
            string bin = Harness.TempDir();
            string msiexec = Path.Combine(bin, "msiexec.exe");
            // The script writes a started marker, sleeps two seconds, writes a done marker and
            // exits with 1603.
            File.WriteAllText(msiexec, "#!/bin/sh\ntouch '" + bin + "/started'\nsleep 2\ntouch '" + bin + "/done'\nexit 1603\n");
            System.Diagnostics.Process.Start("chmod", "+x " + msiexec).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            string drivers = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers");
            Directory.CreateDirectory(drivers);
            File.WriteAllText(Path.Combine(drivers, "AppleMobileDeviceSupport64.msi"), "");
            // The colon separator and the chmod call above assume a Unix-style PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Registry.LocalMachine.CreateSubKey(Harness.AppleUsbKey).Dispose();
            try
            {
                Ui.Run(() =>
                {
                    using (var boxes = new ModalAnswerer(DialogResult.OK, f =>
                    {
                        if (!(f is AppleDriverDialog)) return false;
                        // Answering Yes is what makes the dialog start the driver install.
                        f.DialogResult = DialogResult.Yes;
                        return true;
                    }))
                    {
                        var form = Harness.OpenMainForm();
                        try
                        {
                            Ui.PumpUntil(() => File.Exists(Path.Combine(bin, "started")), 15000, "msiexec to start");
                            // If the install ran on the UI thread, the started marker could only
                            // be seen after the script ended, and done would already exist here.
                            Assert.False(File.Exists(Path.Combine(bin, "done")), "the window answered only after msiexec ended");
                            Ui.PumpUntil(() => boxes.Seen.Any(b => b.StartsWith("安装失败|")), 10000, "the failure message");
                            // The failure result must not also bring up the success message.
                            Assert.DoesNotContain(boxes.Seen, b => b.StartsWith("驱动已安装|"));
                        }
                        finally { Harness.Close(form); }
                    }
                });
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Harness.AppleUsbKey, false);
                Directory.Delete(drivers, true);
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void Job16_ChangeDeviceRebuildsTheLegacyGrid()
        {
            Harness.PlugAndroid("GRID1", "GRID2");
            Harness.WithMainForm(form =>
            {
                var grid = Priv.Get<DataGridView>(form, "DGVUSBList");
                // All three arguments are null, so the grid is rebuilt without any particular
                // device or event.
                DeviceAct.ChangeDevice(null, null, null);
                Assert.Equal(2, grid.Rows.Count);
                // The smallest sorted id belongs to GRID1, and it shows the vendor and product ids
                // that PlugAndroid gives its phones.
                Assert.Equal(@"USB\VID_18D1&PID_4EE7\GRID1", grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).OrderBy(v => v).First());
                Assert.Equal("已连接", grid.Rows[0].Cells[1].Value);
            });
        }
    }
}
