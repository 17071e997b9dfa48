// Stands in for Cybevel.Hardware.AssemblyResolvers.VisaResolver and Cybevel.Hardware.Exceptions of the Cybevel
// instrument library.
namespace Cybevel.Hardware.AssemblyResolvers
{
    public static class VisaResolver
    {
        /// <summary>The real one points assembly loading at the installed VISA runtime; the simulated instruments need none.</summary>
        public static void Initialize()
        {
        }
    }
}

namespace Cybevel.Hardware.Exceptions
{
    /// <summary>An instrument answered something the driver did not expect.</summary>
    public class UnexpectedDeviceResponseException : System.Exception
    {
    }
}
