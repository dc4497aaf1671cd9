// Stand-in for the device control-service library's result type: an HRESULT that succeeds while its
// high bit is clear.
namespace Vector.VTP
{
    public struct VtpResult
    {
        internal static readonly VtpResult Ok = new VtpResult(0);
        internal static readonly VtpResult Failed = new VtpResult(0x80004005);
        internal static readonly VtpResult NotConnected = new VtpResult(0x83040001);

        public VtpResult(uint hresult)
        {
            HRESULT = hresult;
        }

        public uint HRESULT { get; }

        public bool Succeeded => (HRESULT & 0x80000000) == 0;

        public static explicit operator VtpResult(int value) => new VtpResult(unchecked((uint)value));

        public static explicit operator int(VtpResult result) => unchecked((int)result.HRESULT);
    }

    public enum VHardwareType
    {
        VN8900 = 45,
        VN8800 = 95
    }

    public struct VOsInformation
    {
        public string OsType;
    }
}
