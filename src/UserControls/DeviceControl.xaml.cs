/*
 * Base control that exposes a pop-out message flag and its inverse for data binding; both are
 * reported as changed together whenever the flag is set, starting true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace XNDashboard.UserControls
{
    public class DeviceControl : UserControl, INotifyPropertyChanged
    {
        bool displayPopOutMessage;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DeviceControl() : base()
        {
            DisplayPopOutMessage = true;
        }

        public bool DisplayPopOutMessage
        {
            get => displayPopOutMessage;
            set
            {
                displayPopOutMessage = value;
                NotifyPropertyChanged(nameof(DisplayPopOutMessage));
                // The computed inverse has no setter of its own, so its change must be raised here
                // for bindings on it to refresh.
                NotifyPropertyChanged(nameof(DoNotDisplayPopOutMessage));
            }
        }

        public bool DoNotDisplayPopOutMessage => !DisplayPopOutMessage;
    }
}
