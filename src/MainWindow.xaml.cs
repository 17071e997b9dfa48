/*
 * Main window that acts as the presenter for navigation. It puts each presented control into its
 * frame and shows messages through one shared dialog. Every message method writes that dialog's
 * title and text and then returns the dialog's ShowAsync task, so all callers work on the same
 * dialog state.
 */
using Cybevel.Core.Presentation;
using System.Windows;
using System.Windows.Controls;
using XNDashboard.ViewModels;
using System.Windows.Markup;
using ModernWpf.Controls;
using System.Threading.Tasks;
using System;

namespace XNDashboard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IPresenter<WindowedControl>
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }

        #region IPresenter

        public WindowedControl CurrentContent { get; private set; }

        /// <summary>
        /// Records the content as current and places it in the frame, replacing whatever was shown
        /// before.
        /// </summary>
        public void Present(WindowedControl content)
        {
            CurrentContent = content;
            applicationFrame.Content = content;
        }

        public void GoBack(WindowedControl previousContent)
        {

        }

        public Task ShowError(string errorMessage, string title = "")
        {
            return ShowMessage(errorMessage, title);
        }

        /// <summary>
        /// Only the exception's Message is shown.
        /// </summary>
        public Task ShowError(Exception error, string title = "")
        {
            return ShowMessage(error.Message, title);
        }

        /// <summary>
        /// Button texts are not set here, so the dialog keeps whatever ShowMessageAndGetResponse
        /// last assigned.
        /// </summary>
        public Task ShowMessage(string message, string title = "")
        {
            Dialog.Title = title;
            MessageTextBlock.Text = message;
            return Dialog.ShowAsync();
        }

        public Task<ContentDialogResult> ShowMessageAndGetResponse(string message, string title = "", string primaryText = "OK", string secondaryText = "Cancel", string closeText = "")
        {
            Dialog.Title = title;
            MessageTextBlock.Text = message;
            Dialog.PrimaryButtonText = primaryText;
            Dialog.SecondaryButtonText = secondaryText;
            Dialog.CloseButtonText = closeText;
            return Dialog.ShowAsync();
        }
        #endregion
    }
}
