/*
 * Delegate signature for reporting progress as an unsigned 16-bit value.
 */
namespace ClientUpdateTool.Dialog
{
    internal delegate void ProgressChangedEventHandler(ushort progress);
}
