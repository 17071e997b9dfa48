// Stands in for the legacy SX8 switch itself, as it sits on the simulated GPIB bus of GPIBIO: two
// 1xN switch modules (8 and 4 channels, channel 0 meaning none), a command set and a bus address,
// all kept here and changed by the commands it receives.
using System.Collections.Generic;

namespace CommunicationsLib
{
    internal class SimulatedSX8
    {
        private readonly object gate = new object();
        private readonly int[] channelCounts = { 8, 4 };
        private readonly int[] channels = new int[2];
        private int commandSet = 3;

        public int Address { get; private set; } = 5;

        /// <summary>
        /// Runs the ';'-separated commands in order and returns the replies of the queries among
        /// them joined by ';' (empty when none asked). Returns null when the instrument is not at
        /// this address or a command is unknown or out of range: it then answers nothing.
        /// </summary>
        public string Answer(int address, string command)
        {
            lock (gate)
            {
                if (address != Address)
                    return null;

                var replies = new List<string>();
                foreach (var part in command.Trim().Split(';'))
                {
                    var reply = Execute(part.Trim().ToUpperInvariant());
                    if (reply is null)
                        return null;
                    if (reply.Length > 0)
                        replies.Add(reply);
                }
                return string.Join(";", replies);
            }
        }

        private string Execute(string command)
        {
            var words = command.Split(' ', 2);
            string head = words[0];
            bool hasValue = int.TryParse(words.Length == 2 ? words[1] : null, out int value);

            switch (head)
            {
                case "*IDN?": return "SIM,SX8,80001,3.13";
                case "*OPC?": return "1";
                case "CFG:SWT:NUM?": return channelCounts.Length.ToString();
                case "CFG:CMDSET?": return commandSet.ToString();
                case "CFG:CMDSET" when hasValue && value >= 1 && value <= 3:
                    commandSet = value;
                    return "";
                case ":SYST:COMM:GPIB:ADDR?": return Address.ToString();
                case ":SYST:COMM:GPIB:ADDR" when hasValue && value >= 1 && value <= 30:
                    Address = value;
                    return "";
            }

            // Module commands carry the 1-based module number: CFG:SWTn:END?, CLOSEn?, CLOSEn m.
            if (head.StartsWith("CFG:SWT") && head.EndsWith(":END?") && Module(head[7..^5], out int i))
                return channelCounts[i].ToString();
            if (head.StartsWith("CLOSE") && head.EndsWith("?") && Module(head[5..^1], out i))
                return channels[i].ToString();
            if (head.StartsWith("CLOSE") && Module(head[5..], out i) && hasValue && value >= 0 && value <= channelCounts[i])
            {
                channels[i] = value;
                return "";
            }
            return null;
        }

        private bool Module(string number, out int index)
        {
            index = int.TryParse(number, out int n) ? n - 1 : -1;
            return index >= 0 && index < channelCounts.Length;
        }
    }
}
