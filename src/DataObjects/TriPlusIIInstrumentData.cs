/*
 * Sorts the instrument's modules into one list per kind, each list starting empty, next to the
 * driver's client configuration bytes. Racks and Trays both use RackModule, while barcode readers
 * and adapters have no kind of their own and use the base Module. TriPlusIIParameterDefinition
 * describes one method parameter; its value, default and limits are untyped objects, so one class
 * serves every value type.
 */
using System.Collections.Generic;

namespace Brimerel.TriPlusII.DataObjects
{
    #region TriPlusIIInstrumentData

    /// <summary>
    /// What the instrument holds, by category, with the driver's client configuration.
    /// </summary>
    public class TriPlusIIInstrumentData
    {
        /// <summary>
        /// Stays null until it is assigned, unlike the lists below.
        /// </summary>
        public byte[] ClientConfiguration;
        public List<SyringeModule> Syringes = new List<SyringeModule>();
        public List<InjectorModule> Injectors = new List<InjectorModule>();
        public List<WashStationModule> WashStations = new List<WashStationModule>();
        public List<AgitatorModule> Agitators = new List<AgitatorModule>();
        public List<CooledTrayModule> CooledTrays = new List<CooledTrayModule>();
        public List<ConditioningStationModule> ConditioningStations = new List<ConditioningStationModule>();
        public List<ArrowConditioningStationModule> ArrowConditioningStations = new List<ArrowConditioningStationModule>();
        public List<HeatexStirrerModule> HeatexStirrers = new List<HeatexStirrerModule>();
        public List<RackModule> Racks = new List<RackModule>();
        public List<RackModule> Trays = new List<RackModule>();
        public List<Module> BarcodeReaders = new List<Module>();
        public List<Module> Adapters = new List<Module>();
        public List<WaterRemovalModule> WaterRemovalStations = new List<WaterRemovalModule>();
    }

    #endregion

    #region TriPlusIIParameterDefinition

    /// <summary>
    /// One method parameter as the method editor shows it.
    /// </summary>
    public class TriPlusIIParameterDefinition
    {
        public string Name;
        public string DisplayName;
        public string Description;
        public string UnitSymbol;
        public string ValueType;
        public bool IsReferenceType;
        public List<Module> Modules = new List<Module>();
        /// <summary>
        /// Value, DefaultValue, MinValue and MaxValue are object, so a reader must cast them to the
        /// type that ValueType describes.
        /// </summary>
        public object Value;
        public object DefaultValue;
        public object MinValue;
        public object MaxValue;
        public List<string> Options = new List<string>();
        public List<string> OptionValues = new List<string>();
    }

    #endregion
}
