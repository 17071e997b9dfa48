/*
 * Code-behind for the main page that only builds its XAML content; ViewLocatorService creates it
 * for MainViewModel and sets its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cybevel.Core.Presentation;
using Cybevel.Core.ViewModel;
using XNDashboard.Pages;
using XNDashboard.ViewModels;

namespace XNDashboard.Pages
{
    public partial class MainPage : WindowedControl
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
