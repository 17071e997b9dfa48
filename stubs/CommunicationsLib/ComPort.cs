// Stands in for CommunicationsLib's serial-port connection, on System.IO.Ports.
using System.IO.Ports;

namespace CommunicationsLib
{
    public class ComPort : AddressQueryableCommunications
    {
        private readonly SerialPort port = new SerialPort();

        public int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }

        public int WriteTimeout { get => port.WriteTimeout; set => port.WriteTimeout = value; }

        public override bool Open
        {
            get => port.IsOpen;
            set
            {
                if (value && !port.IsOpen)
                {
                    port.PortName = Address;
                    port.Open();
                }
                else if (!value)
                {
                    port.Close();
                }
            }
        }

        public override string[] GetAllAddresses() => SerialPort.GetPortNames();

        public override string Query(string command)
        {
            port.Write(command);
            return port.ReadLine().TrimEnd('\r');
        }
    }
}
