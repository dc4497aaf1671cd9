/*
 * Delegate signature for callbacks told whether work is in progress.
 */
namespace ClientUpdateTool.Dialog
{
    internal delegate void BusyChangedEventHandler(bool busy);
}
