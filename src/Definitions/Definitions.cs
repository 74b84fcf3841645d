/*
 * Gives the kinds that the module classes record for syringes, injectors, wash stations and water
 * removal stations, plus a monitor kind. Where Unknown is present it is first, so it is the
 * default value 0.
 */
namespace Brimerel.TriPlusII.Definitions
{
    public enum eSyringeType
    {
        Unknown,
        GasSyringe,
        LiquidSyringe,
        SPME,
        SPMEArrow,
        ITEX
    }

    public enum eInjectorType
    {
        Unknown,
        Standard,
        OC,
        SPMEArrow
    }

    public enum eModuleWashStationType
    {
        Unknown,
        Standard,
        LargeVolume,
        Fast
    }

    /// <summary>
    /// This enum has no Unknown, so a field left unset reads as WashStation.
    /// </summary>
    public enum eModuleWaterRemovalStationType
    {
        WashStation,
        FixedPosition
    }

    public enum eMonitorType
    {
        OfflineCommand,
        StatusMonitor,
        VirtualTerminal
    }
}
