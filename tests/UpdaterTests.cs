/*
 * Runs Updater against the simulated device and a driver folder created in the temp directory.
 * Each test gets a new SimulatedDevice that reports one driver, and a folder holding the update
 * tool, a component list and a control server assembly built with a chosen file version. Dispose
 * deletes the folder afterwards. Tests then delete a file, rebuild the server with another version
 * or change the device, and check the return code and the listing. SimulatedDevice.Current is
 * static and shared, so these tests depend on the assembly-wide switch that turns off parallel
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using ClientUpdateTool.Dialog;
using Vector.VTP.Control;
using Xunit;

namespace ClientUpdateTool.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the folder name unique. xUnit creates a new instance for each test, so
        /// every test gets its own folder.
        /// </summary>
        readonly string mDrivers = Path.Combine(Path.GetTempPath(), "drivers-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            SimulatedDevice.Current = new SimulatedDevice { InstalledDrivers = "Drivers;VN8900 Driver;1.0.0.0\n" };
            Directory.CreateDirectory(Path.Combine(mDrivers, "VtpUpdate"));
            File.WriteAllText(Path.Combine(mDrivers, "VtpUpdate", "ClientUpdateTool.exe"), "");
            // One component per line as group;name;version, the same form the device uses for its
            // driver report.
            File.WriteAllText(Path.Combine(mDrivers, "VtpUpdate", "components.txt"),
                              "Vector Tool Platform;VTP Control Server;2.6.0.0\nDrivers;VN8900 Driver;1.2.0.0\n");
            WriteControlServer("2.6.0.0");
            File.WriteAllText(Path.Combine(ControlServerFolder, "ControlServiceInstaller.dll"), "");
        }

        public void Dispose()
        {
            Directory.Delete(mDrivers, true);
        }

        string ControlServerFolder => Path.Combine(mDrivers, "x32", "VectorToolPlatform", "VtpControlServer");

        /// <summary>
        /// Saves an assembly whose only content is an AssemblyFileVersionAttribute with the given
        /// version. A later call overwrites the file, which is how a test changes the version.
        /// </summary>
        void WriteControlServer(string fileVersion)
        {
            Directory.CreateDirectory(ControlServerFolder);
            var version = new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { fileVersion });
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("ControlServer"), typeof(object).Assembly, new[] { version });
            assembly.DefineDynamicModule("ControlServer");
            assembly.Save(Path.Combine(ControlServerFolder, "ControlServer.exe"));
        }

        /// <summary>
        /// Hardware type 45 matches the simulated device's default, so index 0 connects and any
        /// other index does not.
        /// </summary>
        static VUpdateConnectionInfo Usb(uint index) => new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.USB, mUsbHwType = 45, mUsbHwIndex = index };

        int List(VUpdateConnectionInfo connectionInfo, out List<VUpdateComponent> components)
        {
            // The list starts as null so a failing call can be seen to leave it untouched.
            components = null;
            return new Updater().GetInstallableComponents(connectionInfo, mDrivers, ref components);
        }

        [Theory]
        [InlineData(VUpdateConnectionType.USB)]
        [InlineData(VUpdateConnectionType.IPv4)]
        public void ListingOffersTheFolderComponentsWithTheDeviceVersions(VUpdateConnectionType connectionType)
        {
            VUpdateConnectionInfo connectionInfo = connectionType == VUpdateConnectionType.USB ? Usb(0)
                : new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.IPv4, mIpV4Address = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0) };

            Assert.Equal(0, List(connectionInfo, out List<VUpdateComponent> components));

            Assert.Equal(2, components.Count);
            Assert.Equal(("Vector Tool Platform", "VTP Control Server", false, (ushort)6), (components[0].mGroupName, components[0].mName, components[0].isInstalled, components[0].mNewVersion.mMinor));
            Assert.Equal(("Drivers", "VN8900 Driver", true, (ushort)2, (ushort)0), (components[1].mGroupName, components[1].mName, components[1].isInstalled, components[1].mNewVersion.mMinor, components[1].mInstalledVersion.mMinor));
            // After a normal listing, no application is expected to remain on the device.
            Assert.Empty(SimulatedDevice.Current.Applications);
        }

        [Fact]
        public void DeviceWithoutDriverReportGetsTheUpdaterAppAndNothingInstalled()
        {
            // A null report makes GetInstalledDrivers fail in the simulated client.
            SimulatedDevice.Current.InstalledDrivers = null;

            Assert.Equal(0, List(Usb(0), out List<VUpdateComponent> components));

            Assert.Equal(2, components.Count);
            Assert.All(components, c => Assert.False(c.isInstalled));
            Assert.Equal(new Version(2, 6, 0, 0), SimulatedDevice.Current.Applications["VtpUpdater"].SetupInfo.ApplicationVersion);
        }

        [Fact]
        public void NoDeviceAtTheIndexGivesNoConnection()
        {
            // -3 is the no connection code, and the component list is expected to stay null.
            Assert.Equal(-3, List(Usb(1), out List<VUpdateComponent> components));
            Assert.Null(components);
        }

        [Theory]
        [InlineData("VtpUpdate/ClientUpdateTool.exe")]
        [InlineData("x32/VectorToolPlatform/VtpControlServer/ControlServer.exe")]
        public void MissingFileInTheDriverFolderGivesMinus12(string file)
        {
            // -12 is the code for a required file missing from the driver folder.
            File.Delete(Path.Combine(mDrivers, file));

            Assert.Equal(-12, List(Usb(0), out _));
        }

        [Theory]
        [InlineData("2.5.0.0", -13)]
        [InlineData("1.7.0.0", -13)]
        [InlineData("2.6.0.0", 0)]
        public void ControlServerBefore26IsTooOld(string version, int expected)
        {
            WriteControlServer(version);

            Assert.Equal(expected, List(Usb(0), out _));
        }

        [Fact]
        public void UpdateWithAnInvalidFolderLeavesTheSettings()
        {
            File.Delete(Path.Combine(mDrivers, "VtpUpdate", "ClientUpdateTool.exe"));
            var updater = new Updater { VtpDriversPath = "old" };

            // A refused folder is expected to leave every setting as it was: the default
            // connection, which equals USB index 0, the path "old", and RunHidden false.
            Assert.Equal(-12, updater.StartUpdate(Usb(3), mDrivers, true));

            Assert.True(updater.ConnectionInfo.Equals(Usb(0)));
            Assert.Equal("old", updater.VtpDriversPath);
            Assert.False(updater.RunHidden);
        }

        [Theory]
        [InlineData(false, 1, 0, 0, 0, false)]
        [InlineData(true, 2, 5, 1, 0, true)]
        [InlineData(true, 2, 7, 0, 0, false)]
        [InlineData(true, 2, 6, 0, 1, false)]
        public void ComponentIsPreselectedOnlyWhenInstalledAndOlder(bool installed, ushort major, ushort minor, ushort build, ushort patch, bool selected)
        {
            var component = new UpdateComponent(new VUpdateComponent
            {
                isInstalled = installed,
                mInstalledVersion = new VUpdateVersionInfo { mMajor = major, mMinor = minor, mBuild = build, mPatchlevel = patch },
                mNewVersion = new VUpdateVersionInfo { mMajor = 2, mMinor = 6, mBuild = 0, mPatchlevel = 0 }
            }, _ => { });

            // Selected is read only after Init, which is the call the test relies on to set it.
            component.Init();

            Assert.Equal(selected, component.Selected);
        }
    }
}
