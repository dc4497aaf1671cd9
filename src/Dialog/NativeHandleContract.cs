using System;
using System.AddIn.Contract;

namespace ClientUpdateTool.Dialog
{
    /// <summary>
    /// Passes a window handle contract across the IPC channel; every call goes to the wrapped
    /// contract. No lifetime lease, like the link classes.
    /// </summary>
    public class NativeHandleContract : MarshalByRefObject, INativeHandleContract
    {
        private readonly INativeHandleContract mContract;

        public NativeHandleContract(INativeHandleContract contract)
        {
            mContract = contract;
        }

        public IntPtr GetHandle()
        {
            return mContract.GetHandle();
        }

        public IContract QueryContract(string contractIdentifier)
        {
            return mContract.QueryContract(contractIdentifier);
        }

        public int GetRemoteHashCode()
        {
            return mContract.GetRemoteHashCode();
        }

        public bool RemoteEquals(IContract contract)
        {
            return mContract.RemoteEquals(contract);
        }

        public string RemoteToString()
        {
            return mContract.RemoteToString();
        }

        public int AcquireLifetimeToken()
        {
            return mContract.AcquireLifetimeToken();
        }

        public void RevokeLifetimeToken(int token)
        {
            mContract.RevokeLifetimeToken(token);
        }

        public override object InitializeLifetimeService()
        {
            // Disable lifetime timeout for remoting objects
            return null;
        }
    }
}
