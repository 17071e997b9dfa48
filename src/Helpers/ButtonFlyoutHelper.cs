using ModernWpf.Controls;
using ModernWpf.Controls.Primitives;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace XNDashboard.Helpers
{
    /// <summary>
    /// There is a problem with setting the IsOpen property of FlyoutService. Therefore, this delegate is created
    /// to solve the problem, until it is fixed.
    /// The main problem is that the first time, the IsOpen property is set and the window opens, there is use of
    /// XamlReader. If the IsOpen is set to false and then to true, then the window is just opened
    /// This should not happen.
    /// </summary>
    internal static class ButtonFlyoutHelper
    {
        /// <summary>
        /// Static, so every flyout and button added here stays referenced for the whole life of the
        /// application.
        /// </summary>
        private static Dictionary<FlyoutBase, Button> flyoutButtonMap = new Dictionary<FlyoutBase, Button>();
        #region IsOpen
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.RegisterAttached("IsOpen", typeof(bool), typeof(ButtonFlyoutHelper), 
                new PropertyMetadata(false, OnIsOpenChanged, OnCoerceValue));

        public static bool GetIsOpen(Button button) => (bool)button.GetValue(IsOpenProperty);
        /// <summary>
        /// When the button is disabled the call is dropped, so IsOpen keeps its old value.
        /// </summary>
        public static void SetIsOpen(Button button, bool value) 
        { 
            //If the button is enabled, then the IsOpen can be set to true. Otherwise it doesn't work well
            if (button.IsEnabled) 
                button.SetValue(IsOpenProperty, value); 
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            var flyout = FlyoutService.GetFlyout(button);

            // A disabled button, or a button with no flyout, ignores the change completely.
            if (button.IsEnabled && flyout != null)
            {
                if ((bool)e.NewValue == true)
                {
                    // While the flyout is open only Closed is handled, so a user dismissal resets
                    // IsOpen to false. While it is closed only Opened is handled, so opening it
                    // another way sets IsOpen back to true.
                    flyout.Opened -= FlyoutBase_Opened;
                    flyout.Closed += FlyoutBase_Closed;
                    flyout.ShowAt(button);
                    // This cast assumes that the flyout set on the button is a Flyout and not some
                    // other FlyoutBase.
                    FocusContent((Flyout)flyout);
                }
                else
                {
                    flyout.Opened += FlyoutBase_Opened;
                    flyout.Closed -= FlyoutBase_Closed;
                    flyout.Hide();
                }
            }
        }

        private static void FocusContent(Flyout flyout)
        {
            if (flyout.Content.Focusable)
                flyout.Content.Focus();
            else
            {
                if (flyout.Content is Panel panel)
                {
                    FocusPanelContent(panel);
                }
            }
        }

        /// <summary>
        /// Depth first, this focuses the first focusable element found in nested panels. It returns
        /// false when none is found, and elements that are neither panels nor focusable are
        /// skipped.
        /// </summary>
        private static bool FocusPanelContent(Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is Panel childPanel)
                {
                    if (FocusPanelContent(childPanel))
                        return true;
                    continue;
                }
                if (((UIElement)child).Focusable) 
                { 
                    ((UIElement)child).Focus();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first coercion for each flyout records its button and wires the closed-state
        /// handlers at once, before any change notification arrives; a change to true then opens
        /// the flyout through OnIsOpenChanged.
        /// </summary>
        private static object OnCoerceValue(DependencyObject d, object baseValue)
        {
            var button = (Button)d;
            var flyout = FlyoutService.GetFlyout(button);

            if (flyout != null)
            {
                if (!flyoutButtonMap.ContainsKey(flyout))
                {
                    flyoutButtonMap.Add(flyout, button);
                    OnIsOpenChanged(button, new DependencyPropertyChangedEventArgs(IsOpenProperty, false, false));
                }
            }

            return baseValue;
        }

        /// <summary>
        /// Handlers look up the button through the map, so each flyout must already have been
        /// registered by OnCoerceValue.
        /// </summary>
        private static void FlyoutBase_Opened(object sender, object e)
        {
            SetIsOpen(flyoutButtonMap[(FlyoutBase)sender], true);
        }

        private static void FlyoutBase_Closed(object sender, object e)
        {
            SetIsOpen(flyoutButtonMap[(FlyoutBase)sender], false);
        }
        #endregion
    }
}
