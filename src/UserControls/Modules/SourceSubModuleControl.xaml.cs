/*
 * Code-behind for a source submodule view; it only loads its markup.
 */
using System.Windows.Controls;

namespace XNDashboard.UserControls.Modules
{
    public partial class SourceSubModuleControl : UserControl
    {
        public SourceSubModuleControl()
        {
            InitializeComponent();
        }
    }
}
