// Stand-in for a real device behind the control service: a plain in-process simulation that tests may
// set up through SimulatedDevice.Current. It answers on USB type 45 index 0 and on IPv4 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using Vector.VTP;

namespace Vector.VTP.Control
{
    public class SimulatedDevice
    {
        public static SimulatedDevice Current { get; set; } = new SimulatedDevice();

        public uint UsbHwType { get; set; } = 45;
        public uint UsbHwIndex { get; set; } = 0;
        public uint IpV4Address { get; set; } = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0);
        public ushort Port { get; set; } = 1024;

        public Version VtpVersion { get; set; } = new Version(2, 6, 0, 0);
        public Version ReleaseCandidateVersion { get; set; } = new Version(0, 0, 0, 0);
        public uint SerialNumber { get; set; } = 1;
        public uint HwRevision { get; set; } = 1;
        public VHardwareType HardwareType { get; set; } = VHardwareType.VN8900;
        public string OsType { get; set; } = "64-bit";
        public string HostName { get; set; } = "vtp-device";

        /// <summary>
        /// One installed driver a line, "group;name;major.minor.build.patch"; null when the device
        /// cannot report its drivers.
        /// </summary>
        public string InstalledDrivers { get; set; } = string.Empty;

        public Dictionary<string, VtpApplication> Applications { get; } = new Dictionary<string, VtpApplication>();
    }
}
