/*
 * Holds a device's name, serial number, IP address and port; the constructor sets these four and
 * leaves DeviceConnected at its default of false.
 */
namespace BelviLin.Models
{
    public class Device
    {
        public Device(string deviceName, string deviceSn, string deviceIp, int devicePort)
        {
            DeviceName = deviceName;
            DeviceSn = deviceSn;
            DeviceIp = deviceIp;
            DevicePort = devicePort;
        }

        public string DeviceName { get; set; }
        public string DeviceSn { get; set; }
        public string DeviceIp { get; set; }
        public int DevicePort { get; set; }
        public bool DeviceConnected { get; set; }
    }
}
