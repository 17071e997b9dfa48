namespace XNDashboard.Settings.Modules
{
    /// <summary>
    /// Settings that the user applies to one module.
    /// </summary>
    interface IModuleSettings
    {
    }
}
