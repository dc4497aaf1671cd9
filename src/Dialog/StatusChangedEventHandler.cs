/*
 * Delegate signature carrying a status text for display.
 */
namespace ClientUpdateTool.Dialog
{
    internal delegate void StatusChangedEventHandler(string status);
}
