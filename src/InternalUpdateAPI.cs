/*
 * Declares the managed side of a native update library: a connection description passed by
 * reference, two Cdecl callback delegates, and the P/Invoke entry points. Several calls fill an
 * updateClient handle through a ref IntPtr, and the others take that handle back as a plain
 * IntPtr. Strings cross as ANSI or UTF-16 as each parameter states, and arrays take their length
 * from a sibling size parameter.
 */
using System.Runtime.InteropServices;

namespace ClientUpdateTool
{
    /// <summary>
    /// Passed by reference to native code, so the field order here is its memory layout.
    /// </summary>
    public struct VUpdateConnectionInfo
    {
        public VUpdateConnectionType mConnectionType;
        public uint mUsbHwIndex;
        public uint mUsbHwType;
        public uint mIpV4Address;
        public ushort mPort;

        /// <summary>
        /// USB connections match on hardware index and type only. Every other connection type
        /// matches on IPv4 address and port only. This overload does not replace object.Equals,
        /// which keeps the default comparison.
        /// </summary>
        public bool Equals(VUpdateConnectionInfo other)
        {
            if (mConnectionType == other.mConnectionType)
            {
                if(mConnectionType == VUpdateConnectionType.USB)
                {
                    if(mUsbHwIndex == other.mUsbHwIndex && mUsbHwType == other.mUsbHwType)
                    {
                        return true;
                    }
                } 
                else
                {
                    if(mIpV4Address == other.mIpV4Address && mPort == other.mPort)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    class InternalUpdateAPI
    {
        /// <summary>
        /// Native code calls delegates of these types. An instance passed in must stay referenced
        /// for as long as the library may invoke it, or the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int VUpdateCallback([In, MarshalAs(UnmanagedType.U2)] ushort progress, [In] VUpdateStep updateStep, [In, MarshalAs(UnmanagedType.I4)] int status);

        /// <summary>
        /// The element count of installableDrivers is taken from size, which is parameter index 2.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int VGetInstallableDriversCallback([In, MarshalAs(UnmanagedType.U2)] ushort progress,
                                                         [In, MarshalAs(UnmanagedType.I4)] int status,
                                                         [In, MarshalAs(UnmanagedType.U4)] uint size,
                                                         [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                                                         VUpdateComponent[] installableDrivers);

        /// <summary>
        /// Fills updateClient with the handle that the IntPtr-taking calls below use. The driver
        /// path is sent as an ANSI string.
        /// </summary>
        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrepareUpdate([In] ref VUpdateConnectionInfo connectionInfo,
                                                 [In, MarshalAs(UnmanagedType.LPStr)] string vtpDriversPath,
                                                 [In, Out] ref System.IntPtr updateClient);

        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartUpdate([In] System.IntPtr updateClient, [In] VUpdateCallback callback);

        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseUpdateClient([In] System.IntPtr updateClient);

        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopUpdaterApp([In] System.IntPtr updateClient);

        /// <summary>
        /// driverCDPath crosses as ANSI while installedDrivers crosses as UTF-16.
        /// </summary>
        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartGetInstallableComponents([In] int hwTypeInt,
            [In] VRemoteArchitecture remoteArchitecture,
            [In] ref VUpdateVersionInfo currentVtpVersion,
            [In, MarshalAs(UnmanagedType.LPStr)] string driverCDPath,
            [In, MarshalAs(UnmanagedType.LPWStr)] string installedDrivers,
            [In] ref VUpdateConnectionInfo connectionInfo,
             [In] VGetInstallableDriversCallback callback,
             [In, Out] ref System.IntPtr updateClient);

        /// <summary>
        /// The length of selectedDrivers is read from size, parameter index 3, so size has to match
        /// the array length.
        /// </summary>
        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartCustomDriverUpdate([In] System.IntPtr updateClient, 
                                                         [In] ref VUpdateConnectionInfo connectionInfo,
                                                         [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex =3)]
                                                         VUpdateComponent[] selectedDrivers,
                                                         [In] uint size,
                                                         [In] VUpdateCallback callback);
        /// <summary>
        /// installedDrivers is in/out, so the marshaler sends the current string and replaces the
        /// managed reference with the string that native code returns.
        /// </summary>
        [DllImport("VtpControlAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetInstalledDrivers([In] ref VUpdateConnectionInfo connectionInfo,
                                                     [In, Out] ref System.IntPtr updateClient,
                                                     [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string installedDrivers);


    }
}
