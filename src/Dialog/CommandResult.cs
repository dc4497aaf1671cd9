/*
 * Outcome codes returned by GenericCommand, with fixed numeric values from 0 to 3.
 */
namespace ClientUpdateTool.Dialog
{
    public enum CommandResult
    {
        Ok = 0,
        Canceled = 1,
        Failed = 2,
        NotImplemented = 3
    }
}
