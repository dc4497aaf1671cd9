/*
 * Commands exchanged through GenericCommand between the update loader and content dialog.
 */
namespace ClientUpdateTool.Dialog
{
    public enum CommandCode
    {
        Install,
        Cancel,
        Status,
        Progress,
        SizeToContent,
        SetBusy,
        SetWindowHandle,
        SelectedCount,
        Help
    }
}
