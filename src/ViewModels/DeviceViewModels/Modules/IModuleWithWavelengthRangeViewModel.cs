/*
 * Integer wavelength minimum, maximum and current value, read-only, for a module view model.
 */
namespace XNDashboard.ViewModels.DeviceViewModels.Modules
{
    interface IModuleWithWavelengthRangeViewModel
    {
        int MinimumWavelength { get; }
        int MaximumWavelength { get; }
        int CurrentWavelength { get; }
    }
}
