using Brimerel.TriPlusII.Definitions;

// The module classes stand in the parent of the manager's namespace. The manager imports
// System.Reflection, whose Module would make a Module from an imported namespace ambiguous.
namespace Brimerel.TriPlusII
{
    #region Module

    /// <summary>
    /// One instrument module: its name and its address text.
    /// </summary>
    public class Module
    {
        public string ID;
        public string Address;
    }

    #endregion

    #region Module kinds

    public class SyringeModule : Module
    {
        /// <summary>
        /// In µL.
        /// </summary>
        public double Volume;

        /// <summary>
        /// In mm.
        /// </summary>
        public double Length;
        public eSyringeType Type;
    }

    public class InjectorModule : Module
    {
        public eInjectorType Type;
    }

    public class WashStationModule : Module
    {
        public eModuleWashStationType Type;
    }

    public class AgitatorModule : Module
    {
    }

    public class CooledTrayModule : Module
    {
    }

    public class ConditioningStationModule : Module
    {
    }

    public class ArrowConditioningStationModule : Module
    {
    }

    public class HeatexStirrerModule : Module
    {
    }

    /// <summary>
    /// A rack or a tray.
    /// </summary>
    public class RackModule : Module
    {
        public string Description;
        public int Count;
        public string TrayType;
    }

    public class WaterRemovalModule : Module
    {
        public eModuleWaterRemovalStationType Type;
    }

    #endregion
}
