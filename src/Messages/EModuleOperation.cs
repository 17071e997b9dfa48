/*
 * Lists module operations: settings, beam block, attenuation, channel and common changes,
 * reference, dark, polarization and source toggling.
 */
namespace XNDashboard.Messages
{
    enum EModuleOperation
    {
        ApplySettings,
        ToggleBeamBlock,
        Attenuate,
        ChangingChannel,
        ChangingCommon,
        Reference,
        Dark,
        SwitchToPolarizationState,
        ToggleOnAllSources,
        ToggleOffAllSources,
        ToggleSource
    }
}
