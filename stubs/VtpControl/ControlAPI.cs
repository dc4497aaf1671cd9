// Stand-in for the device control-service library's entry points: connection infos, the connection
// to the control service of the simulated device, and the client on it.
using Vector.VTP;

namespace Vector.VTP.Control
{
    public interface IConnectionInfo
    {
        void Release();
    }

    public interface INetworkConnectionInfo : IConnectionInfo
    {
        uint IpV4Address { get; set; }
        ushort Port { get; set; }
    }

    public interface IUsbConnectionInfo : IConnectionInfo
    {
        uint HwType { get; set; }
        uint HwIndex { get; set; }
    }

    public interface IControlServiceConnection
    {
        void Release();
    }

    class ConnectionInfo : INetworkConnectionInfo, IUsbConnectionInfo
    {
        public bool IsNetwork;
        public uint IpV4Address { get; set; }
        public ushort Port { get; set; }
        public uint HwType { get; set; }
        public uint HwIndex { get; set; }

        public bool Names(SimulatedDevice device)
        {
            return IsNetwork ? device.IpV4Address == IpV4Address : device.UsbHwType == HwType && device.UsbHwIndex == HwIndex;
        }

        public void Release()
        {
        }
    }

    class ControlServiceConnection : IControlServiceConnection
    {
        public SimulatedDevice Device;

        public void Release()
        {
            Device = null;
        }
    }

    public static class ControlAPI
    {
        public static VtpResult CreateIPConnectionInfo(out INetworkConnectionInfo info)
        {
            info = new ConnectionInfo { IsNetwork = true, Port = SimulatedDevice.Current.Port };
            return VtpResult.Ok;
        }

        public static VtpResult CreateUsbConnectionInfo(out IUsbConnectionInfo info)
        {
            info = new ConnectionInfo();
            return VtpResult.Ok;
        }

        public static VtpResult CreateControlServiceConnection(IConnectionInfo info, out IControlServiceConnection connection)
        {
            connection = null;
            SimulatedDevice device = SimulatedDevice.Current;
            if (!(info is ConnectionInfo connectionInfo) || !connectionInfo.Names(device))
                return VtpResult.NotConnected;
            connection = new ControlServiceConnection { Device = device };
            return VtpResult.Ok;
        }

        public static VtpResult CreateControlServiceClient(ref IControlServiceConnection connection, out IControlServiceClient client)
        {
            client = null;
            SimulatedDevice device = (connection as ControlServiceConnection)?.Device;
            if (device == null)
                return VtpResult.NotConnected;
            client = new ControlServiceClient(device);
            return VtpResult.Ok;
        }
    }
}
