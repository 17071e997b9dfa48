/*
 * Declares a pair of operations, PopOut and PopIn, each given the view model concerned.
 */
using Cybevel.Core.ViewModel;

namespace XNDashboard.Services
{
    interface IPopOutManagerService
    {
        void PopOut(ViewModelBase viewModel);
        void PopIn(ViewModelBase viewModel);
    }
}
