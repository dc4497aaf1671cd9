/*
 * Adapts delegates to WPF's ICommand so view-model methods can be bound to controls, with an
 * optional predicate deciding when each command is enabled.
 */
using System;
using System.Windows.Input;

namespace ClientUpdateTool.Dialog {

	public class RelayCommand : ICommand {
		readonly Action<object> mExecute;
		readonly Predicate<object> mCanExecute;

		/// <summary>
		/// Parameterless actions are wrapped to ignore the command parameter. Without a predicate
		/// the command is always executable.
		/// </summary>
		public RelayCommand(Action execute) : this(_ => execute()) { }
		public RelayCommand(Action<object> execute) : this(execute, DefaultCanExecute) { }
		public RelayCommand(Action execute, Predicate<object> canExecute) : this(_ => execute(), canExecute) { }
		public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
			mExecute = execute;
			mCanExecute = canExecute;
		}

		#region ICommand
		public void Execute(object parameter) {
			// Checks the predicate again, so a disabled command does nothing even when invoked
			// directly.
			if (CanExecute(parameter)) {
				mExecute(parameter);
			}
		}

		public bool CanExecute(object parameter) {
			return mCanExecute == null || mCanExecute(parameter);
		}

		event EventHandler CanExecuteChangedInternal;
		public event EventHandler CanExecuteChanged {
			// Each handler is attached both to WPF's global requery event and to the private
			// event, so it fires on CommandManager requeries and on RaiseCanExecuteChanged.
			add {
				CommandManager.RequerySuggested += value;
				CanExecuteChangedInternal += value;
			}

			remove {
				CommandManager.RequerySuggested -= value;
				CanExecuteChangedInternal -= value;
			}
		}

		public void RaiseCanExecuteChanged() {
			CanExecuteChangedInternal?.Invoke(this, EventArgs.Empty);
		}

		static bool DefaultCanExecute(object parameter) => true;
		#endregion
	}
}
