/*
 * Carries one switch module's common and channel values; OSXRunner reports one per module, in
 * module order.
 */
namespace XNDashboard.Runners
{
    internal class ModuleStateUpdate
    {
        public ModuleStateUpdate(int common, int channel)
        {
            Common = common;
            Channel = channel;
        }

        public int Common { get; private set; }

        public int Channel { get; private set; }
    }
}
