/*
 * Runs the update component list in its own WPF application and shows it inside a host process's
 * window. Initialize builds the control, announces it to the host over an IPC remoting channel,
 * then blocks in Application.Run until Terminate shuts the application down. Terminate runs on
 * request or when the host process exits. The host drives the control through GenericCommand calls
 * relayed by UpdateContentDialogLink, and model events are sent back to the host through the
 * HostDialog proxy. Work arriving on remoting or process threads is moved onto the UI thread by
 * Dispatch.
 */
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;

namespace ClientUpdateTool.Dialog {
	/// <summary>
	/// Remotable proxy handed to the host. Each call goes to the static Instance, so Instance must
	/// be set before the host calls in.
	/// </summary>
	internal class UpdateContentDialogLink : MarshalByRefObject, IUpdateContentDialog {

		public INativeHandleContract GetDialogContent() {
			return UpdateContentDialog.Instance.GetDialogContent();
		}

		public CommandResult GenericCommand(CommandCode command, object parameters, out object result) {
			return UpdateContentDialog.Instance.GenericCommand(command, parameters, out result);
		}

		public void Terminate() {
			UpdateContentDialog.Instance.Terminate();
		}

		/// <summary>
		/// A null lease keeps the remoted object alive for the life of the process instead of
		/// letting its remoting lease expire.
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}
	}

	public partial class UpdateContentDialog : UserControl, IUpdateContentDialog {

		public static UpdateContentDialog Instance { get; set; }

		IUpdateContentLoader HostDialog { get; set; }

		#region AddInView

		INativeHandleContract NativeHandleContract { get; }
		Process Host { get; }
		Window ParentWindow { get; set; }

		static Application Application { get; set; }
		#endregion

		UpdateContentDialogModel Model { get; }

		/// <summary>
		/// Don't execute any other logic than creating a window
		/// in the main ui thread of this application.
		/// Otherwise the accelerator instantiation (in client)
		/// could time out.
		/// </summary>
		/// <param name="updater">the client managed reference</param>
		/// <returns></returns>
		internal static int Initialize(Updater updater) {
			// Application.Run blocks until Terminate calls Shutdown, so registration has to happen
			// before it, and 0 is returned only after the dialog has closed.
			Application = new Application();
			Instance = new UpdateContentDialog(updater);
            Instance.RegisterDialog();
            Application.Run();
			return 0;
		}

		internal UpdateContentDialog(Updater updater) {
			InitializeComponent();
			// create view
			var collectionView = (CollectionView)CollectionViewSource.GetDefaultView(ItemSelection.ItemsSource);
			var groupDescription = new PropertyGroupDescription("Group");
			collectionView.GroupDescriptions.Add(groupDescription);
			collectionView.SortDescriptions.Add(new SortDescription("Group", ListSortDirection.Ascending));
			collectionView.SortDescriptions.Add(new SortDescription("Device", ListSortDirection.Ascending));

			// wrap dialog for remote process
			NativeHandleContract = new NativeHandleContract(FrameworkElementAdapters.ViewToContractAdapter(this));

			// monitor host process
			Host = Process.GetProcessById(updater.RemoteProcessId);
			// When the host process exits, this process shuts itself down.
			if (Host != null) {
				Host.EnableRaisingEvents = true;
				Host.Exited += (o, e) => Terminate();
			}

			// Model events are hooked only when the XAML data context is the expected model.
			// Otherwise Model stays null, which GenericCommand and Terminate check for.
			if (DataContext is UpdateContentDialogModel m) {
				Model = m;
				Model.Updater = updater;
				AttachModelHandlers();
			}

			// open channel for the host process
			string portName = $"VtpUpdate:{Process.GetCurrentProcess().Id}";
			var serverProvider = new BinaryServerFormatterSinkProvider() { TypeFilterLevel = TypeFilterLevel.Full };
			var clientProvider = new BinaryClientFormatterSinkProvider();
			// The channel listens on a port named after this process's id, matching how
			// RegisterDialog builds the host's address, and authorizedGroup limits connections to
			// the current account.
			var properties = new Hashtable() { ["portName"] = portName, ["authorizedGroup"] = UpdateContentLoader.GetCurrentAccountName() };
			var channel = new IpcChannel(properties, clientProvider, serverProvider);
			ChannelServices.RegisterChannel(channel, false);
		}

		public void Dispatch(Action action) {
			// Runs inline on the UI thread. From other threads the action is queued and the caller
			// returns before it runs.
			if (Dispatcher.CheckAccess()) {
				action();
			} else {
				Dispatcher.BeginInvoke(action, new object[0]);
			}
		}

		void AttachModelHandlers() {
			Model.LayoutChanged += OnLayoutChanged;
			Model.ProgressChanged += OnProgressChanged;
			Model.StatusChanged += OnStatusChanged;
			Model.BusyChanged += OnBusyChanged;
			Model.SelectedCountChanged += OnSelectedCountChanged;
			Model.UpdateComponentsLoaded += OnUpdateComponentsLoaded;
			Model.ShowUpdateResult += OnShowUpdateResult;
		}

		void DetachModelHandlers() {
			Model.LayoutChanged -= OnLayoutChanged;
			Model.ProgressChanged -= OnProgressChanged;
			Model.StatusChanged -= OnStatusChanged;
			Model.BusyChanged -= OnBusyChanged;
			Model.SelectedCountChanged -= OnSelectedCountChanged;
			Model.UpdateComponentsLoaded -= OnUpdateComponentsLoaded;
			Model.ShowUpdateResult -= OnShowUpdateResult;
		}

		/// <summary>
		/// Registers this dialog on the host process.
		/// </summary>
		void RegisterDialog() {
			// register dialog in host
			HostDialog = (IUpdateContentLoader)Activator.GetObject(typeof(IUpdateContentLoader), $"ipc://VtpUpdate:{Host.Id}/UpdateContentLoaderLink");
			// Relies on the channel registered in the constructor, through which the host calls
			// back into the link.
			HostDialog.RegisterContentDialog(new UpdateContentDialogLink());
		}

		void SetParentHandle(INativeHandleContract handleContract) {
			Dispatch(() => {
				// empty parent window serves as adapter
				ParentWindow = new Window();
				// An invisible Window owned by the host's native handle gives message boxes an
				// owner over the host's window.
				var handleAdapter = new WindowInteropHelper(ParentWindow);
				handleAdapter.Owner = handleContract.GetHandle();
			});
		}

		#region UpdateContentDialog
		public INativeHandleContract GetDialogContent() {
			return NativeHandleContract;
		}

		public CommandResult GenericCommand(CommandCode command, object parameters, out object result) {
			result = null;

			switch (command) {
				case CommandCode.Install:
					// Install is queued onto the UI thread, so the host gets Ok before the work
					// starts.
					Dispatch(() => {
						Model?.InstallSelectedComponents();
					});
					return CommandResult.Ok;
				case CommandCode.Cancel:
					if (Model == null) return CommandResult.Failed;
					// Ok while nothing runs lets the host close at once. Otherwise cancellation is
					// queued and Canceled is returned.
					if (Model.NotBusy) return CommandResult.Ok;

					Dispatch(() => Model.CancelCurrentTask());

					return CommandResult.Canceled;
				case CommandCode.SetWindowHandle:
					Dispatch(() => SetParentHandle(parameters as INativeHandleContract));
					return CommandResult.Ok;
				default:
					break;
			}
			// Any other code, including SizeToContent, Progress and Status, yields NotImplemented.
			return CommandResult.NotImplemented;
		}
		#endregion

		void OnLayoutChanged(object sender, EventArgs args) {
			Dispatch(() => {
				// Works once per call: the handler is attached before measuring and removes itself
				// on the first size change, so only the height after a layout change is sent to
				// the host.
				SizeChanged += OnSizeChanged;
				Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			});
		}

		void OnSizeChanged(object sender, SizeChangedEventArgs e) {
			Dispatch(() => {
				SizeChanged -= OnSizeChanged;
				HostDialog.GenericCommand(CommandCode.SizeToContent, e.NewSize.Height, out object result);
			});
		}

		void OnProgressChanged(ushort progress) {
			Dispatch(() => {
				// The host receives a double, so the ushort progress is widened.
				HostDialog.GenericCommand(CommandCode.Progress, (double)progress, out object result);
			});
		}

		void OnStatusChanged(string status) {
			Dispatch(() => {
				HostDialog.GenericCommand(CommandCode.Status, status, out object result);
			});
		}

		void OnBusyChanged(bool busy) {
			Dispatch(() => {
				HostDialog.GenericCommand(CommandCode.SetBusy, busy, out object result);
			});
		}

		void OnSelectedCountChanged(int selectedCount) {
			Dispatch(() => {
				HostDialog.GenericCommand(CommandCode.SelectedCount, selectedCount, out object result);
			});
		}

		void OnUpdateComponentsLoaded(ref List<VUpdateComponent> components) {
			// only components supported by the update controller are returned
			var removedComponents = new List<VUpdateComponent>();
			foreach (var component in components) {
				// The host checks support against the full four-part version, including patch
				// level.
				Version v = new Version(component.mNewVersion.mMajor, component.mNewVersion.mMinor, component.mNewVersion.mBuild, component.mNewVersion.mPatchlevel);
				if (!HostDialog.IsComponentSupported(component.mName, v)) {
					removedComponents.Add(component);
				}
			}

			// Removal happens in a second pass because changing a List while enumerating it throws
			// InvalidOperationException.
			foreach (var component in removedComponents) {
				components.Remove(component);
			}
		}

		void OnShowUpdateResult(VUpdateStep updateStep, int updateStatus) {
			// ParentWindow is the adapter window created on SetWindowHandle, so the box appears
			// over the host's window.
			MessageBox.Show(ParentWindow, UpdateResult.ToMessage(updateStatus), Properties.Resources.ClientUpdateDialogTitle, MessageBoxButton.OK, UpdateResult.ToSeverity(updateStatus));
		}

		public void Terminate() {
			// Handlers are detached and the application shut down on the UI thread. Shutdown lets
			// Application.Run in Initialize return.
			Dispatch(() => {
				if (Model != null) {
					DetachModelHandlers();
				}
				Application.Shutdown(0);
			});
		}
	}
}
