/*
 * Drives a device update through a control-service connection over USB or IPv4. It validates a
 * drivers folder and connects, then installs a temporary updater application on the device, built
 * from the folder's ControlServer.exe. It runs either a full update or an update of selected
 * components through InternalUpdateAPI, blocking on a ProgressHandler until the callback finishes
 * or a timeout expires, then reconnects and uninstalls the updater. The flags mConnectedToCs and
 * mUpdaterOfCurrentDriverPathInstalled cache the connection and the installation between calls,
 * and they are cleared whenever the connection info or the drivers path changes. mUpdateClient
 * carries the native handle from GetInstallableComponents to a later custom update. Without hidden
 * mode, the same object is handed to UI code instead of running the sequence itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Vector.VTP;
using Vector.VTP.Control;
using ClientUpdateTool.Dialog;
using System.Diagnostics;
using System.Threading;

namespace ClientUpdateTool
{
	/// <summary>
	/// Acts as its own progress handler factory by default, because the constructor assigns itself
	/// to ProgressHandlerFactory; the public setter lets callers substitute another factory.
	/// </summary>
	internal class Updater : IProgressHandlerFactory
	{
		/// <summary>
		/// Set from the -r option; zero makes non-hidden StartUpdate open the content view, and any
		/// other value opens the dialog.
		/// </summary>
		public int RemoteProcessId { set; get; }

		/// <summary>
		/// Written directly by the parser's option handlers and passed by ref to the update API, so
		/// those calls can write back into it.
		/// </summary>
		public VUpdateConnectionInfo ConnectionInfo;

		private ProgressHandler mUpdateProgressHandler = null;
		/// <summary>
		/// Set by CancelUpdate, checked by VtpUpdate right after preparing, and reset at the end of
		/// every private StartUpdate run.
		/// </summary>
		private bool mClientCanceled = false;
		/// <summary>
		/// Set only by a successful Connect; cleared by Disconnect or when a caller passes
		/// different connection info, which forces a reconnect.
		/// </summary>
		private bool mConnectedToCs = false;
		/// <summary>
		/// Lets InstallUpdater be skipped while the updater built from the current drivers path is
		/// on the device; cleared by a successful uninstall, a new connection or a new path.
		/// </summary>
		private bool mUpdaterOfCurrentDriverPathInstalled = false;

		private IControlServiceConnection mCsConnection;

		public IControlServiceConnection Connection
		{
			get { return mCsConnection; }
		}

		private IControlServiceClient mCsClient;

		public IControlServiceClient Client
		{
			get { return mCsClient; }
		}

		/// <summary>
		/// Set by StartCustomUpdate; read by IsVtpUpdatePossible and CustomUpdate.
		/// </summary>
		private List<VUpdateComponent> mSelectedDrivers = null;
		/// <summary>
		/// Native update client handle: kept by GetInstallableComponents for CustomUpdate, created
		/// by PrepareUpdate in VtpUpdate, and released and zeroed after each update.
		/// </summary>
		private IntPtr mUpdateClient = IntPtr.Zero;

		public IProgressHandlerFactory ProgressHandlerFactory { set; get; }

		public bool RunHidden { set; get; } = false;

		public string VtpDriversPath { set; get; } = string.Empty;

		/// <summary>
		/// Compared with the HRESULT of PrepareUpdate so an unreachable updater app yields -3
		/// instead of the generic -8.
		/// </summary>
		private uint VTPCS_NOT_CONNECTED = 0x83040001;

		/// <summary>
		/// With these defaults, a command line that gives only a path still passes the parser's
		/// connection checks, because zero USB options is an even count.
		/// </summary>
		public Updater()
		{
			this.ProgressHandlerFactory = this;

			this.ConnectionInfo.mConnectionType = VUpdateConnectionType.USB;
			this.ConnectionInfo.mUsbHwIndex = 0;
			this.ConnectionInfo.mUsbHwType = 45; // default to VN8900
		}

		/// <summary>
		/// forUninstallation is passed through unchanged; it is true only for the handler used by
		/// UninstallUpdaterIfPresent.
		/// </summary>
		public ProgressHandler CreateProgressHandler(bool forUninstallation)
		{
			return new ProgressHandler(forUninstallation);
		}

		/// <summary>
		/// Returns -2 when parsing fails or help was printed; otherwise runs the private
		/// StartUpdate with the settings the parser wrote into this object.
		/// </summary>
		public int StartUpdaterViaCmd(string[] args)
		{
			UpdaterParser cp = new UpdaterParser(args, this);
			if (!cp.ParseCommandLine())
				return -2;

			return StartUpdate();
		}

		/// <summary>
		/// Validates the path first and returns its -12 or -13 unchanged, before any cached state
		/// is touched.
		/// </summary>
		public int StartUpdate(VUpdateConnectionInfo connectionInfo, string driversPath, bool runHidden)
		{
			int errorCode;
			if(!IsDriverPathValid(driversPath, out errorCode))
			{
				return errorCode;
			}

			// Compared before overwriting, so a change of device drops the cached connection and
			// installation flags.
			if (!this.ConnectionInfo.Equals(connectionInfo))
			{
				this.mConnectedToCs = false;
				this.mUpdaterOfCurrentDriverPathInstalled = false;
			}

			this.ConnectionInfo = connectionInfo;
			if (this.VtpDriversPath != driversPath)
				this.mUpdaterOfCurrentDriverPathInstalled = false;
			this.VtpDriversPath = driversPath;
			this.RunHidden = runHidden;
			return StartUpdate();
		}

		/// <summary>
		/// Returns the active handler's Cancel result when one exists, otherwise 0; the flag alone
		/// makes a later VtpUpdate stop the updater app after preparing.
		/// </summary>
		public int CancelUpdate()
		{
			// not meant to be called concurrently!
			// sets a state before or during update
			mClientCanceled = true;
			if (mUpdateProgressHandler != null)
				return mUpdateProgressHandler.Cancel();
			return 0;
		}

		/// <summary>
		/// Queries the device's VTP version, hardware, OS and installed driver list, then asks
		/// InternalUpdateAPI for installable components and waits up to 150 s. Each failing query
		/// sets -8, but the remaining queries still run. On success, installableComponents is
		/// replaced and the native client handle is kept in mUpdateClient.
		/// </summary>
		public int GetInstallableComponents(VUpdateConnectionInfo connectionInfo, string driversPath, ref List<VUpdateComponent> installableComponents)
		{
			int errorCode;
			if (!IsDriverPathValid(driversPath, out errorCode))
			{
				Console.WriteLine($"Driver path is invalid: error {UpdateResult.ToString(errorCode)}");
				return errorCode;
			}

			if(!this.ConnectionInfo.Equals(connectionInfo))
			{
				this.mConnectedToCs = false;
				this.mUpdaterOfCurrentDriverPathInstalled = false;
			}

			this.ConnectionInfo = connectionInfo;
			if (this.VtpDriversPath != driversPath)
				this.mUpdaterOfCurrentDriverPathInstalled = false;
			this.VtpDriversPath = driversPath;

			// Filled by StartGetInstallableComponents; it stays zero when that call is skipped, so
			// nothing is released or stored then.
			IntPtr client = IntPtr.Zero;

			ProgressHandler getInstallableComponentsProgressHandler = ProgressHandlerFactory.CreateProgressHandler(false);
			int result = 0;

			// Reuses a live connection; Connect is only tried when none is cached.
			if (mConnectedToCs || Connect())
			{
				Version vtpVersion;
				Version releaseCandidateVersion;
				VtpResult vtpResult = mCsClient.GetVtpVersionInformation(out vtpVersion, out releaseCandidateVersion);
				if (!vtpResult.Succeeded)
				{
					Logger.Error("Could not get Vtp Version", "GetInstallableComponents");
					result = -8;
				}

				uint hwSerialNumber;
				uint hwRevision;
				VHardwareType hardwareType;
				vtpResult = mCsClient.GetHardwareInformation(out hwSerialNumber, out hwRevision, out hardwareType);
				if (!vtpResult.Succeeded)
				{
					Logger.Error("Could not get Hardware information", "GetInstallableComponents");
					result = -8;
				}

				VOsInformation osInformation;
				vtpResult = mCsClient.GetOperatingSystemInformation(out osInformation);
				if (!vtpResult.Succeeded)
				{
					Logger.Error("Could not get OS information", "GetInstallableComponents");
					result = -8;
				}

				string installedDrivers = null;
				vtpResult = mCsClient.GetInstalledDrivers(ref installedDrivers);
				string driverListOfDevice = installedDrivers;
				// When the device cannot report its drivers, the updater app is installed and a
				// null driver list is passed to the component query instead.
				if (!vtpResult.Succeeded)
				{
					if (mUpdaterOfCurrentDriverPathInstalled || InstallUpdater())
					{
						driverListOfDevice = null;
					}
					else
					{
						Logger.Error("Could not install updater app", "GetInstallableComponents");
						result = -4;
					}
				}

				// Any earlier failure skips the component query; for example, a failed OS query
				// leaves -8 and installableComponents untouched.
				if (UpdateResult.Succeeded(result))
				{
					int hwType = (int)hardwareType;
					VUpdateVersionInfo vtpVersionInfo;
					// cast to ushort to keep interop type agreements
					vtpVersionInfo.mMajor       = (ushort)vtpVersion.Major;
					vtpVersionInfo.mMinor       = (ushort)vtpVersion.Minor;
					vtpVersionInfo.mBuild       = (ushort)vtpVersion.Build;
					vtpVersionInfo.mPatchlevel  = (ushort)vtpVersion.Revision;

					// Only the exact string "64-bit" selects x64; any other OS type string stays
					// x86.
					VRemoteArchitecture arch = VRemoteArchitecture.x86;
					if (osInformation.OsType == "64-bit")
					{
						arch = VRemoteArchitecture.x64;
					}
					if (!getInstallableComponentsProgressHandler.UserCanceled) //avoid pointless update API funcion which returns a result anyway
					{
						InternalUpdateAPI.StartGetInstallableComponents(hwType, arch, ref vtpVersionInfo,
						                                              driversPath, driverListOfDevice, ref connectionInfo,
						                                              getInstallableComponentsProgressHandler.GetInstallableComponentsCallback, ref client);
						// 150000 ms is 2.5 minutes; the code returned is the one the handler
						// collected from the callback.
						result = getInstallableComponentsProgressHandler.Wait(150000);
						if (UpdateResult.Failed(result))
						{
							Logger.Error("Could not install updater app with error " + UpdateResult.ToString(result), "GetInstallableComponents");
							// Any failure reported by the handler is collapsed to -8.
							result = -8;
						}
						else
						{
							installableComponents = getInstallableComponentsProgressHandler.InstallableDrivers;
						}
					}
				}
			}
			else
			{
				Logger.Error("Could not connect to control server", "GetInstallableComponents");
				result = -3;
			}

			// The handle passes to this object only on success; after a failure it is released
			// here.
			if (client != IntPtr.Zero)
			{
				if (UpdateResult.Succeeded(result))
				{
					// a client kept from an earlier listing is released before it is replaced
					if (this.mUpdateClient != IntPtr.Zero)
						InternalUpdateAPI.ReleaseUpdateClient(this.mUpdateClient);
					this.mUpdateClient = client; // save for later update
				}
				else
					InternalUpdateAPI.ReleaseUpdateClient(client);
			}

			return result;
		}

		// intermediate steps, call during started "update client gui or via inifinite run" (=-d)
		public int StartCustomUpdate(VUpdateConnectionInfo connectionInfo, List<VUpdateComponent> selectedDrivers)
		{
			// Unlike the other public entry points, it neither validates nor changes
			// VtpDriversPath and does no cleanup of its own; CustomUpdate uses the mUpdateClient
			// left by an earlier GetInstallableComponents call.
			if (!this.ConnectionInfo.Equals(connectionInfo))
			{
				this.mConnectedToCs = false;
				this.mUpdaterOfCurrentDriverPathInstalled = false;
			}

			this.ConnectionInfo = connectionInfo;
			mSelectedDrivers = selectedDrivers;
			return StartUpdate(true);
		}

		// main work order after start through gui or through command line
		private int StartUpdate(bool isCustomUpdate = false)
		{
			// In hidden mode the order is: connect, version check, install updater, update,
			// reconnect if needed, uninstall, disconnect. Failure codes are -3 for connecting, -11
			// for a refused update, -4 for installation, or the update's own code.
			int result = 0;

			// command line force start update now
			if (RunHidden) {
				if (mConnectedToCs || Connect())
				{
					if (IsVtpUpdatePossible(isCustomUpdate))
					{
						// Installation is skipped when the updater built from this drivers path is
						// already on the device.
						if (mUpdaterOfCurrentDriverPathInstalled || InstallUpdater())
						{
							Logger.Info("Updater App is installed!", "Install");
							if (isCustomUpdate)
							{
								result = CustomUpdate();
							}
							else
							{
								result = VtpUpdate();
							}

							if (UpdateResult.Succeeded(result))
							{
								Logger.Info($"Update is finished with status: {UpdateResult.ToString(result)}", "Update");
								Console.WriteLine($"Update succeeded: {UpdateResult.ToString(result)}");
							}
							else 
							{
								Logger.Error($"Update failed: {UpdateResult.ToString(result)}", "Update");
								Console.WriteLine($"Update failed: {UpdateResult.ToString(result)}");
							}

							// the update might restart the device
							bool connected = IsStillConnectedWithCs();
							// IsStillConnectedWithCs probes the old client; each Connect attempt
							// first releases the stale client and connection.
							if (!connected)
							{
								// retry basically with a wait time of 20 seconds
								for (int retries = 0; retries < 5; retries++)
								{
									if (Connect())
									{
										connected = true;
										break;
									}

									Thread.Sleep(4000);
								}
							}

							// removing the updater App is not crucial, wait some reasonable amount and
							// break without trying other options and possibly exiting with an error.
							if (connected)
							{
								// retry a few times, sometimes not working right away
								bool uninstallFailed = true;
								// UninstallUpdaterIfPresent also returns true when no updater is
								// found, so a vanished app counts as removed; there are at most
								// three attempts, 5 s apart.
								for (int retries = 0; retries < 3; retries++)
								{
									if (UninstallUpdaterIfPresent())
									{
										Logger.Info("Uninstall Updater successfully", "Uninstall");
										uninstallFailed = false;
										break;
									}

									Logger.Warning("Retry uninstalling the updater app in 5 seconds...", "Uninstall");
									Thread.Sleep(5000);
								}

								// only fail installation for wrong update result if uninstall of updater
								// and its VtpControlServer sub-process was succesfull
								if(uninstallFailed)
								{
									Logger.Error("Abandon trying to uninstall the updater app and finish.", "Uninstall");
									// An earlier failure code is kept: an update that succeeded
									// becomes -5, while one that already returned -6 stays -6.
									if (!UpdateResult.Failed(result))
										result = -5;
								}
							}
							else
							{
								Logger.Error("Could not reconnect to control server to uninstall updater app", "Reconnect");
								// As with uninstalling, -3 replaces only a successful update
								// result.
								if (!UpdateResult.Failed(result))
									result = -3;
							}
						}
						else
						{
							Logger.Error("Updater App could not be installed!", "Install");
							result = -4;
						}
					}
					else
					{
						result = -11;
					}
				}
				else
				{
					Logger.Error("Could not connect to control server", "Connect");
					result = -3;
				}

				// Runs after every hidden-mode outcome and clears mConnectedToCs, so the next call
				// always reconnects.
				Disconnect();
			}
			else {
				// Non-hidden mode hands this Updater to UI code, which can call back into the
				// public methods.
				if(this.RemoteProcessId == 0) // if no remote process specified, simply show driver content view
				{
					result = UpdateContentLoader.Initialize(null, "'Device Name'", this);
				}
				else // use provided remote process to update
				{
					result = UpdateContentDialog.Initialize(this);
				}
			}


			// Signals the handler of the last update, if one was created; the cancel flag is then
			// reset so a cancel applies to one run only.
			if (mUpdateProgressHandler != null)
			{
				mUpdateProgressHandler.SignalFinish();
			}
			// if update is end, reset flag for next
			mClientCanceled = false;

			return result;
		}

		/// <summary>
		/// Builds IPv4 or USB connection info from ConnectionInfo, releases any earlier objects,
		/// and then creates the connection and the client in that order. Any other connection type
		/// leaves the info null and returns false. If creating the client fails, the connection and
		/// the info are released and mConnectedToCs stays unchanged.
		/// </summary>
		private bool Connect()
		{
			VtpResult result;
			IConnectionInfo connectionInfo = null;
			
			if (ConnectionInfo.mConnectionType == VUpdateConnectionType.IPv4)
			{
				INetworkConnectionInfo netInfo;
				result = ControlAPI.CreateIPConnectionInfo(out netInfo);
				if (!result.Succeeded)
				{
					Logger.Error($"CreateNetworkConnectionInfo failed: 0x{(int)result:x}", "Connect");
					return false;
				}

				netInfo.IpV4Address = ConnectionInfo.mIpV4Address;
				// port info is always filled on CS side, no update required except GetInstaableComponents instantiating a CsClient
				ConnectionInfo.mPort = netInfo.Port;
				connectionInfo = netInfo;
			}
			else if (ConnectionInfo.mConnectionType == VUpdateConnectionType.USB)
			{
				IUsbConnectionInfo usbInfo;
				result = ControlAPI.CreateUsbConnectionInfo(out usbInfo);
				if (!result.Succeeded)
				{
					Logger.Error($"CreateUsbConnectionInfo failed: 0x{(int)result:x}", "Connect");
					return false;
				}

				usbInfo.HwType = ConnectionInfo.mUsbHwType;
				usbInfo.HwIndex = ConnectionInfo.mUsbHwIndex;
				connectionInfo = usbInfo;
			}

			// Reached when the connection type is neither IPv4 nor USB.
			if (connectionInfo == null)
			{
				Logger.Error("Create IConnectionInfo failed", "Connect");
				return false;
			}

			// objects of an earlier connection are released before they are replaced
			if (mCsClient != null || mCsConnection != null)
				Disconnect();

			result = ControlAPI.CreateControlServiceConnection(connectionInfo, out mCsConnection);
			if (!result.Succeeded)
			{
				Logger.Error($"CreateControlServiceConnection failed: 0x{(int)result:x}", "Connect");
				connectionInfo.Release();
				return false;
			}

			// The client is created from the connection just stored in mCsConnection, so that
			// object must exist first.
			result = ControlAPI.CreateControlServiceClient(ref mCsConnection, out mCsClient);
			if (!result.Succeeded)
			{
				Logger.Error($"CreateControlServiceClient failed: 0x{(int)result:x}", "Connect");
				mCsConnection.Release();
				mCsConnection = null;
				connectionInfo.Release();
				return false;
			}

            Logger.Info("Device is connected!", "Connect");
            mConnectedToCs = true;
            return true;
		}

		private void Disconnect()
		{
			// Cleared first, so even with no objects to release, the next caller reconnects.
			mConnectedToCs = false;
			// the objects need to be released before the connection is closed
			if(mCsClient != null)
			{
				mCsClient.Release();
				mCsClient = null;
			}

			if(mCsConnection != null)
			{
				mCsConnection.Release();
				mCsConnection = null;
			}

            Logger.Info("Device is disconnected!", "Disconnect");
		}

		private bool IsStillConnectedWithCs()
		{
			string hostName;
			// GetHostName serves only as a liveness probe. StartUpdate calls this method only
			// after a successful connect, so mCsClient is set.
			VtpResult result = mCsClient.GetHostName(out hostName);
			if (result.Succeeded)
			{
				Logger.Info("ControlServer ist still connected", "IsStillConnectedWithCs");
				return true;
			}
			Logger.Info("ControlServer seems disconnected", "IsStillConnectedWithCs");
			return false;
		}

		private bool IsVtpUpdatePossible(bool isCustomUpdate)
		{
			// A full update always includes the control server; a custom one includes it only if a
			// selected component is named exactly "VTP Control Server".
			bool includesControlServer = true;
			
			// check if control server is part of update
			// otherwise vtp update should be fine
			if (isCustomUpdate)
			{
				includesControlServer = false;
				foreach (VUpdateComponent comp in mSelectedDrivers)
				{
					if (comp.mName == "VTP Control Server")
					{
						includesControlServer = true;
						break;
					}
				}
			}
			// path through update tool to new components
			// check if there is a control server in the driver path that wants to update the device
			// but is too old to update the original updater that is imnstalled already
			string updaterExePath = Path.Combine(VtpDriversPath, "x32", "VectorToolPlatform", "VtpControlServer", "ControlServer.exe");
			// This file is required even when the version check is skipped, because InstallUpdater
			// builds the updater from it.
			if(!File.Exists(updaterExePath))
			{
				Logger.Error("Updater App not found in path!", "IsVtpUpdatePossible");
				return false;
			}

			if (includesControlServer)
			{
				VtpResult result;
				Version deviceVtpVersion;
				Version releaseCandidateVersion;
				result = mCsClient.GetVtpVersionInformation(out deviceVtpVersion, out releaseCandidateVersion);
				if (!result.Succeeded)
				{
					Logger.Error($"Could not retrieve Vtp Version from device!", "IsVtpUpdatePossible");
					return false;
				}

				FileVersionInfo updateVersionInfo = FileVersionInfo.GetVersionInfo(updaterExePath);
				Version updateVtpVersion = new Version(updateVersionInfo.FileMajorPart, updateVersionInfo.FileMinorPart, updateVersionInfo.FileBuildPart, updateVersionInfo.FilePrivatePart);

				if (deviceVtpVersion > updateVtpVersion)
				{
					Logger.Error($"VTP downgrade from version {deviceVtpVersion} to version {updateVtpVersion} not possible!", "IsVtpUpdatePossible");
					return false;
				}

				Logger.Info($"VTP update from version {deviceVtpVersion} to version {updateVtpVersion} possible!", "IsVtpUpdatePossible");
			}
			return true;
		}

		private bool CopyAndRenameControlServer(string csExePath, string updaterExePath)
		{
			// if present, delete
			if (File.Exists(updaterExePath))
			{
				try
				{
					File.Delete(updaterExePath);
				}
				catch (Exception exc)
				{
					Logger.Error(exc, "CopyAndRenameControlServer");
				}
			}
			// copy from update exe path to local user application folder with updater naming
			try
			{
				// Returns false when the copy throws or the target does not exist afterwards.
				File.Copy(csExePath, updaterExePath, true);
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "CopyAndRenameControlServer");
				return false;
			}

			// check if file could be renamed
			if (!File.Exists(updaterExePath))
			{
				Logger.Error("Updater App not found in program data!", "CopyAndRenameControlServer");
				return false;
			}

			return true;
		}

		private int VtpUpdate()
		{
			// PrepareUpdate fills this handle through the ref parameter; the handle is released
			// before the method returns on every path after preparing.
			mUpdateClient = IntPtr.Zero;
			VtpResult result = (VtpResult)InternalUpdateAPI.PrepareUpdate(ref ConnectionInfo, VtpDriversPath, ref mUpdateClient);
			if (!result.Succeeded)
			{
				if (result.HRESULT == VTPCS_NOT_CONNECTED)
				{
					Logger.Error("Could not connect to updater app, check connection info", "Update");
					return -3;
				}
				else
				{
					Logger.Error("Could not prepare update, check connection info and vtpDriversPath", "Update");
					return -8;
				}
			}

			Logger.Info("Prepare update successfully", "Update");

			int updateStatus = 0;

			// A cancel that arrives before this check stops the updater app instead of starting
			// the update, and the status returned is 1.
			if (mClientCanceled)
			{
				Logger.Info("Client already canceled, abort", "Update");

				result = (VtpResult)InternalUpdateAPI.StopUpdaterApp(mUpdateClient);
				if (!result.Succeeded)
				{
					Logger.Error("Could not stop the updater app", "Update");
				}

				updateStatus = 1;
			}
			else
			{
				// A new handler per update, stored so CancelUpdate and the end of StartUpdate can
				// reach it.
				mUpdateProgressHandler = ProgressHandlerFactory.CreateProgressHandler(false);
				result = (VtpResult)InternalUpdateAPI.StartUpdate(mUpdateClient, mUpdateProgressHandler.UpdateCallback);
				if (!result.Succeeded)
				{
					Logger.Error("Could not start update", "Update");
					// -6 is returned when the update cannot be started; otherwise the wait returns
					// the callback's status, bounded by 3600000 ms (one hour).
					updateStatus = -6;
				}
				else
				{
					// wait for update to finish
					// three timeout longer than the SClient Callback timeout of 20 minutes
					updateStatus = mUpdateProgressHandler.Wait(3600000);
				}
			}

			InternalUpdateAPI.ReleaseUpdateClient(mUpdateClient);
			mUpdateClient = IntPtr.Zero;
			return updateStatus;
		}

		private int CustomUpdate()
		{
			mUpdateProgressHandler = ProgressHandlerFactory.CreateProgressHandler(false);

			// The count passed below matches the array length, since both come from the same list.
			VUpdateComponent[] selectedDriversArray = mSelectedDrivers.ToArray();

			VtpResult result = (VtpResult)InternalUpdateAPI.StartCustomDriverUpdate(mUpdateClient, ref ConnectionInfo, selectedDriversArray, (uint)mSelectedDrivers.Count, mUpdateProgressHandler.UpdateCallback);
			if (!result.Succeeded)
			{
				Logger.Error("Could not start update", "Update");
				InternalUpdateAPI.ReleaseUpdateClient(mUpdateClient);
				mUpdateClient = IntPtr.Zero;
				return -6;
			}

			// wait for update to finish
			// three timeout longer than the SClient Callback timeout of 20 minutes
			int updateResult = mUpdateProgressHandler.Wait(3600000);

			InternalUpdateAPI.ReleaseUpdateClient(mUpdateClient);
			mUpdateClient = IntPtr.Zero;
			return updateResult;
		}

		private bool InstallUpdater()
		{
			// The return value is ignored; any updater left on the device is removed before a
			// fresh installation.
			UninstallUpdaterIfPresent();

			string updaterExePath = Path.Combine(VtpDriversPath, "x32", "VectorToolPlatform", "VtpControlServer", "ControlServer.exe");
			string updaterDllPath = Path.Combine(VtpDriversPath, "x32", "VectorToolPlatform", "VtpControlServer", "ControlServiceInstaller.dll");

			// user provided driver path / vDriverSetup tempdir does not have control server
			if (!File.Exists(updaterExePath))
			{
				Logger.Error("Updater App not found in path!", "Install");
				return false;
			}

			VtpApplicationSetupInfo setupInfo = new VtpApplicationSetupInfo();
			setupInfo.SetApplicationId("VtpUpdater");
			setupInfo.SetDisplayName("VTP Updater");
			setupInfo.SetInstallationFolder("VtpUpdater");

			// The registered executable is started on request with the --update argument.
			VAppExecutableStartConfiguration updateStartConfig = new VAppExecutableStartConfiguration(VAutostartMode.OnRequest, "--update", 0);
			VAppExecutableInformation updateExecutableInformation = new VAppExecutableInformation("VtpUpdater", "VtpUpdater.exe", updateStartConfig);
			setupInfo.AddExecutable(updateExecutableInformation);

			setupInfo.SetAppInstallPartition(VInstallationPartition.ProgramData);
			FileVersionInfo updateVersionInfo = FileVersionInfo.GetVersionInfo(updaterExePath);
			// The application version is the file version of ControlServer.exe from the drivers
			// path.
			setupInfo.SetApplicationVersion(new Version(updateVersionInfo.FileMajorPart, updateVersionInfo.FileMinorPart, updateVersionInfo.FileBuildPart, updateVersionInfo.FilePrivatePart));

			string updaterCopyExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vector", "VectorToolPlatform", "VtpUpdater.exe");
			// The control server is copied under the executable name registered above, first to
			// the common application data folder and then to the temp folder; -4 results upstream
			// if both copies fail.
			if (!CopyAndRenameControlServer(updaterExePath, updaterCopyExePath))
			{
				// old copy path in temp folder
				updaterCopyExePath = Path.Combine(Path.GetTempPath(), "VtpUpdater.exe");
				if(!CopyAndRenameControlServer(updaterExePath, updaterCopyExePath))
				{
					Logger.Error("Could not copy control server, installing updater not possible", "InstallUpdater");
					return false;
				}
			}

			setupInfo.AddSourceFile(updaterCopyExePath);
			setupInfo.AddSourceFile(updaterDllPath);

			ProgressHandler installProgressHandler = ProgressHandlerFactory.CreateProgressHandler(false);

			// The callback reports into installProgressHandler, and the Wait below collects its
			// result.
			VtpResult result = mCsClient.StartInstallAplication(setupInfo, installProgressHandler.AppInstallProgressHandler);
			if (!result.Succeeded)
			{
				Logger.Error("StartInstallApplication failed!", "InstallUpdater");
				return false;
			}

			// to know if the control server got upgraded to verson >= 2.4.0, in which case the additional
			// installed process must be started manually
			Version deviceVtpVersion;
			Version releaseCandidateVersion;
			result = mCsClient.GetVtpVersionInformation(out deviceVtpVersion, out releaseCandidateVersion);
			if (!result.Succeeded)
			{
				Logger.Error($"Could not retrieve Vtp Version from device!", "InstallUpdater");
				return false;
			}

			// 300000 ms is five minutes; the local copy is deleted whatever the outcome of the
			// installation.
			int installResult = installProgressHandler.Wait(300000);

			// remove copied exe from local installation dir
			try
			{
				File.Delete(updaterCopyExePath);
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "Install");
			}

			bool installSuccessful = UpdateResult.Succeeded(installResult);
			if (installSuccessful)
			{
				// device vtp versions below 2.4.0 do not support dependend start of process
				// device must be started manually
				if (deviceVtpVersion.Major < 2 || (deviceVtpVersion.Major == 2 && deviceVtpVersion.Minor < 4))
				{
					bool updaterStarted = false;
					int retryStartUpdater = 0;
					// Up to four start attempts with 500 ms after each, including a successful
					// one. A device at 2.3.x enters this loop, 2.4.0 skips it. Success is decided
					// by IsRunning only, and the installation still counts as successful after
					// four failed attempts.
					while (!updaterStarted && retryStartUpdater < 4)
					{
						IVtpApplication updater;
						result = mCsClient.GetApplicationById("VtpUpdater", out updater);
						if (result.Succeeded)
						{
							VAppProcessInformation updaterInfo;
							result = updater.Start("VtpUpdater", null, out updaterInfo);
							if (updaterInfo.IsRunning)
							{
								updaterStarted = true;
							}
							else
							{
								Logger.Error("Updater App had to be started manually, but it is not running yet", "InstallUpdater");
							}
						}

						Thread.Sleep(500);
						retryStartUpdater++;
					}
				}

				// install succesful, so it will still be installed accordingly
				mUpdaterOfCurrentDriverPathInstalled = true;

				// install still runs some internal operations after succesfull return, prevent file access exception
				// in immediately following unistall command
				Thread.Sleep(4000);
			}

			return installSuccessful;
		}

		/// <summary>
		/// Returns true when no application with the id "VtpUpdater" exists. Otherwise it stops its
		/// processes (a failure there is only a warning), uninstalls it and waits up to five
		/// minutes. The installed flag is cleared only when the uninstall succeeds.
		/// </summary>
		private bool UninstallUpdaterIfPresent()
		{
			VtpResult result;
			IVtpApplication updater;
			result = mCsClient.GetApplicationById("VtpUpdater", out updater);

			if (result.Succeeded)
			{
				Logger.Info("Cleaning up UpdaterApp...", "Uninstall");
				result = updater.StopAll();
				if (!result.Succeeded)
				{
					Logger.Warning($"Could not stop UpdaterApp: 0x{(int)result:x}", "Uninstall");
				}

				ProgressHandler uninstallProgressHandler = ProgressHandlerFactory.CreateProgressHandler(true);
				updater.StartRemoteUninstall(uninstallProgressHandler.AppInstallProgressHandler);

				int uninstallResult = uninstallProgressHandler.Wait(300000);
				if (UpdateResult.Succeeded(uninstallResult))
				{
					Logger.Info("Uninstallation of the UpdaterApp succeeded.", "Uninstall");
					mUpdaterOfCurrentDriverPathInstalled = false;
				}
				else
				{
					Logger.Error("Could not uninstall UpdaterApp. It is possibly still running.", "Uninstall");
				}
				return UpdateResult.Succeeded(uninstallResult);
			}
			return true;
		}

		/// <summary>
		/// Both ClientUpdateTool.exe and ControlServer.exe must exist, otherwise -12 results. A
		/// control server file version below 2.6 yields -13: 2.5.9 fails, while 2.6.0 and 3.0 pass.
		/// On success errorCode is 0.
		/// </summary>
		private bool IsDriverPathValid(string driverPath, out int errorCode)
		{
			errorCode = 0;

			 string updateClientPath = Path.Combine(driverPath, "VtpUpdate", "ClientUpdateTool.exe");
			if (!File.Exists(updateClientPath))
			{
				Logger.Error($"No ClientUpdateTool.exe in driver path", "IsDriverPathValid");
				errorCode = -12;
				return false;
			}
			string controlServerInDriverPath = Path.Combine(driverPath, "x32", "VectorToolPlatform", "VtpControlServer", "ControlServer.exe");
			if (!File.Exists(controlServerInDriverPath))
			{
				Logger.Error($"No ControlServer.exe in driver path, cant install updater", "IsDriverPathValid");
				errorCode = -12;
				return false;
			}

			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(controlServerInDriverPath);
			// releases before 2.6 are not able to install an updater application, because control server for start/stop is broken
			if (versionInfo.FileMajorPart < 2 || (versionInfo.FileMajorPart == 2 && versionInfo.FileMinorPart < 6))
			{
				Logger.Error("ControlServer.exe in driver path is too old to update as updater app", "IsDriverPathValid");
				errorCode = -13;
				return false;
			}

			return true;
		}
	}
}
