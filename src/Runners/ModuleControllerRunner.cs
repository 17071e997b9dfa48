/*
 * Polls every module of a modular controller in a continuous loop and reports a typed state
 * snapshot for each module. Each pass waits on the semaphore handed to the constructor, reads the
 * modules in order through GetModuleStateAsync, reports the list, and releases the semaphore.
 * GetModuleStateAsync picks a reader for each module by the interface it implements. Any other
 * code holding the same semaphore instance cannot run its own calls in the middle of a pass.
 * Cancellation ends the loop quietly; any other failure is reported through the exceptions
 * progress and also ends it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Hardware.Devices.Attenuation;
using Cybevel.Hardware.Devices.Modular;
using Cybevel.Hardware.Devices.Modular.Modules;
using Cybevel.Hardware.Devices.Modular.Modules.Attenuation;
using Cybevel.Hardware.Devices.Modular.Modules.Polarization;
using Cybevel.Hardware.Devices.Modular.Modules.Power;
using Cybevel.Hardware.Devices.Modular.Modules.Source;
using Cybevel.Hardware.Devices.Modular.Modules.Switching;
using Cybevel.Hardware.Devices.Polarization;
using Cybevel.Hardware.Devices.Power;
using Cybevel.Hardware.Devices.Source;
using XNDashboard.Runners.State;

namespace XNDashboard.Runners
{
    internal class ModuleControllerRunner
    {
        /// <summary>
        /// Supplied by the caller and possibly shared, so it is waited on and released here but not
        /// created or disposed.
        /// </summary>
        private SemaphoreSlim hardwareLock;

        public ModuleControllerRunner(SemaphoreSlim hardwareLock)
        {
            this.hardwareLock = hardwareLock;
        }

        /// <summary>
        /// Every exit from the loop is a break, not a rethrow, so failures reach the caller through
        /// exceptionsProgress rather than through the returned task. There is no delay between
        /// passes, so the next pass starts as soon as the semaphore is free again.
        /// </summary>
        public Task MonitorModulesAsync(IModuleController moduleController, IProgress<Exception> exceptionsProgress, IProgress<IReadOnlyList<IModuleStateUpdate>> moduleStatesProgress, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        // A cancellation here means the semaphore was never taken, so the loop
                        // breaks before the try whose finally releases it; releasing without
                        // holding it would upset the count shared with other users.
                        await hardwareLock.WaitAsync(cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    try
                    {
                        // A fresh list each pass, so a list already reported is not changed by
                        // later passes.
                        var moduleStates = new List<IModuleStateUpdate>();

                        foreach (var module in moduleController.Modules)
                        {
                            // Modules are read one after another; if one throws, the pass stops
                            // and no list is reported for it.
                            moduleStates.Add(await GetModuleStateAsync(module, cancellationToken));
                        }

                        // Reported while the semaphore is still held; the release comes after, in
                        // the finally.
                        moduleStatesProgress.Report(moduleStates);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // This also catches the NotImplementedException for an unsupported module
                        // type, so a single unknown module ends monitoring for all of them.
                        exceptionsProgress.Report(ex);
                        break; // Exit the monitoring loop after handling the exception
                    }
                    finally
                    {
                        // Runs on every path once the semaphore was acquired, the breaks above
                        // included, so other users are not left waiting.
                        hardwareLock.Release();
                    }
                }
            });
        }

        /// <summary>
        /// The first matching interface wins, so a module implementing several of them is read only
        /// as the earliest listed; reordering these checks changes what it reports.
        /// </summary>
        private async Task<IModuleStateUpdate> GetModuleStateAsync(IModule module, CancellationToken cancellationToken)
        {
            if (module is ISwitchModule switchModule)
                return await GetSwitchModuleStateAsync(switchModule, cancellationToken);
            else if (module is IAttenuatorModule attenuatorModule)
                return await GetAttenuatorModuleStateAsync(attenuatorModule, cancellationToken);
            else if (module is IOPMModule opmModule)
                return await GetOPMModuleStateAsync(opmModule, cancellationToken);
            else if (module is IPolarizationControllerModule polarizationModule)
                return await GetPolarizationModuleStateAsync(polarizationModule, cancellationToken);
            else if (module is ISourceModule sourceModule)
                return await GetSourceModuleStateAsync(sourceModule, cancellationToken);

            // Reached only when the module matches none of the five interfaces.
            throw new NotImplementedException("Updates have not been implemented for the specified module");
        }

        private async Task<SwitchModuleStateUpdate> GetSwitchModuleStateAsync(ISwitchModule switchModule, CancellationToken cancellationToken)
        {
            var common = await switchModule.GetCommonAsync(cancellationToken);
            var channel = await switchModule.GetChannelAsync(cancellationToken);

            return new SwitchModuleStateUpdate(common, channel);
        }

        private async Task<AttenuatorModuleStateUpdate> GetAttenuatorModuleStateAsync(IAttenuatorModule attenuatorModule, CancellationToken cancellationToken)
        {
            var wavelength = await attenuatorModule.GetWavelengthAsync(cancellationToken);
            var attenuation = await attenuatorModule.GetAttenuationAsync(cancellationToken);
            EBeamBlockState beamBlockState = await attenuatorModule.GetBeamBlockStateAsync(cancellationToken);

            return new AttenuatorModuleStateUpdate(wavelength, attenuation, beamBlockState);
        }

        private async Task<OPMModuleStateUpdate> GetOPMModuleStateAsync(IOPMModule opmModule, CancellationToken cancellationToken)
        {
            var wavelength = await opmModule.GetWavelengthAsync(cancellationToken);
            EReadingMode readingMode = await opmModule.GetReadingModeAsync(cancellationToken);
            EResolution resolution = await opmModule.GetResolutionAsync(cancellationToken);
            double averagingTime = await opmModule.GetAveragingTimeAsync(cancellationToken);
            // The measured value is read after the four settings, so the reported settings are the
            // ones read just before the measurement.
            var value = await opmModule.ReadAsync(cancellationToken);

            return new OPMModuleStateUpdate(wavelength, readingMode, resolution, averagingTime, value);
        }

        public async Task<PolarizationModuleStateUpdate> GetPolarizationModuleStateAsync(IPolarizationControllerModule module, CancellationToken cancellationToken)
        {
            var index = module.Index;
            var activeState = await module.GetPolarizationStateAsync(cancellationToken);

            // No wave positions are read; passing null makes the update hold an empty list.
            return new PolarizationModuleStateUpdate(index, activeState, null);
        }

        public async Task<SourceModuleStateUpdate> GetSourceModuleStateAsync(ISourceModule sourceModule, CancellationToken cancellationToken)
        {
            var index = sourceModule.Index;
            var submodules = new List<SourceSubModuleStateUpdate>();

            // NaN marks a module that offers no case temperature reading.
            double caseTemperature = double.NaN;
            if (sourceModule is SourceModuleWithCaseTemperature caseTemperatureModule)
            {
                caseTemperature = await caseTemperatureModule.GetCaseTemperatureAsync(cancellationToken);
            }

            foreach (var sourceSubModule in sourceModule.Sources)
            {
                // Each submodule has its own try, so a failing source is skipped rather than
                // failing the whole module. Its exception, a cancellation included, only goes to
                // the console. With three sources where the second throws, SubModuleStates holds
                // the first and third, so consumers must go by Index, not list position.
                try
                {
                    var subModuleIndex = sourceSubModule.Index;

                    double powerLevel = double.NaN;
                    double absolutePower = double.NaN;
                    // For the C_Band_Swept_Source type the power level is not read and stays NaN,
                    // while the absolute power is still read.
                    if (sourceModule.Type != ESourceModuleType.C_Band_Swept_Source)
                    {
                        powerLevel = await sourceSubModule.GetPowerLevelAsync(cancellationToken);
                    }

                    absolutePower = await sourceSubModule.GetAbsolutePowerAsync(cancellationToken);

                    var state = await sourceSubModule.GetSourceStateAsync();

                    // Null, not NaN, marks a submodule without temperature control.
                    double? temperature = null;
                    if (sourceSubModule is SourceSubModuleWithTemperatureControl temperatureControlledSubModule)
                    {
                        temperature = await temperatureControlledSubModule.GetTemperatureAsync(cancellationToken);
                    }

                    // By constructor position the power level fills PowerLevel and the absolute
                    // power fills the optional AbsolutePower.
                    submodules.Add(new SourceSubModuleStateUpdate(subModuleIndex, powerLevel, state, absolutePower, temperature));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return new SourceModuleStateUpdate(index, submodules, caseTemperature);
        }
    }
}
