using System.ComponentModel;

namespace ClientUpdateTool.Dialog {
	/// <summary>
	/// Utility model object class.
	/// Performs property change notification.
	/// </summary>
	public class ModelObjectBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Public so owners can also notify bindings about properties they change.
		/// </summary>
		public void RaisePropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
