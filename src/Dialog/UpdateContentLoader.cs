/*
 * Runs the update dialog and connects it to a separate update tool process over .NET Remoting IPC.
 * Initialize builds a modal window around ClientUpdateDialog and creates Instance. The constructor
 * opens an IPC channel named after the current process id and publishes UpdateContentLoaderLink,
 * which forwards remote calls to Instance. Given the model, LoadUpdateContent starts the tool from
 * the installation source. Remote calls to RegisterContentDialog and GenericCommand then embed the
 * remote content and update the shared DialogModel on the UI thread. When the dialog closes, the
 * content is terminated, the process object is disposed and UpdateResult is returned.
 */
using System;
using System.AddIn.Pipeline;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media.Imaging;
using ClientUpdateTool.Properties;


namespace ClientUpdateTool.Dialog
{
    public class UpdateContentLoader : IUpdateContentLoader
    {
        /// <summary>
        /// Set by LoadUpdateContent; the actions queued by RegisterContentDialog and GenericCommand
        /// read and change it on the UI thread.
        /// </summary>
        internal ClientUpdateDialogModel DialogModel { get; set; }

        private Process ContentProcess { get; set; }

        private string ClientUpdateToolPath { get; set; }

        /// <summary>
        /// Dispatcher of the dialog window; model changes that arrive over remoting are marshalled
        /// onto it.
        /// </summary>
        private System.Windows.Threading.Dispatcher Dispatcher { get; }

        /// <summary>
        /// Current loader; the remoting link forwards every call to whichever instance is stored
        /// here.
        /// </summary>
        public static UpdateContentLoader Instance { get; set; }

        /// <summary>
        /// Starts at 0; LoadUpdateContent sets -1 when no usable update tool is found, and
        /// Initialize returns this value.
        /// </summary>
        internal int UpdateResult { get; set; } = 0;


        internal static int Initialize(Window parent, string deviceName, Updater updater)
        {
            var dialog = new Window
            {
                Owner = parent,
                Content = new ClientUpdateDialog(deviceName, updater),
                Title = Resources.ClientUpdateDialogTitle,
                SizeToContent = SizeToContent.Height,
                Icon = new BitmapImage(new Uri("pack://application:,,,/ClientUpdateTool;component/Resources/ToolPlatform_32.png", UriKind.Absolute)),
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Width = 544
            };

            // Instance still holds the previous loader, or null, while the constructor runs, so
            // the channel is registered only on the first call in a process.
            Instance = new UpdateContentLoader(dialog.Dispatcher);
            try
            {
                // Blocks until the dialog closes; a RemotingException raised in that time is
                // logged, not rethrown.
                dialog.ShowDialog();
            }
            catch (RemotingException ex)
            {
                Logger.Error(ex, "Dialog");
            }
            Instance.DialogModel.ContentDialog?.Terminate();
            Instance.ContentProcess?.Dispose();
            return Instance.UpdateResult;
        }


        private UpdateContentLoader(System.Windows.Threading.Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;

            if (Instance == null)
            {
                // TypeFilterLevel.Full is required to deserialize object references such as the
                // IUpdateContentDialog proxy passed to RegisterContentDialog.
                BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full, };
                BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
                // The port name contains this process id, which is also passed to the tool as -r;
                // only the current Windows account is authorized to connect, and
                // exclusiveAddressUse keeps the name exclusive.
                Hashtable properties = new Hashtable()
                {
                    ["portName"] = $"VtpUpdate:{Process.GetCurrentProcess().Id}",
                    ["authorizedGroup"] = GetCurrentAccountName(),
                    ["exclusiveAddressUse"] = true,
                };
                ChannelServices.RegisterChannel(new IpcChannel(properties, clientSinkProvider, serverSinkProvider), false);
                // Singleton mode gives all remote clients one shared UpdateContentLoaderLink.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(UpdateContentLoaderLink), "UpdateContentLoaderLink", WellKnownObjectMode.Singleton);
            }
        }


        internal static string GetCurrentAccountName()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // Translates the current user's SID into an NT account name for the channel's
                // authorizedGroup.
                return identity.User.Translate(typeof(NTAccount)).Value;
            }
        }


        public void Dispatch(Action action)
        {
            // Runs the action immediately on the UI thread; from another thread, such as a
            // remoting call, it is queued and the caller does not wait for it.
            if (Dispatcher.CheckAccess())
                action.Invoke();
            else
                Dispatcher.BeginInvoke(action);
        }


        public void RegisterContentDialog(IUpdateContentDialog dialog)
        {
            Dispatch(() =>
            {
                DialogModel.ContentDialog = dialog;
                // The remote content arrives as a native handle contract and is adapted into a
                // local FrameworkElement.
                DialogModel.UpdateContent = FrameworkElementAdapters.ContractToViewAdapter(dialog.GetDialogContent());

                // Now that we have the dialog content, give its windows handle to the dialog contract for re-parenting
                var handle = new NativeHandleContract(FrameworkElementAdapters.ViewToContractAdapter(DialogModel.DialogWindow));
                object result;
                dialog.GenericCommand(CommandCode.SetWindowHandle, handle, out result);
            });
        }


        public bool IsComponentSupported(string name, Version availableVersion) => true;  // Host will simply execute client update tool if present anyway

        public void LoadUpdateContent(ClientUpdateDialogModel model)
        {
            DialogModel = model;
            // A previous content dialog is terminated before a new tool is launched.
            if (DialogModel.ContentDialog != null)
            {
                DialogModel.ContentDialog.Terminate();
                DialogModel.ContentDialog = null;
            }

            var updateToolFilePath = GetExecutingAssemblyFilePath();
            var updateToolFileName = Path.GetFileName(updateToolFilePath) ?? string.Empty;
            // The tool is looked for in the VtpUpdate folder under InstallationSourcePath, under
            // the same file name as this assembly.
            ClientUpdateToolPath = Path.Combine(DialogModel.InstallationSourcePath, "VtpUpdate", updateToolFileName);

            var hasValidUpdateTool = false;
            if (File.Exists(ClientUpdateToolPath))
            {
                // Example: 3.6 passes because minor 6 > 5, 4.0 passes because major 4 > 3, and 3.5
                // or 2.9 fail.
                var clientUpdateToolVersion = FileVersionInfo.GetVersionInfo(ClientUpdateToolPath);
                // Make sure Update Tool version is at least "3.6.0"
                hasValidUpdateTool = (clientUpdateToolVersion.FileMajorPart > 3)
                                   || (clientUpdateToolVersion.FileMajorPart == 3 && clientUpdateToolVersion.FileMinorPart > 5);
            }

            if (!hasValidUpdateTool)
            {
                // When the tool is missing or too old, no process starts and -1 becomes the
                // dialog's result.
                UpdateResult = -1;
                return;
            }

            // Any earlier process object is disposed before it is replaced.
            ContentProcess?.Dispose();
            ContentProcess = new Process { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = ClientUpdateToolPath, Arguments = GetClientUpdateToolArguments(), RedirectStandardOutput = true, RedirectStandardError = true }};
            ContentProcess.OutputDataReceived += (sender, e) => { Console.WriteLine(e.Data); };
            ContentProcess.ErrorDataReceived += (sender, e) => { Console.WriteLine(e.Data); };
            ContentProcess.Start();
            // Asynchronous reading can begin only after Start, and each redirected line is echoed
            // to the console by the handlers above.
            ContentProcess.BeginOutputReadLine();
            ContentProcess.BeginErrorReadLine();
        }

        private string GetClientUpdateToolArguments()
        {
            var args = string.Empty;
            VUpdateConnectionInfo connInfo = DialogModel.Updater.ConnectionInfo;

            // Only USB and IPv4 connections add device arguments; any other value leaves args
            // empty before the path and language are appended.
            switch (connInfo.mConnectionType)
            {
                case VUpdateConnectionType.USB:
                    // Both forms pass this process id with -r; the USB form casts it to uint.
                    args = $"-y {connInfo.mUsbHwType} -x {connInfo.mUsbHwIndex} -r {(uint)Process.GetCurrentProcess().Id}"; break;
                case VUpdateConnectionType.IPv4:
                    args = $"-i {connInfo.mIpV4Address} -r {Process.GetCurrentProcess().Id}"; break;
            }

            // Example: a path ending in 2 backslashes gets 2 more appended, which command-line
            // parsing reads back as the original 2 before the closing quote; a null path becomes
            // an empty quoted value.
            var sourcePath = DialogModel.InstallationSourcePath ?? string.Empty;
            // Double trailing backslashes so they do not escape the closing quote
            sourcePath += new string('\\', sourcePath.Length - sourcePath.TrimEnd('\\').Length);
            // The language is the two-letter code of the current UI culture, such as en.
            args += $" -p \"{sourcePath}\" -l {CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}";
            return args;
        }

        /// <summary>
        /// Converts the assembly's file URI CodeBase to a local path and unescapes sequences such
        /// as %20 to spaces.
        /// </summary>
        private static string GetExecutingAssemblyFilePath()
        {
            var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            var uri = new UriBuilder(codeBase);
            var path = Uri.UnescapeDataString(uri.Path);
            return Path.GetFullPath(path);
        }


        /// <summary>
        /// Each handled command queues its model change to the UI thread and returns Ok at once,
        /// before the change is applied. Progress and SizeToContent take a double, SetBusy a bool
        /// and SelectedCount an int. Install, Cancel, Help and SetWindowHandle fall to
        /// NotImplemented.
        /// </summary>
        public CommandResult GenericCommand(CommandCode command, object parameter, out object result)
        {
            result = null;
            switch (command)
            {
                case CommandCode.Status:
                    Dispatch(() => DialogModel.DialogStatusText = parameter as string);
                    return CommandResult.Ok;
                case CommandCode.Progress:
                    Dispatch(() => DialogModel.DialogStatusProgress = (double)parameter);
                    return CommandResult.Ok;
                case CommandCode.SetBusy:
                    Dispatch(() => DialogModel.Busy = (bool)parameter);
                    return CommandResult.Ok;
                case CommandCode.SelectedCount:
                    Dispatch(() => DialogModel.SelectedCount = (int)parameter);
                    return CommandResult.Ok;
                case CommandCode.SizeToContent:
                    // Resize dialog to fit loaded components
                    var requiredHeight = (double)parameter;
                    Dispatch(() =>
                    {
                        // Example: content needs 400, currently 300 tall, window 500 gives min(500
                        // + 100 + 0.5, 720) = 600.5; taller requests stop at 720.
                        var heightDiff = requiredHeight - DialogModel.UpdateContent.ActualHeight;
                        var newWindowHeight = Math.Min(DialogModel.DialogWindow.ActualHeight + heightDiff + 0.5, 720);
                        DialogModel.DialogWindow.SizeToContent = SizeToContent.Manual;
                        DialogModel.DialogWindow.Height = newWindowHeight;
                    });
                    return CommandResult.Ok;
                default:
                    return CommandResult.NotImplemented;
            }
        }
    }
}
