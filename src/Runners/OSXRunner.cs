/*
 * Polls the modules of an OSX switch in a continuous loop and reports one list per pass. The
 * common and channel values of each module are read through the switch itself. The loop follows
 * the same steps as the modular runner: wait on the shared semaphore, read, report, and release in
 * a finally. It stops on cancellation, or on the first other exception after reporting it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Switching;

namespace XNDashboard.Runners
{
    internal class OSXRunner
    {
        private SemaphoreSlim hardwareLock;

        public OSXRunner(SemaphoreSlim hardwareLock)
        {
            this.hardwareLock = hardwareLock;
        }

        public Task MonitorSwitchModulesAsync(IOSX osx, IProgress<Exception> exceptionsProgress, IProgress<IReadOnlyList<ModuleStateUpdate>> moduleStatesProgress, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        // Cancellation here leaves the semaphore untaken, so the loop exits before
                        // reaching the finally that releases it.
                        await hardwareLock.WaitAsync(cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    try
                    {
                        var modulesStates = new List<ModuleStateUpdate>();
                        // Each module is read by its own Index (1-based on the SX8); entry i of the
                        // report is module i.
                        for (int i = 0; i < osx.NumberOfModules; i++)
                        {
                            var common = await osx.GetModuleCommonAsync(osx.Modules[i].Index, cancellationToken);
                            var channel = await osx.GetModuleChannelAsync(osx.Modules[i].Index, cancellationToken);
                            modulesStates.Add(new ModuleStateUpdate(common, channel));
                        }

                        moduleStatesProgress.Report(modulesStates);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        exceptionsProgress.Report(ex);
                        break; // Exit the monitoring loop after handling the exception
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
