/*
 * Abstraction for creating a ProgressHandler, optionally configured for uninstallation.
 */
namespace ClientUpdateTool
{
    interface IProgressHandlerFactory
    {
        ProgressHandler CreateProgressHandler(bool forUninstallation = false);
    }
}
