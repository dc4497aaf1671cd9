using System.Collections.Generic;
using System.Threading;
using Vector.VTP;

namespace ClientUpdateTool
{
    /// <summary>
    /// Receives the progress of one native or control service operation and lets the caller wait
    /// for its end. Wait returns 0 when it ended well, 1 when the client canceled and a negative
    /// code when it failed or timed out.
    /// </summary>
    class ProgressHandler
    {
        protected static readonly uint E_ABORT = 0x80004004;

        protected readonly EventWaitHandle mWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        protected bool mClientCanceled = false;
        protected VtpResult mStatus;

        private readonly bool mForUninstallation;

        public ProgressHandler(bool forUninstallation)
        {
            mForUninstallation = forUninstallation;
        }

        public bool UserCanceled
        {
            get { return mClientCanceled; }
        }

        public List<VUpdateComponent> InstallableDrivers { get; private set; } = new List<VUpdateComponent>();

        public virtual int Cancel()
        {
            mClientCanceled = true;
            mWaitHandle.Set();
            return 0;
        }

        public virtual int Wait(int timeoutMs)
        {
            bool finished = mWaitHandle.WaitOne(timeoutMs);

            if (mClientCanceled)
                return 1;

            return finished && mStatus.Succeeded ? 0 : -6;
        }

        /// <summary>
        /// Ends the wait with the last status; StartUpdate calls it when it returns.
        /// </summary>
        public void SignalFinish()
        {
            mWaitHandle.Set();
        }

        public virtual int GetInstallableComponentsCallback(ushort progress, int status, uint size, VUpdateComponent[] installableDrivers)
        {
            mStatus = (VtpResult)status;
            if (installableDrivers != null)
                InstallableDrivers = new List<VUpdateComponent>(installableDrivers);

            if (progress >= 100 || !mStatus.Succeeded)
                mWaitHandle.Set();
            return 0;
        }

        public virtual int UpdateCallback(ushort progress, VUpdateStep updateStep, int status)
        {
            mStatus = (VtpResult)status;

            if (updateStep == VUpdateStep.DONE || updateStep == VUpdateStep.ERROR_OCCURRED || !mStatus.Succeeded)
                mWaitHandle.Set();
            return 0;
        }

        public void AppInstallProgressHandler(ushort progress, VtpResult status)
        {
            mStatus = status;
            if (!status.Succeeded)
                Logger.Error($"App {(mForUninstallation ? "uninstallation" : "installation")} failed: 0x{status.HRESULT:x}", "AppInstall");

            if (progress >= 100 || !status.Succeeded)
                mWaitHandle.Set();
        }
    }
}
