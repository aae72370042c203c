using System;
using System.Collections;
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
        static IDictionary Devices(MainForm form) => Priv.Get<IDictionary>(form, "devices");

        static void Poll(MainForm form, Func<bool> until, string what)
        {
            Priv.Call(form, "PollUsb");
            Ui.PumpUntil(until, 5000, what);
        }

        [Fact]
        public void Job5_PluggedPhonesGetCardsAndPulledOnesGo()
        {
            string sysfs = Harness.PlugAndroid("R58N12345");
            Harness.AddUsbDevice(sysfs, "1-2", "05ac", "12a8", "00008030001A2B3C4D5E6F70");
            Harness.WithMainForm(form =>
            {
                Poll(form, () => Devices(form).Contains("phone:r58n12345") && Devices(form).Contains("ios_host:00008030"), "both cards");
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
                Poll(form, () => Devices(form).Count == 3, "three cards");
                var keys = Devices(form).Keys.Cast<string>().OrderBy(k => k).ToArray();
                // The Xiaomi phone has no serial, so its folder's name stands in; the mouse, the short Apple id
                // and the id with a space in its serial get none.
                Assert.Equal(new[] { "ios_host:1234abcd", "phone:1-2", "phone:galaxy01" }, keys.Select(k => k.ToLowerInvariant()));
            });
        }

        [Fact]
        public void Job14_AppleDeviceWithoutItsServiceOpensTheDriverDialog()
        {
            Registry.LocalMachine.CreateSubKey(Harness.AppleUsbKey).Dispose();
            try
            {
                Ui.Run(() =>
                {
                    Form dialog = null;
                    bool rounded = false;
                    using (new ModalAnswerer(DialogResult.OK, f =>
                    {
                        if (!(f is AppleDriverDialog)) return false;
                        dialog = f;
                        rounded = f.Region != null;
                        return false;
                    }))
                    {
                        var form = Harness.OpenMainForm();
                        try { Ui.PumpUntil(() => dialog != null, 10000, "the Apple driver dialog"); }
                        finally { Harness.Close(form); }
                    }
                    Assert.Equal("缺少 Apple 设备驱动", dialog.Text);
                    Assert.True(rounded);
                });
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Harness.AppleUsbKey, false); }
        }

        [Fact]
        public void Job16_ChangeDeviceRebuildsTheLegacyGrid()
        {
            Harness.PlugAndroid("GRID1", "GRID2");
            Harness.WithMainForm(form =>
            {
                var grid = Priv.Get<DataGridView>(form, "DGVUSBList");
                DeviceAct.ChangeDevice(null, null, null);
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal(@"USB\VID_18D1&PID_4EE7\GRID1", grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).OrderBy(v => v).First());
                Assert.Equal("已连接", grid.Rows[0].Cells[1].Value);
            });
        }
    }
}
