/*
 * Holds a module's position and its common and channel counts, all fixed by the constructor and
 * read-only outside the class.
 */
using Cybevel.Hardware.Devices.Modular.Modules;

namespace XNDashboard.Hardware
{
    class Module
    {
        public Module(int index, int numberOfCommons, int numberOfChannels)
        {
            Index = index;
            NumberOfChannels = numberOfChannels;
            NumberOfCommons = numberOfCommons;
        }

        public int Index { get; private set; }
        public int NumberOfChannels { get; private set; }
        public int NumberOfCommons { get; private set; }
    }
}
