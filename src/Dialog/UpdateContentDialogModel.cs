/*
 * Drives an update dialog: it loads the installable components, wraps each as a selectable entry,
 * keeps a count of the selected ones, and installs the selected set. The constructor queues the
 * load on the creating thread's dispatcher. Updater must be set before that queued call runs, or
 * the load does nothing. Each job runs as a single background task through StartAsyncTask, which
 * stores it in CurrentTask. Completions and handler reports return to the dispatcher through
 * Dispatch, and the same token source feeds both the task and the progress handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ClientUpdateTool.Properties;

namespace ClientUpdateTool.Dialog
{
	internal class UpdateContentDialogModel : ModelObjectBase, IProgressHandlerFactory
	{
		public event EventHandler LayoutChanged;

		private void RaiseLayoutChanged()
		{
			if ( LayoutChanged == null ) return;
			LayoutChanged( this, EventArgs.Empty );
		}

		public event ProgressChangedEventHandler ProgressChanged;

		private void RaiseProgressChanged( ushort progress )
		{
			if ( ProgressChanged == null ) return;
			ProgressChanged( progress );
		}

		public event StatusChangedEventHandler StatusChanged;

		private void RaiseStatusChanged( string status )
		{
			if ( StatusChanged == null ) return;
			StatusChanged( status );
		}

		public event BusyChangedEventHandler BusyChanged;

		private void RaiseBusyChanged( bool busy )
		{
			if ( BusyChanged == null ) return;
			BusyChanged( busy );
		}

		public event SelectedCountChangedEventHandler SelectedCountChanged;

		private void RaiseSelectedCountChanged( int selectedCount )
		{
			if ( SelectedCountChanged == null ) return;
			SelectedCountChanged( selectedCount );
		}

		public event UpdateComponentsLoadedEventHandler UpdateComponentsLoaded;

		/// <summary>
		/// The list goes to handlers by ref, so a handler may change or replace it, and the list
		/// they leave is the one that gets wrapped into entries.
		/// </summary>
		private void RaiseUpdateComponentsLoaded( ref List<VUpdateComponent> components )
		{
			if ( UpdateComponentsLoaded == null ) return;
			UpdateComponentsLoaded( ref components );
		}

		public event ShowUpdateResultEventHandler ShowUpdateResult;

		private void RaiseShowUpdateResult( VUpdateStep updateStep, int updateStatus )
		{
			if ( ShowUpdateResult == null ) return;
			ShowUpdateResult( updateStep, updateStatus );
		}

		internal Updater Updater { get; set; }

		internal Dispatcher Dispatcher { get; }

		public ObservableCollection<UpdateComponent> UpdateComponentCollection { get; }

		private int mSelectedUpdateComponentCount;

		public int SelectedUpdateComponentCount
		{
			get => mSelectedUpdateComponentCount;
			set
			{
				// An equal value returns early, so no hint change or count event is raised.
				if ( mSelectedUpdateComponentCount == value ) return;
				mSelectedUpdateComponentCount = value;
				// ItemSelectionHint is computed from the count, so its change is announced here
				// rather than by its own setter.
				RaisePropertyChanged( "ItemSelectionHint" );
				RaiseSelectedCountChanged( mSelectedUpdateComponentCount );
			}
		}

		public string ItemSelectionHint => string.Format( Properties.Resources.ItemSelectionHint, SelectedUpdateComponentCount );

		/// <summary>
		/// A task that faulted or was canceled counts as completed, so it also reads as not busy.
		/// </summary>
		public bool NotBusy => CurrentTask == null || CurrentTask.IsCompleted;

		private Task mCurrentTask;

		private Task CurrentTask
		{
			get => mCurrentTask;
			set
			{
				// Replacing a held task first blocks until it finishes. It then drops the token
				// source, so the next read of CancellationTokenSource creates a new one.
				if ( mCurrentTask != null )
				{
					mCurrentTask.Wait();
					mCurrentTask.Dispose();
					CancellationTokenSource = null;
				}
				mCurrentTask = value;
				RaisePropertyChanged( "NotBusy" );
				RaiseBusyChanged( !NotBusy );
			}
		}

		private CancellationTokenSource mCancellationTokenSource;

		private CancellationTokenSource CancellationTokenSource
		{
			// The source is created lazily on first read, including reads from CancelCurrentTask
			// or CreateProgressHandler.
			get => mCancellationTokenSource ?? (mCancellationTokenSource = new CancellationTokenSource());
			set
			{
				mCancellationTokenSource?.Dispose();
				mCancellationTokenSource = value;
			}
		}

		private bool mExpandItemSelection;

		public bool ExpandItemSelection
		{
			get => mExpandItemSelection;
			set
			{
				if ( mExpandItemSelection == value ) return;
				mExpandItemSelection = value;
				RaiseLayoutChanged();
				RaisePropertyChanged( "ExpandItemSelection" );
			}
		}

		/// <summary>
		/// Maps each step to its status text. The ERROR_OCCURRED text also serves as a format
		/// string taking the step and the status.
		/// </summary>
		private Dictionary<VUpdateStep, string> UpdateStepMapping { get; }
		private VUpdateStep LastUpdateStep { get; set; }
		private int LastUpdateStatus { get; set; }

		public UpdateContentDialogModel()
		{
			UpdateComponentCollection = new ObservableCollection<UpdateComponent>();
			UpdateStepMapping = new Dictionary<VUpdateStep, string>
			{
				{ VUpdateStep.WAIT_FOR_UPDATE, Properties.Resources.StatusTextInstallWaitForUpdate },
				{ VUpdateStep.VALIDATING_UPDATE, Properties.Resources.StatusTextInstallValidatingUpdate },
				{ VUpdateStep.FILE_TRANSFER, Properties.Resources.StatusTextInstallFileTransfer },
				{ VUpdateStep.UPDATE, Properties.Resources.StatusTextInstallUpdate },
				{ VUpdateStep.UPDATE_CONTROL_SERVER, Properties.Resources.StatusTextInstallUpdateControlServer },
				{ VUpdateStep.UPDATE_DRIVERS, Properties.Resources.StatusTextInstallUpdateDrivers },
				{ VUpdateStep.UPDATE_ERT, Properties.Resources.StatusTextInstallUpdateErt },
				{ VUpdateStep.SYSTEM_UPDATE, Properties.Resources.StatusTextInstallSystemUpdate },
				{ VUpdateStep.REBOOTING, Properties.Resources.StatusTextInstallRebooting },
				{ VUpdateStep.DONE, Properties.Resources.StatusTextInstallDone },
				{ VUpdateStep.ERROR_OCCURRED, Properties.Resources.StatusTextInstallErrorOccured },
			};
			// The dispatcher of the constructing thread. Input priority runs the load only after
			// the current dispatcher work, which gives the caller time to set Updater.
			Dispatcher = Dispatcher.CurrentDispatcher;
			Dispatcher.BeginInvoke( (Action)LoadUpdateComponents, DispatcherPriority.Input );
		}

		public void Dispatch( Action action )
		{
			// On the dispatcher thread the action runs at once. From other threads it is queued
			// without waiting.
			if ( Dispatcher.CheckAccess() )
			{
				action();
				return;
			}
			Dispatcher.BeginInvoke( action );
		}

		private void OnComponentSelectionChanged( UpdateComponent sender )
		{
			// Only components in this one group share their selection: every entry with the same
			// Group takes the sender's Selected value. A null sender skips this and only recounts.
			if ( sender != null && sender.Group.Equals( "Vector Tool Platform" ) )
			{
				foreach ( var component in UpdateComponentCollection.Where( c => sender.Group.Equals( c.Group ) ) )
				{
					component.SelectedInternal = sender.Selected;
				}
			}
			SelectedUpdateComponentCount = UpdateComponentCollection.Count( i => i.Selected );
			// Idle only, so the selection text does not replace status messages from a running
			// task.
			if ( NotBusy )
			{
				RaiseStatusChanged( SelectedUpdateComponentCount == 0 ? Properties.Resources.ItemSelectionStatusNoSelection : string.Empty );
			}
		}

		private void OnUpdateStatusChanged( VUpdateStep updateStep, int status )
		{
			Dispatch( () =>
			{
				LastUpdateStep = updateStep;
				LastUpdateStatus = status;
				// A negative status, the ERROR_OCCURRED step, or an unmapped step all give the
				// error text. For example, FILE_TRANSFER with status -3 formats that text with
				// FILE_TRANSFER and -3.
				if ( !( status >= 0 && updateStep != VUpdateStep.ERROR_OCCURRED ) ||
					 !UpdateStepMapping.TryGetValue( updateStep, out string statusText ) )
				{
					statusText = string.Format( UpdateStepMapping[VUpdateStep.ERROR_OCCURRED], updateStep, status );
				}
				RaiseStatusChanged( statusText );
			} );
		}

		public ProgressHandler CreateProgressHandler( bool forUninstallation )
		{
			// Each handler shares the current token source and reports progress and steps back
			// into this model.
			return new DialogProgressHandler( CancellationTokenSource, RaiseProgressChanged, OnUpdateStatusChanged, forUninstallation );
		}

		/// <summary>
		/// The completion runs on the dispatcher after the action; clearing CurrentTask there
		/// reports not busy and resets progress to zero, unless a newer task has replaced it. An
		/// action that throws is logged and its message shown in place of the completion. The token
		/// is only checked before the task starts, so a task that has begun is not stopped by
		/// StartNew itself.
		/// </summary>
		private void StartAsyncTask( Action action, Action completion )
		{
			CurrentTask = Task.Factory.StartNew( () =>
			{
				try
				{
					action();
				}
				catch ( Exception e )
				{
					Logger.Error( e, "StartAsyncTask" );
					completion = () => RaiseStatusChanged( e.Message );
				}
				// The id is read inside the running task. The queued completion compares it with
				// CurrentTask, so it clears only its own task.
				int? taskId = Task.CurrentId;
				Dispatch( () =>
				{
					completion();
					if ( CurrentTask?.Id == taskId )
					{
						CurrentTask = null;
						RaiseProgressChanged( 0 );
					}
				} );
			}, CancellationTokenSource.Token );
		}

		private void LoadUpdateComponents()
		{
			// Without an Updater the load ends silently, and the status stays as it was.
			if (Updater == null) return;
			// Registers this model so the updater obtains its progress handlers from
			// CreateProgressHandler.
			Updater.ProgressHandlerFactory = this;
			var components = new List<VUpdateComponent>();
			RaiseStatusChanged( Properties.Resources.StatusTextLoadInstallationPackage );
			// Written by the worker and read by the completion, which runs on the dispatcher after
			// the action returns.
			int result = 0;
			StartAsyncTask( () =>
			{
				result = Updater.GetInstallableComponents(Updater.ConnectionInfo, Updater.VtpDriversPath, ref components );
			}, () =>
			{
				// Read before CurrentTask is cleared, so this is still the source used by this
				// run. When cancellation was requested, nothing is added, but the result check
				// below still runs.
				if ( CancellationTokenSource.IsCancellationRequested )
				{
					RaiseStatusChanged( Properties.Resources.StatusTextLoadInstallationPackageCanceled );
				}
				else
				{
					RaiseUpdateComponentsLoaded( ref components );
					foreach ( var component in components )
					{
						UpdateComponentCollection.Add( new UpdateComponent( component, OnComponentSelectionChanged ) );
					}
					// Init runs only after every entry is in the collection.
					foreach ( var component in UpdateComponentCollection )
					{
						component.Init();
					}
					// A null sender sets the initial count and status without propagating any
					// group selection.
					OnComponentSelectionChanged( null );
				}
				if ( UpdateResult.Failed( result ) )
				{
					// The codes -12 and -13 select dedicated resource messages. Any other failure
					// is shown with UpdateResult's text for the code.
					if ( result == -12 )
					{
						RaiseStatusChanged( Properties.Resources.StatusTextInvalidDriverCD );
					}
					else if ( result == -13 )
					{
						RaiseStatusChanged( Properties.Resources.StatusTextDriverCDTooOld );
					}
					else
					{
						RaiseStatusChanged( $"Error {UpdateResult.ToString( result )} received" );
					}
				}
			} );
		}

		public void InstallSelectedComponents()
		{
			if ( Updater == null ) return;
			Updater.ProgressHandlerFactory = this;
			Updater.RunHidden = true;
			// The selection is copied here on the dispatcher thread, so the worker never reads the
			// observable collection.
			var components = new List<VUpdateComponent>(
				UpdateComponentCollection.Where( c => c.Selected ).Select( c => c.VUpdateComponent ) );
			RaiseStatusChanged( Properties.Resources.StatusTextInstallingSelectedItems );
			int result = 0;
			StartAsyncTask( () =>
			{
				result = Updater.StartCustomUpdate(Updater.ConnectionInfo, components );
			}, () =>
			{
				// The final return value overwrites the last status the handler reported, once the
				// handler's queued reports have run, but the last step is kept, and both are shown
				// together.
				LastUpdateStatus = result;
				RaiseShowUpdateResult( LastUpdateStep, LastUpdateStatus );
			} );
		}

		public void CancelCurrentTask()
		{
			// If no source exists yet, reading the property creates one, and that new source is
			// the one canceled.
			CancellationTokenSource.Cancel();
		}
	}
}
