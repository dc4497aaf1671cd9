// Stand-in for the device control-service library's client: it answers from the simulated device and
// installs, starts and removes its applications. Progress is reported inside each call.
using System;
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
        readonly SimulatedDevice mDevice;

        public ControlServiceClient(SimulatedDevice device)
        {
            mDevice = device;
        }

        public VtpResult GetVtpVersionInformation(out Version vtpVersion, out Version releaseCandidateVersion)
        {
            vtpVersion = mDevice.VtpVersion;
            releaseCandidateVersion = mDevice.ReleaseCandidateVersion;
            return VtpResult.Ok;
        }

        public VtpResult GetHardwareInformation(out uint serialNumber, out uint revision, out VHardwareType hardwareType)
        {
            serialNumber = mDevice.SerialNumber;
            revision = mDevice.HwRevision;
            hardwareType = mDevice.HardwareType;
            return VtpResult.Ok;
        }

        public VtpResult GetOperatingSystemInformation(out VOsInformation osInformation)
        {
            osInformation = new VOsInformation { OsType = mDevice.OsType };
            return VtpResult.Ok;
        }

        public VtpResult GetInstalledDrivers(ref string installedDrivers)
        {
            if (mDevice.InstalledDrivers == null)
                return VtpResult.Failed;
            installedDrivers = mDevice.InstalledDrivers;
            return VtpResult.Ok;
        }

        public VtpResult GetHostName(out string hostName)
        {
            hostName = mDevice.HostName;
            return VtpResult.Ok;
        }

        public VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, VAppInstallProgressHandler progressHandler)
        {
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
            bool exists = mDevice.Applications.TryGetValue(applicationId, out VtpApplication found);
            application = found;
            return exists ? VtpResult.Ok : VtpResult.Failed;
        }

        public void Release()
        {
        }
    }

    /// <summary>
    /// An application installed on the simulated device.
    /// </summary>
    public class VtpApplication : IVtpApplication
    {
        readonly SimulatedDevice mDevice;

        internal VtpApplication(SimulatedDevice device, VtpApplicationSetupInfo setupInfo)
        {
            mDevice = device;
            SetupInfo = setupInfo;
        }

        public VtpApplicationSetupInfo SetupInfo { get; }

        public VtpResult StopAll()
        {
            return VtpResult.Ok;
        }

        public VtpResult Start(string executableName, string arguments, out VAppProcessInformation processInformation)
        {
            processInformation = new VAppProcessInformation { IsRunning = SetupInfo.Executables.Exists(e => e.Name == executableName) };
            return processInformation.IsRunning ? VtpResult.Ok : VtpResult.Failed;
        }

        public VtpResult StartRemoteUninstall(VAppInstallProgressHandler progressHandler)
        {
            mDevice.Applications.Remove(SetupInfo.ApplicationId);
            progressHandler(100, VtpResult.Ok);
            return VtpResult.Ok;
        }
    }
}
