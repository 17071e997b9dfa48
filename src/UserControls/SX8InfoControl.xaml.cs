using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModernWpf.Controls;

namespace XNDashboard.UserControls
{
    public partial class SX8InfoControl : UserControl
    {
        public SX8InfoControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hooks the presenter only when focus has landed on a FlyoutPresenter. Otherwise nothing
        /// is redirected.
        /// </summary>
        private void addressTextBox_LostFocus(object sender, RoutedEventArgs e)
        {

            //Since the text box is in a flyout, when closed the focus returns to the main window. Which cause exceptions in our validation rule that expected a flyout presenter
            IInputElement focusedElement = FocusManager.GetFocusedElement(Window.GetWindow(this));
            // This is an exact type match, so subclasses of FlyoutPresenter are not hooked.
            if (focusedElement != null && focusedElement.GetType() == typeof(FlyoutPresenter)) ((FlyoutPresenter)focusedElement).GotFocus += FlyoutPresenter_GotFocus;
        }

        /// <summary>
        /// One-shot handler: it unsubscribes right after moving focus back to the address box.
        /// </summary>
        private void FlyoutPresenter_GotFocus(object sender, RoutedEventArgs e)
        {
            //When the flyou gains focus, we set the text box in focus, and prevent the previous exception
            addressTextBox.Focus();
            ((FlyoutPresenter)sender).GotFocus -= FlyoutPresenter_GotFocus;
        }
    }
}
