using System.Collections.Generic;
using System.Management;
using FastCat.Models.USBDeviceModels;
using FastCat.Views.MainViews;

namespace FastCat.Modules.USBModule
{
    public static class DeviceAct
    {
        /// <summary>
        /// 设备状态变化了，例如插入USB，删除USB
        /// </summary>
        /// <param name="all"></param>
        /// <param name="insert"></param>
        /// <param name="remove"></param>
        public static void ChangeDevice(List<USBDeviceModel> all, List<USBDeviceModel> insert, List<USBDeviceModel> remove)
        {
            // The lists are ignored and the whole list is rebuilt, which requires AppState.MainUI
            // to be set.
            AppState.MainUI.DGVUSBList_Refresh();
        }

        /// <summary>
        /// 监测到USB设备插入
        /// </summary>
        /// <param name="all"></param>
        /// <param name="part"></param>
        public static void InsertDevice(List<USBDeviceModel> all, List<USBDeviceModel> part)
        {

        }

        /// <summary>
        /// 监测到USB设备移除
        /// </summary>
        /// <param name="all"></param>
        /// <param name="part"></param>
        public static void RemoveDevice(List<USBDeviceModel> all, List<USBDeviceModel> part)
        {
        }
    }
}
