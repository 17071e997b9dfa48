// Stand-ins for the ModernWpf flyouts: a flyout opens its content in a popup under the element it
// is shown at, and a button that carries one through FlyoutService opens it when clicked.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using ModernWpf.Controls;
using ModernWpf.Controls.Primitives;

namespace ModernWpf.Controls.Primitives
{
    public abstract class FlyoutBase : DependencyObject
    {
        private Popup popup;

        public event EventHandler<object> Opened;
        public event EventHandler<object> Closed;

        protected abstract FlyoutPresenter CreatePresenter();

        public void ShowAt(FrameworkElement placementTarget)
        {
            if (popup != null && popup.IsOpen)
                return;

            var presenter = CreatePresenter();
            // The content is not in the target's tree, so it takes the target's data context.
            presenter.DataContext = placementTarget.DataContext;
            popup = new Popup { Child = presenter, PlacementTarget = placementTarget, Placement = PlacementMode.Bottom, StaysOpen = false };
            popup.Closed += (s, e) =>
            {
                presenter.Content = null;
                Closed?.Invoke(this, null);
            };
            popup.IsOpen = true;
            Opened?.Invoke(this, null);
        }

        public void Hide()
        {
            if (popup != null)
                popup.IsOpen = false;
        }
    }

    public static class FlyoutService
    {
        public static readonly DependencyProperty FlyoutProperty =
            DependencyProperty.RegisterAttached("Flyout", typeof(FlyoutBase), typeof(FlyoutService),
                new PropertyMetadata(null, OnFlyoutChanged));

        public static FlyoutBase GetFlyout(DependencyObject element) => (FlyoutBase)element.GetValue(FlyoutProperty);

        public static void SetFlyout(DependencyObject element, FlyoutBase value) => element.SetValue(FlyoutProperty, value);

        private static void OnFlyoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonBase button && e.OldValue == null)
                button.Click += (s, args) => GetFlyout(button)?.ShowAt(button);
        }
    }
}

namespace ModernWpf.Controls
{
    [ContentProperty(nameof(Content))]
    public class Flyout : FlyoutBase
    {
        public UIElement Content { get; set; }

        protected override FlyoutPresenter CreatePresenter() => new FlyoutPresenter { Content = Content };
    }
}
