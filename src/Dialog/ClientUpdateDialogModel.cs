/*
 * Backs the host-side update window. It exposes Install, Cancel and Browse commands and bindable
 * status properties, and passes install and cancel requests to an IUpdateContentDialog. Busy,
 * SelectedCount and ContentDialog decide when Install is enabled, so each of their setters
 * re-queries that command. Changing the installation source path resets the selection and reloads
 * update content, and closes the window if loading fails. DialogWindow must be set before
 * ContentDialog or InstallationSourcePath is assigned, because both setters use it.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ClientUpdateTool.Dialog {
	public class ClientUpdateDialogModel : INotifyPropertyChanged {
		#region PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		void RaisePropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region Idle
		/// <summary>
		/// Raised each time Busy is set to false. Install uses it as a signal that the installation
		/// it started has finished.
		/// </summary>
		event Action Idle;
		void RaiseIdle() {
			Idle?.Invoke();
		}
		#endregion

		IUpdateContentDialog mContentDialog;
		bool mBusy;
		int mSelectedCount;
		string mDeviceName;
		string mInstallationSourcePath;
		string mDialogStatusText;
		double mDialogStatusProgress;
		FrameworkElement mUpdateContent;

		public Window DialogWindow { get; set; }
		public IUpdateContentDialog ContentDialog {
			get => mContentDialog;
			set {
				mContentDialog = value;
				RaisePropertyChanged("ContentDialog");

				// Re-fits the window height to the newly attached content, so DialogWindow must
				// already exist here.
				DialogWindow.SizeToContent = SizeToContent.Height;
				InstallCommand.RaiseCanExecuteChanged();
				CancelCommand.RaiseCanExecuteChanged();
			}
		}
		internal Updater Updater { get; set; }

		#region Commands

		public RelayCommand InstallCommand { get; }
		public RelayCommand CancelCommand { get; }
		public RelayCommand BrowseInstallFolderCommand { get; }

		public ClientUpdateDialogModel() {
			// Install stays disabled until content is attached, nothing is running and at least
			// one component is selected.
			InstallCommand = new RelayCommand(Install, _ => ContentDialog != null && NotBusy && SelectedCount > 0);
			CancelCommand = new RelayCommand(Cancel, _ => ContentDialog != null);
			BrowseInstallFolderCommand = new RelayCommand(BrowseInstallFolder);
		}

		void Install() {
			ContentDialog.GenericCommand(CommandCode.Install, null, out object result);
			// Closes the window the next time Busy is set to false. OnInstallFinished unsubscribes
			// itself, so the handler runs once per install.
			Idle += OnInstallFinished;
		}

		void OnInstallFinished() {
			Idle -= OnInstallFinished;
			DialogWindow.Close();
		}

		void Cancel() {
			// The content dialog answers Ok only when nothing is running. While busy it starts
			// cancellation and returns Canceled, so the window stays open.
			if (ContentDialog.GenericCommand(CommandCode.Cancel, null, out object output) == CommandResult.Ok) {
				DialogWindow.Close();
			}
		}

		void BrowseInstallFolder() {
			var browser = new FolderBrowser();
			browser.DirectoryPath = InstallationSourcePath;
			browser.ShowDialog(DialogWindow);
			// Writing the path back reloads content only if it differs after trimming.
			InstallationSourcePath = browser.DirectoryPath;
		}
		#endregion

		public bool NotBusy => !mBusy;
		public bool Busy {
			get => mBusy;
			set {
				mBusy = value;

				// There is no equality check, so every assignment of false raises Idle. The Idle
				// handlers run before the command and bindings are refreshed.
				if (!mBusy) {
					RaiseIdle();
				}

				InstallCommand.RaiseCanExecuteChanged();
				RaisePropertyChanged("Busy");
				RaisePropertyChanged("NotBusy");
			}
		}
		public int SelectedCount {
			get => mSelectedCount;
			set {
				if (mSelectedCount != value) {
					mSelectedCount = value;

					InstallCommand.RaiseCanExecuteChanged();
					RaisePropertyChanged("SelectedCount");
				}
			}
		}
		public string DeviceName {
			get => mDeviceName;
			set {
				mDeviceName = value;
				// DialogInfoText is formatted from DeviceName, so the derived property is the one
				// announced.
				RaisePropertyChanged("DialogInfoText");
			}
		}
		public string DialogInfoText => string.Format(Properties.Resources.UpdateDialogInfoText, DeviceName);
		public string InstallationSourcePath {
			get => mInstallationSourcePath;
			set {
				// Strips slashes, backslashes and spaces from both ends, so " C:\Updates\ "
				// becomes "C:\Updates" and compares equal to a previously set "C:\Updates".
				value = value?.Trim(new char[] { '/', '\\', ' ' });
				if (mInstallationSourcePath != value) {
					mInstallationSourcePath = value;
					RaisePropertyChanged("InstallationSourcePath");
					// The selection count belongs to the old content, so it is reset before the
					// new content is loaded.
					SelectedCount = 0;

					UpdateContentLoader.Instance.LoadUpdateContent(this);
					// Any load result other than UP_GENERAL_OK ends the dialog.
					if (UpdateContentLoader.Instance.UpdateResult != UpdateErrorCode.UP_GENERAL_OK) {
						DialogWindow.Close();
					}
				}
			}
		}
		public string DialogStatusText {
			get => mDialogStatusText;
			set {
				mDialogStatusText = value;
				RaisePropertyChanged("DialogStatusText");
			}
		}
		public double DialogStatusProgress {
			get => mDialogStatusProgress;
			set {
				mDialogStatusProgress = value;
				RaisePropertyChanged("DialogStatusProgress");
			}
		}
		public FrameworkElement UpdateContent {
			get => mUpdateContent;
			set {
				mUpdateContent = value;
				RaisePropertyChanged("UpdateContent");
			}
		}
	}
}
