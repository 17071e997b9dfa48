/*
 * Code-behind whose blur panel changes tint opacity with the theme: 0.25 under the dark theme and
 * 0.75 otherwise, reapplied on each theme change.
 */
using System.Windows;
using System.Windows.Controls;
using ModernWpf;

namespace XNDashboard.UserControls
{
    public partial class DevicePoppedOutControl : UserControl
    {
        public DevicePoppedOutControl()
        {
            InitializeComponent();
        }

        private void BlurPanel_ActualThemeChanged(object sender, RoutedEventArgs e)
        {
            BlurPanel.TintOpacity = ThemeManager.GetActualTheme(BlurPanel) == ElementTheme.Dark ? 0.25 : 0.75;
        }
    }
}
