/*
 * Code-behind for an attenuator module view; it only loads its markup.
 */
namespace XNDashboard.UserControls.Modules
{
    public partial class AttenuatorModuleControl : System.Windows.Controls.UserControl
    {
        public AttenuatorModuleControl()
        {
            InitializeComponent();
        }
    }
}
