// Stands in for CommunicationsLib's GPIB connection. The bus it reaches is simulated: one SX8
// (SimulatedSX8) listens on it, at the address it keeps; nothing else answers.
using System;
using CommunicationsLib.DataTypes;

namespace CommunicationsLib
{
    public class GPIBIO : AddressQueryableCommunications
    {
        private static readonly SimulatedSX8 bus = new SimulatedSX8();
        private bool open;

        public GPIBIO()
        {
        }

        public GPIBIO(int address)
        {
            Address = address.ToString();
        }

        public TimeoutValue Timeout { get; set; }

        public override bool Open { get => open; set => open = value; }

        /// <summary>Lists the bus addresses where a listener answers.</summary>
        public override string[] GetAllAddresses() => new[] { bus.Address.ToString() };

        /// <summary>
        /// Throws TimeoutException when nothing at this address answers (no listener, or a command
        /// the instrument rejects).
        /// </summary>
        public override string Query(string command)
        {
            if (!open)
                throw new InvalidOperationException("The GPIB connection is not open.");

            return bus.Answer(int.Parse(Address), command)
                ?? throw new TimeoutException($"No answer from GPIB address {Address} within {Timeout}.");
        }
    }
}
