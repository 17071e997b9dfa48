/*
 * Code-behind for a DeviceControl subclass that only loads its markup.
 */
namespace XNDashboard.UserControls
{
    public partial class ModuleControllerControl : DeviceControl
    {
        public ModuleControllerControl()
        {
            InitializeComponent();
        }
    }
}
