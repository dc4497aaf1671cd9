// Stand-in for the device control-service library's description of an application to install.
using System;
using System.Collections.Generic;

namespace Vector.VTP.Control
{
    public enum VAutostartMode
    {
        OnRequest
    }

    public enum VInstallationPartition
    {
        ProgramData
    }

    public class VAppExecutableStartConfiguration
    {
        public VAppExecutableStartConfiguration(VAutostartMode autostartMode, string arguments, int startDelay)
        {
        }
    }

    public class VAppExecutableInformation
    {
        public VAppExecutableInformation(string name, string fileName, VAppExecutableStartConfiguration startConfiguration)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class VtpApplicationSetupInfo
    {
        public string ApplicationId { get; private set; }
        public string DisplayName { get; private set; }
        public string InstallationFolder { get; private set; }
        public VInstallationPartition Partition { get; private set; }
        public Version ApplicationVersion { get; private set; }
        public List<VAppExecutableInformation> Executables { get; } = new List<VAppExecutableInformation>();
        public List<string> SourceFiles { get; } = new List<string>();

        public void SetApplicationId(string applicationId) => ApplicationId = applicationId;
        public void SetDisplayName(string displayName) => DisplayName = displayName;
        public void SetInstallationFolder(string installationFolder) => InstallationFolder = installationFolder;
        public void SetAppInstallPartition(VInstallationPartition partition) => Partition = partition;
        public void SetApplicationVersion(Version version) => ApplicationVersion = version;
        public void AddExecutable(VAppExecutableInformation executable) => Executables.Add(executable);
        public void AddSourceFile(string sourceFile) => SourceFiles.Add(sourceFile);
    }
}
