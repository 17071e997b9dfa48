/*
 * Carries one numeric result value, fixed by the constructor.
 */
namespace XNDashboard.Messages
{
    class NewResultMessage
    {
        public NewResultMessage(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }
    }
}
