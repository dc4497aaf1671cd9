/*
 * Contract of a remote content dialog: it returns its UI as a native handle contract, takes
 * commands, and is terminated one-way without a reply.
 */
using System.AddIn.Contract;
using System.Runtime.Remoting.Messaging;

namespace ClientUpdateTool.Dialog
{
    public interface IUpdateContentDialog
    {
        INativeHandleContract GetDialogContent();
        CommandResult GenericCommand(CommandCode command, object parameters, out object result);
        [OneWay]
        void Terminate();
    }
}
