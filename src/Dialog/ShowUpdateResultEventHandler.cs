/*
 * Delegate signature carrying the update step reached and its status code.
 */
namespace ClientUpdateTool.Dialog
{
    internal delegate void ShowUpdateResultEventHandler(VUpdateStep updateStep, int updateStatus);
}
