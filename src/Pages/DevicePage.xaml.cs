using System.Windows.Controls;

namespace XNDashboard.Pages
{
    /// <summary>
    /// Interaction logic for DevicePage.xaml
    /// </summary>
    public partial class DevicePage : Page
    {
        /// <summary>
        /// Standard XAML page constructor; InitializeComponent loads the markup.
        /// </summary>
        public DevicePage()
        {
            InitializeComponent();
        }
    }
}
