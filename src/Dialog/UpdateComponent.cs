/*
 * Turns a VUpdateComponent into a row for the update list. The row shows installed and available
 * versions as major.minor.build text and is preselected when the installed version is older than
 * the new one. Selection changes made through Selected are reported to a callback supplied by the
 * owner, while SelectedInternal only refreshes bindings.
 */
using System;

namespace ClientUpdateTool.Dialog {
	internal class UpdateVersion {
		public string Version { get; }

		public UpdateVersion(VUpdateVersionInfo from) {
			Version = $"{from.mMajor}.{from.mMinor}.{from.mBuild}";
		}
		/// <summary>
		/// Lets an UpdateVersion be used wherever a string is expected, as Init does for both
		/// version properties.
		/// </summary>
		public static implicit operator string(UpdateVersion v) => v.Version;
	}

	/// <summary>
	/// Displayable model object of an update component.
	/// Cares for version comparison and selection state.
	/// </summary>
	public class UpdateComponent : ModelObjectBase {
		bool mSelected;

		Action<UpdateComponent> OnSelectionChanged { get; }
		public VUpdateComponent VUpdateComponent { get; }

		public UpdateComponent(VUpdateComponent from, Action<UpdateComponent> onSelectionChanged) {
			VUpdateComponent = from;
			OnSelectionChanged = onSelectionChanged;
		}

		public void Init() {
			// Both branches are strings through the implicit conversion. Components that are not
			// installed show a placeholder text.
			InstalledVersion = VUpdateComponent.isInstalled ? new UpdateVersion(VUpdateComponent.mInstalledVersion) : Properties.Resources.UpdateItemVersionNotAvailable;
			AvailableVersion = new UpdateVersion(VUpdateComponent.mNewVersion);
			// Goes through the Selected setter, so the callback fires when the component starts
			// out selected.
			Selected = InitSelected(VUpdateComponent);
		}

		/// <summary>
		/// Returns false when the parts are equal, so the caller moves on to the next part.
		/// Otherwise it stores whether the installed part is lower.
		/// </summary>
		bool Compare(int a, int b, ref bool result) {
			if (a == b) return false;
			result = a < b; return true;
		}
		bool InitSelected(VUpdateComponent from) {
			bool result = false;
			if (!from.isInstalled) return false;
			if (Compare(from.mInstalledVersion.mMajor, from.mNewVersion.mMajor, ref result)) return result;
			if (Compare(from.mInstalledVersion.mMinor, from.mNewVersion.mMinor, ref result)) return result;
			if (Compare(from.mInstalledVersion.mBuild, from.mNewVersion.mBuild, ref result)) return result;
			if (Compare(from.mInstalledVersion.mPatchlevel, from.mNewVersion.mPatchlevel, ref result)) return result;
			return result;
		}

		public bool Selected {
			get => mSelected;
			set {
				if (mSelected != value) {
					mSelected = value;
					// Reports the change to the owner but raises no PropertyChanged itself.
					OnSelectionChanged(this);
				}
			}
		}
		internal bool SelectedInternal {
			set {
				// Updates state and bindings without invoking the owner's callback.
				if (mSelected != value) {
					mSelected = value;
					RaisePropertyChanged("Selected");
				}
			}
		}
		public string Device => VUpdateComponent.mName;
		public string Group => VUpdateComponent.mGroupName;
		public string InstalledVersion { get; set; }
		public string AvailableVersion { get; set; }
	}
}
