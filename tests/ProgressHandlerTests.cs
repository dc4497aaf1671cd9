/*
 * Calls the callbacks of ProgressHandler and DialogProgressHandler directly and checks what Wait
 * returns afterwards. The file also checks the success rating in UpdateResult and the equality of
 * VUpdateConnectionInfo. Where Wait must block, it runs on a pool thread, and the test first
 * checks that it is still pending before sending the callback that ends it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ClientUpdateTool.Dialog;
using Xunit;

namespace ClientUpdateTool.Tests
{
    public class ProgressHandlerTests
    {
        /// <summary>
        /// Both constants are HRESULTs with the high bit set, cast unchecked so they fit the int
        /// status parameters. Failure equals VtpResult.Failed, and Abort equals
        /// ProgressHandler.E_ABORT.
        /// </summary>
        const int Failure = unchecked((int)0x80004005);
        const int Abort = unchecked((int)0x80004004);

        [Fact]
        public void ZeroAndCancelBeforeStartSucceedEveryOtherCodeFails()
        {
            Assert.True(UpdateResult.Succeeded(0));
            Assert.True(UpdateResult.Succeeded(1));
            Assert.True(UpdateResult.Failed(-1));
            // Code 2 has no text and is neither 0 nor 1, so it fails: not every non-negative code
            // counts as success.
            Assert.True(UpdateResult.Failed(2));
            Assert.Equal("-13 (control server too old)", UpdateResult.ToString(-13));
        }

        [Fact]
        public async Task WaitEndsWithTheLastStepsStatus()
        {
            var done = new ProgressHandler(false);
            Task<int> waiting = Task.Run(() => done.Wait(10000));
            // A FILE_TRANSFER step with status 0 neither ends nor fails the operation, so the
            // handle stays unset. The 100 ms race then shows that Wait is still blocked.
            Assert.Equal(0, done.UpdateCallback(50, VUpdateStep.FILE_TRANSFER, 0));
            Assert.NotSame(waiting, await Task.WhenAny(waiting, Task.Delay(100)));
            // DONE sets the handle, and status 0 succeeds, so the pending Wait gives 0.
            done.UpdateCallback(100, VUpdateStep.DONE, 0);
            Assert.Equal(0, await waiting);

            var failed = new ProgressHandler(false);
            // ERROR_OCCURRED with status 0x80004005 sets the handle and stores a failing status.
            // Wait therefore returns at once with -6 instead of running into its 10 s timeout.
            failed.UpdateCallback(30, VUpdateStep.ERROR_OCCURRED, Failure);
            Assert.Equal(-6, failed.Wait(10000));
        }

        [Fact]
        public void WaitTimesOutIsCanceledOrFreedBySignalFinish()
        {
            // With no callback, WaitOne times out after 10 ms and finished is false, giving -6.
            Assert.Equal(-6, new ProgressHandler(false).Wait(10));

            var canceled = new ProgressHandler(false);
            // Cancel sets the flag and the handle. Wait tests the flag before the status, so it
            // returns 1.
            canceled.Cancel();
            Assert.True(canceled.UserCanceled);
            Assert.Equal(1, canceled.Wait(10000));

            var finished = new ProgressHandler(false);
            // SignalFinish with no callback leaves mStatus at its default. HRESULT 0 has the high
            // bit clear, so Wait gives 0.
            finished.SignalFinish();
            Assert.Equal(0, finished.Wait(10000));
        }

        [Fact]
        public void ComponentListingKeepsTheComponentsOrFailsWithItsStatus()
        {
            var listing = new ProgressHandler(false);
            var components = new[] { new VUpdateComponent { mName = "A" }, new VUpdateComponent { mName = "B" } };
            // Progress 100 ends the wait, and the array is copied into InstallableDrivers in its
            // original order.
            listing.GetInstallableComponentsCallback(100, 0, 2, components);
            Assert.Equal(0, listing.Wait(10000));
            Assert.Equal(new[] { "A", "B" }, listing.InstallableDrivers.ConvertAll(c => c.mName));

            var failed = new ProgressHandler(false);
            // A failing status ends the wait even at progress 0. The null array leaves the empty
            // list the handler started with.
            failed.GetInstallableComponentsCallback(0, Failure, 0, null);
            Assert.Equal(-6, failed.Wait(10000));
            Assert.Empty(failed.InstallableDrivers);
        }

        [Fact]
        public void DialogHandlerReportsStepsAndFinishes()
        {
            var progress = new List<ushort>();
            var steps = new List<VUpdateStep>();
            // The handler gets a cancellation source and two sinks, which this test fills with the
            // progress values and steps they receive.
            var handler = new DialogProgressHandler(new CancellationTokenSource(), progress.Add, (step, status) => steps.Add(step), false);

            handler.UpdateCallback(10, VUpdateStep.WAIT_FOR_UPDATE, 0);
            handler.UpdateCallback(100, VUpdateStep.DONE, 0);

            // The test expects 0 right after DONE, even with a timeout argument of 0.
            Assert.Equal(0, handler.Wait(0));
            Assert.Equal(new ushort[] { 10, 100 }, progress);
            Assert.Equal(new[] { VUpdateStep.WAIT_FOR_UPDATE, VUpdateStep.DONE }, steps);
        }

        [Fact]
        public async Task DialogHandlerCancelAbortsTheUpdateAndEndsTheWait()
        {
            var cancelSource = new CancellationTokenSource();
            var steps = new List<VUpdateStep>();
            var handler = new DialogProgressHandler(cancelSource, _ => { }, (step, status) => steps.Add(step), false);
            Task<int> waiting = Task.Run(() => handler.Wait(0));

            // After the source is canceled, the pending Wait is expected to give 1. Both callbacks
            // are expected to answer with the abort HRESULT instead of 0 and not to pass any step
            // on.
            cancelSource.Cancel();

            Assert.Equal(1, await waiting);
            Assert.Equal(Abort, handler.UpdateCallback(20, VUpdateStep.FILE_TRANSFER, 0));
            Assert.Equal(Abort, handler.GetInstallableComponentsCallback(100, 0, 0, null));
            Assert.Empty(steps);
        }

        [Fact]
        public void ConnectionInfoComparesOnlyTheFieldsOfItsType()
        {
            // USB infos are expected to compare connection type, hardware type and index, and to
            // ignore the IP address. A different connection type makes them unequal even when the
            // other fields match.
            var usb = new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.USB, mUsbHwType = 45, mUsbHwIndex = 0, mIpV4Address = 1 };
            Assert.True(usb.Equals(new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.USB, mUsbHwType = 45, mUsbHwIndex = 0, mIpV4Address = 2 }));
            Assert.False(usb.Equals(new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.USB, mUsbHwType = 45, mUsbHwIndex = 1 }));
            Assert.False(usb.Equals(new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.IPv4, mUsbHwType = 45, mUsbHwIndex = 0, mIpV4Address = 1 }));

            // IPv4 infos are expected to compare address and port, and to ignore the USB index.
            var ip = new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.IPv4, mIpV4Address = 16777343, mPort = 1024, mUsbHwIndex = 3 };
            Assert.True(ip.Equals(new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.IPv4, mIpV4Address = 16777343, mPort = 1024 }));
            Assert.False(ip.Equals(new VUpdateConnectionInfo { mConnectionType = VUpdateConnectionType.IPv4, mIpV4Address = 16777343, mPort = 1025 }));
        }
    }
}
