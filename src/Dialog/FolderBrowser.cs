using System.Windows;
using System.Windows.Interop;

namespace ClientUpdateTool.Dialog
{
    /// <summary>
    /// Folder picker owned by a WPF window; DirectoryPath stays as it was when the user cancels.
    /// </summary>
    class FolderBrowser
    {
        public string DirectoryPath { get; set; }

        public void ShowDialog(Window owner)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = DirectoryPath })
            {
                var ownerWindow = new System.Windows.Forms.NativeWindow();
                ownerWindow.AssignHandle(new WindowInteropHelper(owner).Handle);
                try
                {
                    if (dialog.ShowDialog(ownerWindow) == System.Windows.Forms.DialogResult.OK)
                        DirectoryPath = dialog.SelectedPath;
                }
                finally
                {
                    ownerWindow.ReleaseHandle();
                }
            }
        }
    }
}
