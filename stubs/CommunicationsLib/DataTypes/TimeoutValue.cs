// Stands in for CommunicationsLib's GPIB timeout values (only the one the project uses).
namespace CommunicationsLib.DataTypes
{
    public enum TimeoutValue
    {
        I3s
    }
}
