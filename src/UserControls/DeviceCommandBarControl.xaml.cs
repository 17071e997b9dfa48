/*
 * Code-behind for a WPF user control; its only logic is loading the XAML-defined content when the
 * control is constructed.
 */
using ModernWpf.Controls;
using System.Windows;
using System.Windows.Controls;
using XNDashboard.Settings;
using XNDashboard.ViewModels.DeviceViewModels;
using XNDashboard.ViewModels.DeviceViewModels.Modules;

namespace XNDashboard.UserControls
{
    /// <summary>
    /// Interaction logic for DeviceCommandBarControl.xaml
    /// </summary>
    public partial class DeviceCommandBarControl : UserControl
    {
        public DeviceCommandBarControl()
        {
            InitializeComponent();
        }
    }
}
