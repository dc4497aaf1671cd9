// Stand-in for the device control-service library's client: it answers from the simulated device and
// installs, starts and removes its applications. Progress is reported inside each call.
using System;
using System.Collections.Generic;
using System.IO;
using Vector.VTP;

namespace Vector.VTP.Control
{
    public delegate void VAppInstallProgressHandler(ushort progress, VtpResult status);

    public interface IControlServiceClient
    {
        VtpResult GetVtpVersionInformation(out Version vtpVersion, out Version releaseCandidateVersion);
        VtpResult GetHardwareInformation(out uint serialNumber, out uint revision, out VHardwareType hardwareType);
        VtpResult GetOperatingSystemInformation(out VOsInformation osInformation);
        VtpResult GetInstalledDrivers(ref string installedDrivers);
        VtpResult GetHostName(out string hostName);
        VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, VAppInstallProgressHandler progressHandler);
        VtpResult GetApplicationById(string applicationId, out IVtpApplication application);
        void Release();
    }

    public interface IVtpApplication
    {
        VtpResult StopAll();
        VtpResult Start(string executableName, string arguments, out VAppProcessInformation processInformation);
        VtpResult StartRemoteUninstall(VAppInstallProgressHandler progressHandler);
    }

    public struct VAppProcessInformation
    {
        public bool IsRunning;
    }

    class ControlServiceClient : IControlServiceClient
    {
        SimulatedDevice mDevice;

        public ControlServiceClient(SimulatedDevice device)
        {
            mDevice = device;
        }

        public VtpResult GetVtpVersionInformation(out Version vtpVersion, out Version releaseCandidateVersion)
        {
            vtpVersion = mDevice?.VtpVersion;
            releaseCandidateVersion = mDevice?.ReleaseCandidateVersion;
            return mDevice != null ? VtpResult.Ok : VtpResult.NotConnected;
        }

        public VtpResult GetHardwareInformation(out uint serialNumber, out uint revision, out VHardwareType hardwareType)
        {
            serialNumber = mDevice?.SerialNumber ?? 0;
            revision = mDevice?.HwRevision ?? 0;
            hardwareType = mDevice?.HardwareType ?? default(VHardwareType);
            return mDevice != null ? VtpResult.Ok : VtpResult.NotConnected;
        }

        public VtpResult GetOperatingSystemInformation(out VOsInformation osInformation)
        {
            osInformation = new VOsInformation { OsType = mDevice?.OsType };
            return mDevice != null ? VtpResult.Ok : VtpResult.NotConnected;
        }

        public VtpResult GetInstalledDrivers(ref string installedDrivers)
        {
            if (mDevice == null)
                return VtpResult.NotConnected;
            if (mDevice.InstalledDrivers == null)
                return VtpResult.Failed;
            installedDrivers = mDevice.InstalledDrivers;
            return VtpResult.Ok;
        }

        public VtpResult GetHostName(out string hostName)
        {
            hostName = mDevice?.HostName;
            return mDevice != null ? VtpResult.Ok : VtpResult.NotConnected;
        }

        public VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, VAppInstallProgressHandler progressHandler)
        {
            if (mDevice == null)
                return VtpResult.NotConnected;
            foreach (string sourceFile in setupInfo.SourceFiles)
            {
                if (!File.Exists(sourceFile))
                    return VtpResult.Failed;
            }
            mDevice.Applications[setupInfo.ApplicationId] = new VtpApplication(mDevice, setupInfo);
            progressHandler(100, VtpResult.Ok);
            return VtpResult.Ok;
        }

        public VtpResult GetApplicationById(string applicationId, out IVtpApplication application)
        {
            VtpApplication found = null;
            bool exists = mDevice != null && mDevice.Applications.TryGetValue(applicationId, out found);
            application = found;
            return exists ? VtpResult.Ok : VtpResult.Failed;
        }

        public void Release()
        {
            mDevice = null;
        }
    }

    /// <summary>
    /// An application installed on the simulated device.
    /// </summary>
    public class VtpApplication : IVtpApplication
    {
        readonly SimulatedDevice mDevice;
        readonly HashSet<string> mRunning = new HashSet<string>();

        internal VtpApplication(SimulatedDevice device, VtpApplicationSetupInfo setupInfo)
        {
            mDevice = device;
            SetupInfo = setupInfo;
        }

        public VtpApplicationSetupInfo SetupInfo { get; }

        public VtpResult StopAll()
        {
            mRunning.Clear();
            return VtpResult.Ok;
        }

        public VtpResult Start(string executableName, string arguments, out VAppProcessInformation processInformation)
        {
            processInformation = new VAppProcessInformation();
            if (!SetupInfo.Executables.Exists(e => e.Name == executableName))
                return VtpResult.Failed;
            mRunning.Add(executableName);
            processInformation.IsRunning = true;
            return VtpResult.Ok;
        }

        public VtpResult StartRemoteUninstall(VAppInstallProgressHandler progressHandler)
        {
            mRunning.Clear();
            mDevice.Applications.Remove(SetupInfo.ApplicationId);
            progressHandler(100, VtpResult.Ok);
            return VtpResult.Ok;
        }
    }
}
