/*
 * Remoting endpoint published by UpdateContentLoader: a MarshalByRefObject that forwards every
 * IUpdateContentLoader call to UpdateContentLoader.Instance, so remote callers always reach the
 * current loader.
 */
using System;
using System.AddIn.Pipeline;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

namespace ClientUpdateTool.Dialog
{
    public class UpdateContentLoaderLink : MarshalByRefObject, IUpdateContentLoader
    {
        public void RegisterContentDialog(IUpdateContentDialog dialog)
        {
            UpdateContentLoader.Instance.RegisterContentDialog(dialog);
        }


        public bool IsComponentSupported(string name, Version availableVersion)
        {
            return UpdateContentLoader.Instance.IsComponentSupported(name, availableVersion);
        }


        public CommandResult GenericCommand(CommandCode command, object parameter, out object result)
        {
            return UpdateContentLoader.Instance.GenericCommand(command, parameter, out result);
        }


        /// <summary>
        /// With a default lease the published singleton could be disconnected after idle time, and
        /// later calls from the remote process would then fail.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Disable lifetime timeout for remoting objects
            return null;
        }
    }
}
