namespace XNDashboard.Runners.State
{
    /// <summary>
    /// One module's state as read by the runner, handed to that module's view model.
    /// </summary>
    internal interface IModuleStateUpdate
    {
    }
}
