/*
 * Exposes a single WPF Frame in which page content can be hosted.
 */
using System.Windows.Controls;

namespace XNDashboard
{
    interface IViewPresenter
    {
        Frame Frame { get; }
    }
}
