// Stand-in for the PAL Plus driver: the modules, trays, tray positions and system information of
// the simulated instrument, as read from the instrument XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.PalPlusObjects.Specialized.PalSystem;

namespace Ctc.Palplus.Integration.Driver.Modules
{
    #region Module

    /// <summary>
    /// A module answers to the type names listed in its Types; the first is its ModuleTypeName.
    /// </summary>
    internal class Module : IModule
    {
        private readonly string[] m_types;
        private readonly ParameterCollection m_parameters;
        private readonly List<ModuleReference> m_children;

        public Module(string name, Uri address, string[] types, ParameterCollection parameters, List<ModuleReference> children)
        {
            Name = name;
            Address = address;
            m_types = types;
            m_parameters = parameters;
            m_children = children;
        }

        public string Name { get; }

        public Uri Address { get; }

        public string ModuleTypeName
        {
            get
            {
                return (m_types.Length > 0) ? m_types[0] : string.Empty;
            }
        }

        public IEnumerable<string> Types
        {
            get
            {
                return m_types;
            }
        }

        /// <summary>
        /// A copy, so callers cannot change the instrument.
        /// </summary>
        public ParameterCollection GetParameters()
        {
            return m_parameters.Clone();
        }

        public bool IsType<T>()
        {
            return HasType(typeof(T).Name);
        }

        public IModuleReference GetChildByName(string name)
        {
            return m_children.FirstOrDefault(c => c.Name == name);
        }

        internal bool HasType(string typeName)
        {
            return m_types.Contains(typeName, StringComparer.Ordinal);
        }
    }

    #endregion

    #region ModuleReference

    internal sealed class ModuleReference : IModuleReference
    {
        public ModuleReference(string name, Uri address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public Uri Address { get; }
    }

    #endregion
}

namespace Ctc.Palplus.Integration.Driver.Entities
{
    using Ctc.Palplus.Integration.Driver.Modules;

    #region Tray

    /// <summary>
    /// A module whose Types hold ITray: Count positions (1..Count) in the tray holder named by
    /// Container, some of them holding a vial.
    /// </summary>
    internal sealed class Tray : Module, ITray
    {
        private readonly List<SamplePosition> m_positions = new List<SamplePosition>();

        public Tray(string name, Uri address, string[] types, ParameterCollection parameters, List<ModuleReference> children,
                    string container, int count, IDictionary<int, string> vials)
            : base(name, address, types, parameters, children)
        {
            Container = container;
            for (int index = 1; index <= count; index++)
            {
                string barcode;
                bool hasVial = vials.TryGetValue(index, out barcode);
                m_positions.Add(new SamplePosition(this, index, hasVial, barcode));
            }
        }

        public string Container { get; }

        public IReadOnlyList<SamplePosition> Positions
        {
            get
            {
                return m_positions;
            }
        }

        /// <summary>
        /// The position of that index, or null outside 1..Count.
        /// </summary>
        public SamplePosition GetPosition(int index)
        {
            return ((index >= 1) && (index <= m_positions.Count)) ? m_positions[index - 1] : null;
        }
    }

    #endregion

    #region SamplePosition

    /// <summary>
    /// One position of a tray. The instrument keeps one object per position for its lifetime.
    /// </summary>
    internal sealed class SamplePosition : ISamplePosition
    {
        private readonly Tray m_tray;

        public SamplePosition(Tray tray, int index, bool hasVial, string barcode)
        {
            m_tray = tray;
            Index = index;
            HasVial = hasVial;
            Barcode = barcode;
            Location = tray.Name + ":" + index.ToString(CultureInfo.InvariantCulture);
        }

        public int Index { get; }

        public Uri TrayAddress
        {
            get
            {
                return m_tray.Address;
            }
        }

        public string Location { get; }

        public bool HasVial { get; }

        /// <summary>
        /// The vial's barcode, or null when it has none.
        /// </summary>
        public string Barcode { get; }
    }

    #endregion

    #region SystemInformation

    internal sealed class SystemInformation : ISystemInformation
    {
        public SystemInformation(string typeInformation, string productVersion, string softwareVersion, string driverVersion, PALRobotType robotType)
        {
            AutosamplerTypeInformation = typeInformation;
            AutosamplerProductVersion = productVersion;
            AutosamplerSoftwareVersion = softwareVersion;
            DriverVersion = driverVersion;
            RobotType = robotType;
        }

        public string AutosamplerTypeInformation { get; }

        public string AutosamplerProductVersion { get; }

        public string AutosamplerSoftwareVersion { get; }

        public string DriverVersion { get; }

        public PALRobotType RobotType { get; }
    }

    #endregion
}
