/*
 * Feeds update callbacks from the ProgressHandler base into the dialog. Progress goes to the
 * ushort delegate, and step and status go to the other delegate, both supplied to the constructor.
 * A CancellationTokenSource shared with the caller carries cancellation from the UI. Cancel
 * cancels the token, and Wait and UpdateCallback call base.Cancel when they see the token
 * cancelled. Once mClientCanceled is set, the callbacks return E_ABORT without reporting anything.
 */
using System;
using System.Threading;

namespace ClientUpdateTool.Dialog
{
    /// <summary>
    /// Progress handler for status updates to the ClientUpdateDialog UI
    /// </summary>
    class DialogProgressHandler : ProgressHandler
    {
        Action<ushort> OnProgressChanged { get; }
        Action<VUpdateStep, int> OnStatusChanged { get; }
        CancellationTokenSource CancellationTokenSource { get; }

        public DialogProgressHandler(
            CancellationTokenSource cancelSource,
            Action<ushort> onProgressChanged,
            Action<VUpdateStep, int> onStatusChanged,
            bool forAppUninstallation)
            : base(forAppUninstallation)
        {
            OnProgressChanged = onProgressChanged;
            OnStatusChanged = onStatusChanged;
            CancellationTokenSource = cancelSource;
        }

        public override int Cancel()
        {
            CancellationTokenSource.Cancel();
            return base.Cancel();
        }

        public override int Wait(int timeoutMs)
        {
            // Blocks until either the base wait handle or the token's wait handle is signalled,
            // whichever comes first.
            var handles = new[] { mWaitHandle, CancellationTokenSource.Token.WaitHandle };
            WaitHandle.WaitAny(handles);
            if (CancellationTokenSource.IsCancellationRequested)
                base.Cancel();
            else
                mWaitHandle.Set();

            // Return codes: 1 when the client canceled, 0 on success, -6 for any other failure.
            if (mClientCanceled)
                return 1;

            return mStatus.Succeeded ? 0 : -6;
        }

        public override int GetInstallableComponentsCallback(ushort progress, int status, uint size, VUpdateComponent[] installableDrivers)
        {
            if (mClientCanceled)
                return (int)E_ABORT;

            OnProgressChanged.Invoke(progress);
            return base.GetInstallableComponentsCallback(progress, status, size, installableDrivers);
        }

        public override int UpdateCallback(ushort progress, VUpdateStep updateStep, int status)
        {
            // The token is checked on each callback, so a UI cancel takes effect at the next
            // notification even when Wait is not running.
            if (CancellationTokenSource.IsCancellationRequested)
                base.Cancel();
            if (mClientCanceled)
                return (int)E_ABORT;

            // Status is reported before progress, and the base handler runs last.
            OnStatusChanged.Invoke(updateStep, status);
            OnProgressChanged.Invoke(progress);
            return base.UpdateCallback(progress, updateStep, status);
        }
    }
}
