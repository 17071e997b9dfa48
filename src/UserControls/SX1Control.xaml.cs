/*
 * Code-behind for a DeviceControl subclass that swaps the item template of its two repeaters as
 * their data contexts change. A null context gets an empty template. Otherwise the repeater gets
 * the channels or commons template from the control's resources.
 */
using ModernWpf.Controls;
using System.Windows;

namespace XNDashboard.UserControls
{
    public partial class SX1Control : DeviceControl
    {
        public SX1Control()
        {
            InitializeComponent();
        }

        private void ItemsRepeater_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //Set Or Clear Template When neccesary
            if (e.NewValue is null) ((ItemsRepeater)sender).ItemTemplate = new DataTemplate();
            else ((ItemsRepeater)sender).ItemTemplate = Resources["ChannelsTemplate"];
        }

        private void CommonsItemsRepeater_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //Set Or Clear Template When neccesary
            if (e.NewValue is null) ((ItemsRepeater)sender).ItemTemplate = new DataTemplate();
            else ((ItemsRepeater)sender).ItemTemplate = Resources["CommonsTemplate"];
        }
    }
}
