// Stand-in for the PAL Plus driver: the remote service (connecting a link to the simulated
// instrument) and the configuration service (what the instrument holds).
using System;
using System.Collections.Generic;
using System.Linq;

using Ctc.Palplus.Integration.Driver.Controls;
using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Modules;

namespace Ctc.Palplus.Integration.Driver
{
    #region RemoteService

    internal sealed class RemoteService : IRemoteService
    {
        private readonly PalPlusDriver m_driver;

        public RemoteService(PalPlusDriver driver)
        {
            m_driver = driver;
        }

        /// <summary>
        /// Kept only: the simulated link never drops.
        /// </summary>
        public bool AutoReconnect { get; set; }

        public bool IsConnected
        {
            get
            {
                return m_driver.IsConnected;
            }
        }

        /// <summary>
        /// True when address is the instrument's and no other connected link holds role.
        /// </summary>
        public bool CheckAvailability(string address, ClientRole role)
        {
            return SimulatedInstrument.Instance.IsAvailable(address, role, m_driver);
        }

        /// <summary>
        /// Takes role on the instrument; throws InvalidOperationException when not available.
        /// </summary>
        public void Connect(string address, ClientRole role, string clientName)
        {
            SimulatedInstrument.Instance.Connect(m_driver, address, role);
        }

        /// <summary>
        /// Releases this link's role and lock.
        /// </summary>
        public void Disconnect()
        {
            if (m_driver.IsConnected)
            {
                SimulatedInstrument.Instance.Disconnect(m_driver);
            }
        }
    }

    #endregion

    #region ConfigurationService

    /// <summary>
    /// Every member throws InvalidOperationException while the link is not connected.
    /// </summary>
    internal sealed class ConfigurationService : IPalPlusConfigurationService
    {
        private readonly PalPlusDriver m_driver;
        private readonly UserControls m_userControls;

        public ConfigurationService(PalPlusDriver driver, SchedulerService scheduler)
        {
            m_driver = driver;
            m_userControls = new UserControls(driver, scheduler);
        }

        public ISystemInformation SystemInformation
        {
            get
            {
                return Instrument.SystemInformation;
            }
        }

        public UserControls UserControls
        {
            get
            {
                m_driver.CheckConnected();
                return m_userControls;
            }
        }

        /// <summary>
        /// The modules whose Types hold typeName, in file order (a new list each call).
        /// </summary>
        public IEnumerable<IModule> QueryModules(string typeName)
        {
            return Instrument.QueryModules(typeName);
        }

        /// <summary>
        /// The modules of the parameter's ModuleType (every module when it names none).
        /// </summary>
        public IEnumerable<IModule> QueryModules(IParameterDefinition parameterDefinition)
        {
            SimulatedInstrument instrument = Instrument;
            ParameterDefinition definition = parameterDefinition as ParameterDefinition;
            if (definition == null)
            {
                throw new ArgumentException("The parameter definition does not come from this driver.", nameof(parameterDefinition));
            }
            if (string.IsNullOrEmpty(definition.ModuleType))
            {
                return instrument.Modules.Cast<IModule>().ToList();
            }
            return instrument.QueryModules(definition.ModuleType);
        }

        /// <summary>
        /// Every tray position in file order; a new list holding the same position objects each call.
        /// </summary>
        public List<ISamplePosition> GetVialRange()
        {
            return Instrument.Positions.Cast<ISamplePosition>().ToList();
        }

        public ISamplePosition GetVial(string location)
        {
            return Instrument.FindPosition(location);
        }

        public IEnumerable<string> GetTrayContainerNames()
        {
            return Instrument.Trays.Select(t => t.Container).Where(c => string.IsNullOrEmpty(c) == false).Distinct().ToList();
        }

        public IEnumerable<ITray> GetTraysForContainerName(string containerName)
        {
            return Instrument.Trays.Where(t => t.Container == containerName).Cast<ITray>().ToList();
        }

        private SimulatedInstrument Instrument
        {
            get
            {
                m_driver.CheckConnected();
                return SimulatedInstrument.Instance;
            }
        }
    }

    #endregion
}
