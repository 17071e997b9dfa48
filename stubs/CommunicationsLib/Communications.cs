// Stands in for the connection base types of the outside CommunicationsLib library: a text
// connection to an instrument, a connection that can list the addresses it may reach, and USB.
namespace CommunicationsLib
{
    public abstract class Communications
    {
        public string Address { get; set; }

        public abstract bool Open { get; set; }

        /// <summary>Sends the command and returns the instrument's reply line.</summary>
        public abstract string Query(string command);
    }

    public abstract class AddressQueryableCommunications : Communications
    {
        public abstract string[] GetAllAddresses();
    }

    /// <summary>The project only compares a connection's type with this one.</summary>
    public class USB
    {
    }
}
