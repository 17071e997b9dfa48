// Stand-in for the Cybevel.Core presentation layer: presenters (windows that show content and
// messages) kept by key, and the dialog service that shows through them.
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Cybevel.Core.Presentation
{
    /// <summary>
    /// Content that a presenter shows.
    /// </summary>
    public class WindowedControl : UserControl
    {
    }

    public interface IPresenter<T>
    {
        void Present(T content);
        void GoBack(T previousContent);
        Task ShowError(string errorMessage, string title = "");
        Task ShowMessage(string message, string title = "");
    }

    public interface IPresenterMap<T>
    {
        void Add(IPresenter<T> presenter, string key);
        IPresenter<T> this[string key] { get; }
    }

    public class PresenterMap<T> : IPresenterMap<T>
    {
        private readonly Dictionary<string, IPresenter<T>> presenters = new Dictionary<string, IPresenter<T>>();

        public void Add(IPresenter<T> presenter, string key) => presenters[key] = presenter;

        public IPresenter<T> this[string key] => presenters[key];
    }

    public interface IDialogService
    {
        Task ShowErrorAsync(string message, string title = "", string presenterKey = null);
        Task ShowMessageAsync(string message, string title = "");
    }
}
