// Stand-in for the Cybevel.Core navigation: each view model is mapped to its view; navigating
// binds the view to the view model, presents it on the keyed presenter and announces it with a
// NavigatedMessage on the default messenger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Cybevel.Core.Messages;
using Cybevel.Core.Presentation;

namespace Cybevel.Core.Messages
{
    public class NavigatedMessage
    {
        public NavigatedMessage(object destination)
        {
            Destination = destination;
        }

        public object Destination { get; }
    }
}

namespace Cybevel.Core.Navigation
{
    public interface INavigationMap<T>
    {
        void Add(object viewModel, T view);
        (object viewModel, T view) Find<TViewModel>();
    }

    public class NavigationMap<T> : INavigationMap<T>
    {
        private readonly List<(object viewModel, T view)> entries = new List<(object viewModel, T view)>();

        public void Add(object viewModel, T view) => entries.Add((viewModel, view));

        public (object viewModel, T view) Find<TViewModel>() => entries.First(entry => entry.viewModel is TViewModel);
    }

    public interface INavigationService
    {
        Task NavigateToAsync<TViewModel>(string presenterKey, CancellationToken cancellationToken);
        Task GoBackAsync();
    }

    public class NavigationService<T> : INavigationService where T : FrameworkElement
    {
        private readonly IPresenterMap<T> presenterMap;
        private readonly INavigationMap<T> navigationMap;
        private readonly Stack<(string presenterKey, object viewModel, T view)> history = new Stack<(string presenterKey, object viewModel, T view)>();

        public NavigationService(IPresenterMap<T> presenterMap, INavigationMap<T> navigationMap)
        {
            this.presenterMap = presenterMap;
            this.navigationMap = navigationMap;
        }

        public Task NavigateToAsync<TViewModel>(string presenterKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (viewModel, view) = navigationMap.Find<TViewModel>();
            Show(presenterKey, viewModel, view);
            history.Push((presenterKey, viewModel, view));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the view before the current one again; with no earlier view nothing changes.
        /// </summary>
        public Task GoBackAsync()
        {
            if (history.Count > 1)
            {
                var current = history.Pop();
                var (presenterKey, viewModel, view) = history.Peek();
                view.DataContext = viewModel;
                presenterMap[current.presenterKey].GoBack(view);
                WeakReferenceMessenger.Default.Send(new NavigatedMessage(viewModel));
            }
            return Task.CompletedTask;
        }

        private void Show(string presenterKey, object viewModel, T view)
        {
            view.DataContext = viewModel;
            presenterMap[presenterKey].Present(view);
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(viewModel));
        }
    }
}
