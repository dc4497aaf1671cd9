/*
 * Host-side contract reached over remoting to register the content dialog, query component support
 * and send commands.
 */
using System;

namespace ClientUpdateTool.Dialog
{
    public interface IUpdateContentLoader 
    {
        void RegisterContentDialog(IUpdateContentDialog dialog);
        bool IsComponentSupported(string name, Version availableVersion);
        CommandResult GenericCommand(CommandCode command, object parameter, out object result);
    }
}
