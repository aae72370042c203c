namespace FastCat.Models.USBDeviceModels
{
    /// <summary>
    /// 一个 USB 设备（DeviceAct 的设备列表元素类型）。
    /// </summary>
    public class USBDeviceModel
    {
    }
}
