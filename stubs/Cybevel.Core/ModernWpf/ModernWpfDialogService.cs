// Stand-in for the Cybevel.Core dialog service for ModernWpf windows: shows errors and messages
// through the presenter registered under the given key ("default" when none is given).
using System.Threading.Tasks;
using Cybevel.Core.Presentation;

namespace Cybevel.Core.ModernWpf
{
    public class ModernWpfDialogService : IDialogService
    {
        private readonly IPresenterMap<WindowedControl> presenterMap;

        public ModernWpfDialogService(IPresenterMap<WindowedControl> presenterMap)
        {
            this.presenterMap = presenterMap;
        }

        public Task ShowErrorAsync(string message, string title = "", string presenterKey = null)
        {
            return presenterMap[presenterKey ?? "default"].ShowError(message, title);
        }

        public Task ShowMessageAsync(string message, string title = "")
        {
            return presenterMap["default"].ShowMessage(message, title);
        }
    }
}
