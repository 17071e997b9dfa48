/*
 * Polls an OPM for detector readings in a loop on a thread-pool task, holding a caller-supplied
 * semaphore around each read. Readings and failures go out through progress callbacks, and the
 * loop stops on cancellation or on the first other error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Santec.Hardware.Devices.Power;

namespace XNDashboard.Runners
{
    class OPMRunner
    {
        private SemaphoreSlim hardwareLock;
        public OPMRunner(SemaphoreSlim hardwareLock) { this.hardwareLock = hardwareLock; }
        public Task RunRealTimeReadings(IOPM opm,
                                        IProgress<Exception> exceptionsProgress,
                                        IProgress<List<double>> readingsProgress,
                                        CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        // The wait has its own try so that the finally below releases the lock
                        // only after it has been acquired.
                        await hardwareLock.WaitAsync(cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                    try
                    {
                        readingsProgress.Report(await opm.ReadAllDetectorsAsync(cancellationToken));
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The error is reported rather than thrown, so the returned task completes
                        // normally after the first failure.
                        exceptionsProgress.Report(ex);
                        break;
                    }
                    finally
                    {
                        hardwareLock.Release();
                    }
                }
            });
        }
    }
}
