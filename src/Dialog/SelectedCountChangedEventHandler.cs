/*
 * Delegate signature reporting how many items are currently selected.
 */
namespace ClientUpdateTool.Dialog
{
    internal delegate void SelectedCountChangedEventHandler(int selectedCount);
}
