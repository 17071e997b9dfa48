/*
 * Carries the power and a nullable temperature for a source submodule, both fixed by the
 * constructor.
 */
namespace XNDashboard.Settings.Modules
{
    class SourceSubModuleSettings : IModuleSettings
    {
        public SourceSubModuleSettings(double power, double? temperature)
        {
            Power = power;
            Temperature = temperature;
        }

        public double Power { get; private set; }
        public double? Temperature { get; private set; }
    }
}
