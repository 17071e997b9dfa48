using System;
using System.Windows;
using XNDashboard.ViewModels.DeviceViewModels;

namespace XNDashboard.Windows
{
    /// <summary>
    /// Window of a popped-out device: it shows the device's panel for its DataContext, without the
    /// popped-out message.
    /// </summary>
    public partial class DeviceWindow : Window
    {
        public DeviceWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing the window by hand embeds the device again, as its Embed button does. This runs
        /// after the close, when the pop-out service has already dropped the window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (DataContext is DeviceViewModel device)
                Dispatcher.InvokeAsync(() => device.EmbedCommand.Execute(null));
        }
    }
}
