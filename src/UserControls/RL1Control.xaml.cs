/*
 * Code-behind for a DeviceControl subclass that only loads its markup.
 */
namespace XNDashboard.UserControls
{
    public partial class RL1Control : DeviceControl
    {
        public RL1Control()
        {
            InitializeComponent();
        }
    }
}
