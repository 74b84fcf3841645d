/*
 * Wraps one autosampler driver for a client that polls it. Startup builds the driver and keeps its
 * remote, configuration and scheduler services, and Connect then attaches to an instrument. The
 * public methods load method scripts, queue samples and report progress. Every run path fills
 * SampleInfo.SampleDef in m_TriPlusIIVirInstData, queues it through StartRun, and registers the
 * resulting job IDs in the dictionaries of m_PalPlusDriverData. The JobUpdated handler stores job
 * reports in SampleInfoValueDic, GetPalPlusDriverData merges them into those dictionaries, and
 * GetStatus and RunFinish read them to step the status and return results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Threading;

using Ctc.Palplus.Integration.Driver;
using Ctc.Palplus.Integration.Driver.Controls;
using Ctc.Palplus.Integration.Driver.Controls.Collectors;
using Ctc.Palplus.Integration.Driver.DataExchange;
using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Modules;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Ctc.Palplus.Integration.Driver.Brimerel;
using Ctc.Palplus.PalPlusObjects.Specialized.PalSystem;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Services;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Instrument
{
    #region TriPlusIIInstrumentManager

    /// <summary>
    /// Holds the whole state for one instrument connection. Besides the caller's threads, driver
    /// events and the LoadDriverInformation thread started by Connect also touch this state. Almost
    /// every public member takes the static m_Lock, so two managers in one process never run their
    /// locked code at the same time.
    /// </summary>
    public class TriPlusIIInstrumentManager
    {
        #region Private Members
        /// <summary>
        /// Static, so one monitor guards every manager instance in the process. C# locks are
        /// reentrant, which lets locked methods such as StopRun and RunFinish call UnlockOperation
        /// and ResetData, which take the same lock again.
        /// </summary>
        private static Object m_Lock = new Object();

        /// <summary>
        /// Wall-clock counterpart of m_TickCount, reset at the same points; the timing checks in
        /// this class read m_TickCount.
        /// </summary>
        private DateTime m_waitTime = new DateTime();
        /// <summary>
        /// Status and sample bookkeeping reported to the client. The constructor sets its status to
        /// NotAvailable, and Initialize and GetStatus move it on from there.
        /// </summary>
        private TriPlusIIVirInstData m_TriPlusIIVirInstData = new TriPlusIIVirInstData();
        /// <summary>
        /// Driver-side view of a run: the last polled driver state plus per-job dictionaries keyed
        /// by job ID, SampleInfos with SampleDefs for sample rows and CommandInfos with CommandDefs
        /// for non-sample rows.
        /// </summary>
        private PalPlusDriverData m_PalPlusDriverData = new PalPlusDriverData();
        /// <summary>
        /// Millisecond tick of the last status transition. IsTimeElapse compares against it, so
        /// GetStatus steps only once WaitBeforeContinue has passed since the previous step.
        /// </summary>
        private int m_TickCount = Environment.TickCount;
        /// <summary>
        /// Scheduler service of the driver, used to queue jobs, load methods, lock, abort and start
        /// runs. It is null before Startup and after Shutdown, and IsAlive then reports false.
        /// </summary>
        private IPalPlusSchedulerService m_driverService;
        private IPalPlusConfigurationService m_ConfigurationService;
        /// <summary>
        /// Built on demand by InitSchedulerControlCollectorData. Its NewDataCollected handler
        /// refreshes SchedulerControlCollectorData, and Shutdown disposes it.
        /// </summary>
        private ControlDataCollector m_SchedulerStatusControlCollector;
        /// <summary>
        /// Firmware and hardware version strings captured by Connect when the robot type matches
        /// TriPlusType. They are cleared on a mismatch or a failed connect, and
        /// GetPalPlusDriverData copies them into Version on each poll.
        /// </summary>
        private string m_AutosamplerSoftwareVersion = "";
        private string m_AutosamplerProductVersion = "";
        /// <summary>
        /// Edge flag for GetStatus. It is true while the instrument is seen as down, so the
        /// stop-and-reset cleanup in GetStatus runs once per change between alive and not alive
        /// rather than on every poll.
        /// </summary>
        private bool IsNotAliveStatus = true;
        /// <summary>
        /// Resources of the script extension provider, loaded in InitDriver. ValidateMethod looks
        /// up "_" plus a message topic here to get display text.
        /// </summary>
        private ResourceSet m_ResourceSet;
        #endregion private members

        #region public members
        /// <summary>
        /// Packed bytes of the latest scheduler status collector snapshot, replaced each time the
        /// collector reports new data.
        /// </summary>
        public byte[] SchedulerControlCollectorData;
        /// <summary>
        /// Remote connection service of the driver. IsConnected, CheckAvailability, Connect and
        /// Disconnect all go through it, and it is null outside Startup and Shutdown.
        /// </summary>
        public IRemoteService m_remoteService;
        /// <summary>
        /// Vial positions cached by CacheVialStrings, which StartRunWithVials calls before turning
        /// vial numbers into location strings.
        /// </summary>
        public IEnumerable<ISamplePosition> m_strVials;
        #endregion


        #region backup data if has communication error because client reset or sleep mode
        /// <summary>
        /// Script name of the last successful DownloadMethod. StartRunWithVials refuses to start
        /// while it is empty, and it is not cleared by ResetData.
        /// </summary>
        private string m_LastDownloadMethod = "";
        /// <summary>
        /// Driver instance created by InitDriver; its DriverStatus feeds IsAlive, IsConnected and
        /// StopRun.
        /// </summary>
        private IPalPlusDriver m_driver;

        /// <summary>
        /// Client configuration fetched by LoadDriverInfosThreadMethod after an accepted Connect.
        /// The byte form below is what GetClientConfiguration returns.
        /// </summary>
        public ExchangeDataPackage ClientConfigurationDataPacket;
        public byte[] ClientConfigurationByteArray;

        /// <summary>
        /// Raised from the driver notification handler when the instrument signals an injection,
        /// carrying the notification timestamp.
        /// </summary>
        public event DataEventHandler SampleInjected;

        /// <summary>
        /// Replaced with a fresh object at the start of each GetModules call, so earlier
        /// inventories are never added to.
        /// </summary>
        private TriPlusIIInstrumentData m_ModuleData = new TriPlusIIInstrumentData();
        /// <summary>
        /// Set by Disconnect only when the remote disconnect succeeded. The next Connect then
        /// rebuilds the driver through Shutdown and Startup before connecting.
        /// </summary>
        private bool m_DisconnectWasCalled = false;
        /// <summary>
        /// Set by IsAlive when the driver reports Disconnected. Connect returns early only when
        /// this is false, so an interrupted link is reconnected even while IsConnected still reads
        /// true; a successful reconnect clears it.
        /// </summary>
        public bool DisconnectedDueToInterrupt = false;
        /// <summary>
        /// Address of the currently accepted instrument, compared by IsSameModelConnected. It is
        /// empty after Disconnect, a failed connect or a robot type mismatch.
        /// </summary>
        private string m_ipAddress = "";
        /// <summary>
        /// Parameters stored with m_LastDownloadMethod; StartRunWithVials reuses them for every
        /// vial it queues.
        /// </summary>
        private IDictionary<string, DataValue> m_LastMethodParameters;
        /// <summary>
        /// Switch for barcode reading; while false, IsBarcodeAvailable reports no barcode support
        /// whatever readers are installed.
        /// </summary>
        public bool IsReadBarcode;
        #endregion

        // to prevent other command is executed in online mode (sequence run)
        // lock during download
        // unlock when E!INIT
        public bool OperationLock = false;

        // To prevent other command is executed in both online mode and offline mode
        public bool MaintenanceLock = false;

        private ReaderWriterLock rwl = new ReaderWriterLock();

        // for Xcalibur
        public int RouterPort = 63000;
        /// <summary>
        /// Role sent to the remote service in Connect's availability check and connect call, and
        /// one of the values IsSameModelConnected compares.
        /// </summary>
        public ClientRole GCName = ClientRole.GC1;
        /// <summary>
        /// Pushed into the scheduler configuration on every Connect, and read by CheckSampleError
        /// to decide which failed samples count as errors.
        /// </summary>
        public ErrorReactionMode ErrorHandleMode = ErrorReactionMode.ExternallyDecided;
        /// <summary>
        /// Read side by side with MaskAddressList in GetRouterServiceAddress: the mask at index i
        /// belongs to the local address at index i. Both lists are refilled on every call.
        /// </summary>
        private List<IPAddress> RouterServiceAddressList = new List<IPAddress>();
        private List<IPAddress> MaskAddressList = new List<IPAddress>();

        // for Server
        public AppEnvironment AppEnvironment = new AppEnvironment();
        /// <summary>
        /// Connection flags for the status monitor and the virtual terminal. GetStatus clears both
        /// on every change between alive and not alive, and CheckTimerClientMonitor clears them for
        /// a client that has gone silent.
        /// </summary>
        public bool m_IsStatusMonitorConnected = false;
        public bool m_IsVirtualTerminalConnected = false;
        /// <summary>
        /// Client name to the monitor kinds it registered. An entry is removed when its list
        /// becomes empty or when the client times out.
        /// </summary>
        private Dictionary<string, List<eMonitorType>> m_ClientNameToMonitorTypes = new Dictionary<string, List<eMonitorType>>();
        /// <summary>
        /// Client name to the tick of its last sign of life. IsSetupClientMonitor adds and
        /// refreshes entries, while SetClientAlive only refreshes names already present.
        /// </summary>
        private Dictionary<string, int> m_ClientNameLastAliveTime = new Dictionary<string, int>();

        /// <summary>
        /// Expected robot model checked in Connect: 0 accepts an ACTS robot and 1 accepts a CTSxt
        /// robot. Any other value rejects every robot, so Connect always disconnects again.
        /// </summary>
        public int TriPlusType = 1;

        /// <summary>
        /// Only records the start time and marks the instrument NotAvailable; no driver or service
        /// exists until Startup runs.
        /// </summary>
        public TriPlusIIInstrumentManager()
        {
            try
            {
                m_waitTime = DateTime.Now;
                m_TickCount = Environment.TickCount;
                m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotAvailable;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        ~TriPlusIIInstrumentManager()
        {
        }

        #region PUBLIC METHODS

        /// <summary>
        /// Logs the version of the calling assembly, then builds the driver through InitDriver. It
        /// must run before Connect, which uses m_driverService and m_remoteService. Errors are
        /// logged and not thrown, so a failed start leaves those services null and later calls see
        /// the instrument as not alive.
        /// </summary>
        public void Startup()
        {
            lock (m_Lock)
            {
                try
                {
                    // GetCallingAssembly reports the assembly of whoever called Startup, while the
                    // path logged below comes from the executing assembly, so the two can name
                    // different files.
                    object[] customAttributes = Assembly.GetCallingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                    // An assembly without an AssemblyFileVersionAttribute logs an empty version
                    // instead of failing.
                    string version = customAttributes.Length == 0 ? "" : ((AssemblyFileVersionAttribute)customAttributes[0]).Version;

                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::Startup() - Path = " + Assembly.GetExecutingAssembly().Location + " Version = " + version);
                    InitTriPlusIIData();
                    InitDriver();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            }
        }

        // Cleanup, disconnect, etc:
        public void Shutdown()
        {
            // Nothing happens unless a driver exists. The notification and job handlers are
            // detached before the driver shuts down, and removing them with new delegates works
            // because delegate removal matches on target and method.
            lock (m_Lock)
            {
                try
                {
                    if (m_driver != null)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusInstrumentManager::Shutdown()");

                        if (m_driverService != null)
                        {
                            m_driver.NotificationReceived -= new EventHandler<NotificationEventArgs>(m_driver_NotificationReceived);
                            m_driverService.JobUpdated -= new EventHandler<JobEventArgs>(m_driverService_JobUpdated);
                            m_driverService = null;
                        }

                        // Once these references are null, IsAlive and IsConnected report false and
                        // most instrument calls do nothing or fail, so Startup must run again
                        // before the next Connect.
                        m_driver.Shutdown();
                        m_driver = null;
                        m_ConfigurationService = null;
                        m_remoteService = null;

                        // The collector is unhooked, disposed and dropped, so
                        // InitSchedulerControlCollectorData builds a new one against the next
                        // driver.
                        if (m_SchedulerStatusControlCollector != null)
                        {
                            m_SchedulerStatusControlCollector.NewDataCollected -= new EventHandler(m_SchedulerStatusControlCollector_NewDataCollected);
                            m_SchedulerStatusControlCollector.Dispose();
                            m_SchedulerStatusControlCollector = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Picks the local address that shares a subnet with one of the client addresses and
        /// returns it as "address:port" with RouterPort, 63000 unless changed. Client addresses are
        /// tried in list order and, for each, local addresses in order; the first match wins. A
        /// null list, or no matching subnet, returns an empty string.
        /// </summary>
        public string GetRouterServiceAddress(List<IPAddress> ipAddressList)
        {
            string addr = "";
            if (ipAddressList != null)
            {
                LogUtility.LogMessage("*** InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetRouterServiceAddress()");
                // Refreshes both lists on every call; the mask list is passed by reference so it
                // is filled in step with the address list it is read against.
                RouterServiceAddressList = GenericUtilities.GetAllNetworkIPAddresses(ref MaskAddressList);

                if ((RouterServiceAddressList != null) && (RouterServiceAddressList.Count > 0))
                {
                    // display server Router Service
                    string addrText = "";
                    // Logs every local endpoint the client could be given, before matching starts.
                    foreach (IPAddress serverAddress in RouterServiceAddressList)
                    {
                        addrText = serverAddress.ToString() + ":" + RouterPort.ToString();
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " Server Router Service: " + addrText);
                    }
                }
                else
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " Server Router Service: None!!!");
                }

                // find matching Router Service
                foreach (IPAddress clientAddress in ipAddressList)
                {
                    LogUtility.LogMessage("Client IP Address: " + clientAddress.ToString());
                    // Find the subnet of clientAddress matching the subnet with the mask
                    for (int i = 0; i < RouterServiceAddressList.Count; i++)
                    {
                        // IsInSameSubnet compares the two addresses under the local address's
                        // mask, so a client is matched only to an interface on its own subnet.
                        if (clientAddress.IsInSameSubnet(RouterServiceAddressList[i], MaskAddressList[i]))
                        {
                            addr = RouterServiceAddressList[i].ToString() + ":" + RouterPort.ToString();
                            break;
                        }
                    }

                    // Stops at the first client address that found a match, so earlier client
                    // addresses take priority over later ones.
                    if (string.IsNullOrEmpty(addr) == false)
                    {
                        break;
                    }
                }
            }

            return addr;
        }

        public TriPlusIIVirInstData TriPlusIIVirInstData
        {
            get
            {
                return m_TriPlusIIVirInstData;
            }
        }

        public IPalPlusSchedulerService DriverService
        {
            get
            {
                return m_driverService;
            }
        }

        public IPalPlusConfigurationService ConfigurationService
        {
            get
            {
                return m_ConfigurationService;
            }
        }

        /*We will use IsAlive in all the functionalities to make sure instrument is up and running and not goes down for some communication issue etc.
             * This will be One call for getting the alive status instead of different conditions checking everywhere like Driver Status. */

        public bool IsAlive
        {
            // The getter has side effects. When not connected it writes the Stopped state, the
            // disconnected message and blank versions, and flags DisconnectedDueToInterrupt if the
            // driver itself reports Disconnected. When connected it copies the live driver state
            // into m_PalPlusDriverData. The lock methods and GetModules use it as their gate.
            get
            {
                bool retValue = false;

                if ((m_remoteService == null) || (m_driverService == null) || IsConnected == false)
                {
                    m_PalPlusDriverData.Status = PalPlusDriverState.Stopped;
                    m_TriPlusIIVirInstData.StatusMessage = ResourceUtility.GetString("General_Status_Disconnected");
                    m_TriPlusIIVirInstData.Version.FWVersion = "";
                    m_TriPlusIIVirInstData.Version.HWVersion = "";

                    // Only a driver that still exists and says Disconnected sets the interrupt
                    // flag; after Shutdown the driver is null and the flag is left alone.
                    if ((m_driver != null) && (m_driver.DriverStatus == PalPlusDriverState.Disconnected))
                    {
                        DisconnectedDueToInterrupt = true;
                    }
                }
                else
                {
                    m_PalPlusDriverData.Status = m_driver.DriverStatus;
                    retValue = true;
                }
                return retValue;
            }
        }

        public bool IsConnected
        {
            // True only when the remote link reports connected and the driver state is anything
            // but Disconnected. Unlike IsAlive, it changes no state.
            get
            {
                bool retValue = false;
                if (m_remoteService != null && m_driver != null)
                {
                    if (m_remoteService.IsConnected && m_driver.DriverStatus != PalPlusDriverState.Disconnected)
                    {
                        retValue = true;
                    }
                }
                return retValue;
            }
        }

        public TriPlusIIInstrumentData GetModules()
        {
            // Rebuilds the module inventory by querying the configuration service once per
            // interface or description name. Each category has its own try block, so a failure in
            // one is logged and the rest are still reported. When the instrument is not alive an
            // empty inventory is returned. The client configuration bytes are attached first and
            // stay null until the loader thread has stored them.
            lock (m_Lock)
            {
                m_ModuleData = new TriPlusIIInstrumentData();
                if (IsAlive == false)
                {
                    return m_ModuleData;
                }

                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules()");
                m_ModuleData.ClientConfiguration = GetClientConfiguration();

                // Syringe
                IEnumerable<IModule> modules = null;
                ParameterCollection pCollection = null;
                try
                {
                    // Tools are classified by the type checks below, in order, and the first match
                    // wins, so a module that matches several types takes the earliest one.
                    modules = m_ConfigurationService.QueryModules("ITool");
                    if (modules != null)
                    {
                        foreach (var module in modules)
                        {
                            SyringeModule syringe = new SyringeModule();
                            syringe.ID = module.Name;
                            syringe.Address = module.Address.AbsoluteUri;
                            pCollection = module.GetParameters();
                            // Volume is requested in microlitres and length in millimetres;
                            // parameters the module lacks stay at the SyringeModule defaults.
                            if (pCollection.HasParameter("Volume"))
                            {
                                syringe.Volume = pCollection.GetValue("Volume", "µL");
                            }
                            if (pCollection.HasParameter("Length"))
                            {
                                syringe.Length = pCollection.GetValue("Length", "mm");
                            }

                            if (module.IsType<IToolGas>())
                            {
                                syringe.Type = eSyringeType.GasSyringe;
                            }
                            else if (module.IsType<IToolLiquid>())
                            {
                                syringe.Type = eSyringeType.LiquidSyringe;
                            }
                            else if (module.IsType<ToolSPME>() || module.IsType<ToolSPME2>())
                            {
                                syringe.Type = eSyringeType.SPME;
                            }
                            else if (module.IsType<ToolSPMEArrow>())
                            {
                                syringe.Type = eSyringeType.SPMEArrow;
                            }
                            else if (module.IsType<IToolItex>())
                            {
                                syringe.Type = eSyringeType.ITEX;
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Unknown type = " + module.ModuleTypeName);
                            }

                            // A tool of no recognised type was logged above and is left out of the
                            // list.
                            if (syringe.Type != eSyringeType.Unknown)
                            {
                                m_ModuleData.Syringes.Add(syringe);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Injector
                try
                {
                    modules = m_ConfigurationService.QueryModules("IInjector");
                    if (modules != null)
                    {
                        InjectorModule injector = null;
                        foreach (var module in modules)
                        {
                            injector = new InjectorModule();
                            injector.ID = module.Name;
                            injector.Address = module.Address.AbsoluteUri;
                            pCollection = module.GetParameters();

                            // As with tools, the first matching type check decides, so the order
                            // of these checks sets the type of a module that matches more than
                            // one.
                            if (module.IsType<ArrowInjector>())
                            {
                                injector.Type = eInjectorType.SPMEArrow;
                            }
                            else if (module.IsType<OcInjector>())
                            {
                                injector.Type = eInjectorType.OC;
                            }
                            else if (module.IsType<Injector>())
                            {
                                injector.Type = eInjectorType.Standard;
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Unknown type = " + module.ModuleTypeName);
                            }

                            // Injectors of no recognised type were logged above and are skipped.
                            if (injector.Type != eInjectorType.Unknown)
                            {
                                m_ModuleData.Injectors.Add(injector);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // WashStation
                try
                {
                    modules = m_ConfigurationService.QueryModules("IWashStation");
                    if (modules != null)
                    {
                        WashStationModule washstation = null;
                        foreach (var module in modules)
                        {
                            washstation = new WashStationModule();
                            washstation.ID = module.Name;
                            washstation.Address = module.Address.AbsoluteUri;
                            pCollection = module.GetParameters();

                            // Wash stations follow the same rule: first matching check wins, and
                            // an unrecognised one is logged and skipped.
                            if (module.IsType<StandardWashStation>())
                            {
                                washstation.Type = eModuleWashStationType.Standard;
                            }
                            else if (module.IsType<LargeVolumeWashStation>())
                            {
                                washstation.Type = eModuleWashStationType.LargeVolume;
                            }
                            else if (module.IsType<FastWashStation>())
                            {
                                washstation.Type = eModuleWashStationType.Fast;
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Unknown type = " + module.ModuleTypeName);
                            }

                            /*There is no "Waste" object in the WashStation section on the Cmd_Get_Module_Configure_Info result:
                            New "WaterRemovalModule" will represent the "Waste" objects from all "IWashStation" modules. */

                            if (washstation.Type != eModuleWashStationType.Unknown)
                            {
                                m_ModuleData.WashStations.Add(washstation);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Agitator
                try
                {
                    // Agitators and the categories after them, up to the adapters, carry only name
                    // and address, with no type check, so every module returned is listed.
                    modules = m_ConfigurationService.QueryModules("IAgitator");
                    if (modules != null)
                    {
                        AgitatorModule agitator = null;
                        foreach (var module in modules)
                        {
                            agitator = new AgitatorModule();
                            agitator.ID = module.Name;
                            agitator.Address = module.Address.AbsoluteUri;
                            m_ModuleData.Agitators.Add(agitator);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // CooledTray
                try
                {
                    // Cooled trays are found through the IStack interface.
                    modules = m_ConfigurationService.QueryModules("IStack");
                    if (modules != null)
                    {
                        CooledTrayModule cooledTray = null;
                        foreach (var module in modules)
                        {
                            cooledTray = new CooledTrayModule();
                            cooledTray.ID = module.Name;
                            cooledTray.Address = module.Address.AbsoluteUri;
                            m_ModuleData.CooledTrays.Add(cooledTray);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // ConditioningStation
                try
                {
                    modules = m_ConfigurationService.QueryModules("FiberConditioningStationDescription");
                    if (modules != null)
                    {
                        ConditioningStationModule conditioningStation = null;
                        foreach (var module in modules)
                        {
                            conditioningStation = new ConditioningStationModule();
                            conditioningStation.ID = module.Name;
                            conditioningStation.Address = module.Address.AbsoluteUri;
                            m_ModuleData.ConditioningStations.Add(conditioningStation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // ArrowConditioningStation
                try
                {
                    modules = m_ConfigurationService.QueryModules("SPMEArrowCondDescription");
                    if (modules != null)
                    {
                        ArrowConditioningStationModule conditioningStation = null;
                        foreach (var module in modules)
                        {
                            conditioningStation = new ArrowConditioningStationModule();
                            conditioningStation.ID = module.Name;
                            conditioningStation.Address = module.Address.AbsoluteUri;
                            m_ModuleData.ArrowConditioningStations.Add(conditioningStation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Heatex stirrer
                try
                {
                    modules = m_ConfigurationService.QueryModules("HeatexStirrerDescription");
                    if (modules != null)
                    {
                        HeatexStirrerModule heatexStirrer = null;
                        foreach (var module in modules)
                        {
                            heatexStirrer = new HeatexStirrerModule();
                            heatexStirrer.ID = module.Name;
                            heatexStirrer.Address = module.Address.AbsoluteUri;
                            m_ModuleData.HeatexStirrers.Add(heatexStirrer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Racks
                try
                {
                    // Description and Count are logged when missing, but the rack is still added
                    // with the RackModule defaults; TrayType is optional and its absence is not
                    // logged.
                    modules = m_ConfigurationService.QueryModules("IRack");
                    if (modules != null)
                    {
                        RackModule rack = null;
                        foreach (var module in modules)
                        {
                            rack = new RackModule();
                            rack.ID = module.Name;
                            rack.Address = module.Address.AbsoluteUri;

                            pCollection = module.GetParameters();
                            if (pCollection.HasParameter("Description"))
                            {
                                rack.Description = pCollection.GetValue("Description").ToString();
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Missing Description!");
                            }

                            if (pCollection.HasParameter("Count"))
                            {
                                // Count is unboxed straight to int. An exception here ends this
                                // category: racks already added stay in the list, and later ones
                                // are not listed.
                                rack.Count = (int)pCollection.GetValue("Count");
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Missing Count!");
                            }


                            if (pCollection.HasParameter("TrayType"))
                            {
                                rack.TrayType = (string)pCollection.GetValue("TrayType");
                            }

                            m_ModuleData.Racks.Add(rack);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Trays
                try
                {
                    // Trays follow the same rules as racks and are also built as RackModule, but
                    // go into the separate Trays list.
                    modules = m_ConfigurationService.QueryModules("ITray");
                    if (modules != null)
                    {
                        RackModule tray = null;
                        foreach (var module in modules)
                        {
                            tray = new RackModule();
                            tray.ID = module.Name;
                            tray.Address = module.Address.AbsoluteUri;

                            pCollection = module.GetParameters();
                            if (pCollection.HasParameter("Description"))
                            {
                                tray.Description = pCollection.GetValue("Description").ToString();
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Missing Description!");
                            }

                            if (pCollection.HasParameter("Count"))
                            {
                                tray.Count = (int)pCollection.GetValue("Count");
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::GetModules - Module = " + module.Name + " Missing Count!");
                            }

                            if (pCollection.HasParameter("TrayType"))
                            {
                                tray.TrayType = (string)pCollection.GetValue("TrayType");
                            }

                            m_ModuleData.Trays.Add(tray);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Barcode
                try
                {
                    // Barcode readers are listed by name and address only;
                    // IsBarcodeModuleAvailable runs the same query to decide whether barcode
                    // reading is possible.
                    modules = m_ConfigurationService.QueryModules("BarcodeReaderDescription");
                    if (modules != null)
                    {
                        Module barcodereader = null;
                        foreach (var module in modules)
                        {
                            barcodereader = new Module();
                            barcodereader.ID = module.Name;
                            barcodereader.Address = module.Address.AbsoluteUri;
                            m_ModuleData.BarcodeReaders.Add(barcodereader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // MHE adapter
                try
                {
                    modules = m_ConfigurationService.QueryModules("MheAdapterDescription");
                    if (modules != null)
                    {
                        Module adapter = null;
                        foreach (var module in modules)
                        {
                            adapter = new Module();
                            adapter.ID = module.Name;
                            adapter.Address = module.Address.AbsoluteUri;
                            m_ModuleData.Adapters.Add(adapter);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                // Waste data
                // WaterRemovalStation
                try
                {
                    // Water-removal stations come from three sources merged by address: the
                    // "Waste" child of each wash station, then waste vials, then fixed item
                    // positions. A waste vial or item position whose address is already listed is
                    // skipped, so each address appears once and the earliest source decides its
                    // type.
                    WaterRemovalModule waterRemovalStation = null;

                    // From WashStation
                    IEnumerable<IModule> moduleList = ConfigurationService.QueryModules("IWashStation");
                    foreach (IModule module in moduleList)
                    {
                        IModuleReference modRef = module.GetChildByName("Waste");
                        if (modRef != null)
                        {
                            waterRemovalStation = new WaterRemovalModule();
                            // The ID joins parent and child, for example a wash station "Wash1"
                            // with child "Waste" gives "Wash1 - Waste".
                            waterRemovalStation.ID = String.Format("{0} - {1}", module.Name, modRef.Name);
                            waterRemovalStation.Address = modRef.Address.AbsoluteUri;
                            waterRemovalStation.Type = eModuleWaterRemovalStationType.WashStation;
                            m_ModuleData.WaterRemovalStations.Add(waterRemovalStation);
                        }
                    }

                    // From WasteVial
                    modules = m_ConfigurationService.QueryModules("WasteVialDescription");
                    if (modules != null)
                    {
                        foreach (var module in modules)
                        {
                            // Comparing against entries already collected keeps a waste vial that
                            // is also a wash station's waste child from being listed twice.
                            WaterRemovalModule found = m_ModuleData.WaterRemovalStations.FirstOrDefault(m => m.Address == module.Address.AbsoluteUri);
                            if (found == null)
                            {
                                waterRemovalStation = new WaterRemovalModule();
                                waterRemovalStation.ID = module.Name;
                                waterRemovalStation.Address = module.Address.AbsoluteUri;
                                // Waste vials are typed WashStation as well; only the item
                                // positions below get FixedPosition.
                                waterRemovalStation.Type = eModuleWaterRemovalStationType.WashStation;
                                m_ModuleData.WaterRemovalStations.Add(waterRemovalStation);
                            }
                        }
                    }

                    // From ItemPosition
                    modules = m_ConfigurationService.QueryModules("ItemPositionDescription");
                    if (modules != null)
                    {
                        foreach (var module in modules)
                        {
                            WaterRemovalModule found = m_ModuleData.WaterRemovalStations.FirstOrDefault(m => m.Address == module.Address.AbsoluteUri);
                            if (found == null)
                            {
                                waterRemovalStation = new WaterRemovalModule();
                                waterRemovalStation.ID = module.Name;
                                waterRemovalStation.Address = module.Address.AbsoluteUri;
                                waterRemovalStation.Type = eModuleWaterRemovalStationType.FixedPosition;
                                m_ModuleData.WaterRemovalStations.Add(waterRemovalStation);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return m_ModuleData;
            }
        }

        public bool IsBarcodeModuleAvailable()
        {
            // True when at least one barcode reader module is configured. Any query failure,
            // including a null configuration service before Startup, is logged and gives false.
            lock (m_Lock)
            {
                IEnumerable<IModule> modules = null;
                try
                {
                    modules = m_ConfigurationService.QueryModules("BarcodeReaderDescription");
                    if (modules != null && modules.Count() > 0)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return false;
            }
        }
        public bool IsBarcodeAvailable()
        {
            // Needs both the IsReadBarcode switch and an installed reader. The switch is checked
            // first, so no module query is made while reading is turned off.
            lock (m_Lock)
            {
                if (IsReadBarcode == false)
                {
                    return false;
                }

                return IsBarcodeModuleAvailable();
            }
        }

        public bool IsBarcodeDisable()
        {
            // Reports only the switch, without looking at the hardware.
            lock (m_Lock)
            {
                return !IsReadBarcode;
            }
        }

        public bool IsRunningXcaliburSequence()
        {
            // The flag is set by StartSequence for a sequence run; a failure reading it is logged
            // and reported as false.
            lock (m_Lock)
            {
                try
                {
                    return m_TriPlusIIVirInstData.SampleInfo.IsRunningXcaliburSequence;
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return false;
            }
        }

        public void Connect(IPAddress address, int port)
        {
            // Does nothing if already connected, unless the last drop came from an interrupt.
            // After an explicit Disconnect it first rebuilds the driver. It then applies the
            // scheduler configuration, checks availability for GCName, connects with
            // auto-reconnect on, and keeps the connection only if the robot type matches
            // TriPlusType. On a mismatch it disconnects again. The address and version strings are
            // set only for an accepted connection.
            lock (m_Lock)
            {
                if ((IsConnected == true) && (DisconnectedDueToInterrupt == false))
                {
                    return;
                }

                // A previous explicit Disconnect forces a full Shutdown and Startup, giving a new
                // driver and new services before this connection; the flag is cleared afterwards.
                if (m_DisconnectWasCalled == true)
                {
                    Shutdown();
                    Startup();
                    m_DisconnectWasCalled = false;
                }

                // configure 
                SchedulerConfiguration config = new SchedulerConfiguration
                    {
                        ErrorReactionMode = ErrorHandleMode,
                        ResetRobotWhenGoingIdle = true,
                        AutomaticResetOnAbort = true,
                        AutomaticResetOnError = true,
                        DisableTerminalStopDuringRun = true
                    };

                // The configuration is pushed on every Connect, so a changed ErrorHandleMode takes
                // effect at the next connect. The robot is reset whenever it goes idle, and reset
                // automatically on abort and on error.
                m_driverService.SetConfiguration(config);

                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " GCName: " + GCName.ToString());
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ErrorReactionMode: " + ErrorHandleMode.ToString());

                // we need to reference as an IPEndPoint
                IPEndPoint endPoint = new IPEndPoint(address, port);
                // IPEndPoint rejects a port outside 0 to 65535 with an exception, and that
                // exception is not caught in this method.
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " EndPoint: " + endPoint.ToString());

                // test connection before actually connecting
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " m_remoteService.CheckAvailability - Begin");

                // When the instrument is not available for this role nothing is connected, and the
                // stored address and version strings keep their previous values.
                if (m_remoteService.CheckAvailability(address.ToString(), GCName) == true)
                {
                    m_remoteService.AutoReconnect = true;

                    try
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " m_remoteService.Connect - Begin");
                        // A failed connect is only logged; the IsConnected check below decides
                        // what happens next.
                        m_remoteService.Connect(address.ToString(), GCName, GCName.ToString()); // connect
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " m_remoteService.Connect - End");
                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }

                    // Get AutosamplerSoftwareVersion and AutosamplerProductVersion
                    if (IsConnected == true)
                    {
                        DisconnectedDueToInterrupt = false;

                        ISystemInformation systemInformation = m_ConfigurationService.SystemInformation;
                        LogUtility.LogMessage("AutosamplerTypeInformation = " + systemInformation.AutosamplerTypeInformation + " - HWVersion = " + systemInformation.AutosamplerProductVersion.ToString() + " - FWVersion = " + systemInformation.AutosamplerSoftwareVersion.ToString() + " - DriverVersion = " + systemInformation.DriverVersion.ToString());

                        // The robot type reported by the instrument must match TriPlusType: 0 with
                        // ACTS, 1 with CTSxt. For example, TriPlusType 1 with an ACTS robot takes
                        // the mismatch branch and disconnects.
                        PALRobotType palRobotType = systemInformation.RobotType;
                        if (((TriPlusType == 0) && (palRobotType == PALRobotType.ACTS)) ||
                            ((TriPlusType == 1) && (palRobotType == PALRobotType.CTSxt)))
                        {
                            m_ipAddress = address.ToString();
                            m_AutosamplerSoftwareVersion = systemInformation.AutosamplerSoftwareVersion.ToString();
                            m_AutosamplerProductVersion = systemInformation.AutosamplerProductVersion.ToString();
                            m_TriPlusIIVirInstData.Version.FWVersion = systemInformation.AutosamplerSoftwareVersion.ToString();
                            m_TriPlusIIVirInstData.Version.HWVersion = systemInformation.AutosamplerProductVersion.ToString();

                            // The client configuration is fetched on a separate STA thread named
                            // LoadDriverInformation. GetClientConfiguration returns the new bytes
                            // only once that thread has stored them.
                            ThreadUtility.StartThread("LoadDriverInformation", true, ApartmentState.STA, LoadDriverInfosThreadMethod);
                        }
                        else
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:Connect - Error - Mismatch TriPlusType = " + TriPlusType.ToString() + " - PALRobotType = " + palRobotType.ToString());
                            m_remoteService.AutoReconnect = true;
                            // Disconnect is called only if the driver has not already dropped the
                            // link; the stored address and versions are cleared either way.
                            if (m_driver.DriverStatus != PalPlusDriverState.Disconnected)
                            {
                                m_remoteService.Disconnect();
                            }

                            m_ipAddress = "";
                            m_AutosamplerSoftwareVersion = "";
                            m_AutosamplerProductVersion = "";
                        }
                    }
                    else
                    {
                        // The connect did not hold, so the stored address and versions are cleared
                        // and IsSameModelConnected cannot match this address.
                        m_ipAddress = "";
                        m_AutosamplerSoftwareVersion = "";
                        m_AutosamplerProductVersion = "";
                    }
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " m_remoteService.CheckAvailability - End");
            } // lock
        }

        public bool IsSameModelConnected(IPAddress address, int port, string GCName)
        {
            // True only if the stored address, the role and a live connection all match. The role
            // string is compared case-sensitively, and anything other than "GC1" maps to GC2, so
            // "gc1" or "GC3" count as GC2. The port argument plays no part in the comparison.
            lock (m_Lock)
            {
                try
                {
                    ClientRole newGCName = (GCName == "GC1") ? ClientRole.GC1 : ClientRole.GC2;
                    if ((m_ipAddress == address.ToString()) && (this.GCName == newGCName) && IsConnected)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusInstrumentManager:CheckAvailability - Connected to the same address and mode");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return false;
            }
        }

        public bool CheckAvailability(IPAddress address, int port, string GCName)
        {
            // Asks the remote service whether the instrument can take a client in the given role,
            // using the same GC1/GC2 mapping as IsSameModelConnected. It returns false when the
            // driver has not been started. The port only builds the logged endpoint, and
            // IPEndPoint throws for values outside 0 to 65535.
            lock (m_Lock)
            {
                // we need to reference as an IPEndPoint
                IPEndPoint endPoint = new IPEndPoint(address, port);
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " EndPoint: " + endPoint.ToString() + " - GCName = " + GCName);
                if (m_remoteService != null)
                {
                    ClientRole newGCName = (GCName == "GC1") ? ClientRole.GC1 : ClientRole.GC2;
                    return m_remoteService.CheckAvailability(address.ToString(), newGCName);
                }
                else
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " m_remoteService == nullptr ");
                }
                return false;
            } // lock
        }

        // Disconnect
        // Stops any running samples first, then disconnects.
        public void Disconnect()
        {
            // Aborts any run and releases the access lock through StopRun before dropping the
            // link, then marks the instrument NotAvailable. The remote disconnect is attempted
            // only while connected, and m_DisconnectWasCalled is set only if it did not throw,
            // which makes the next Connect rebuild the driver.
            lock (m_Lock)
            {
                try
                {
                    StopRun();

                    if (IsConnected) // stay connected even its not alive
                    {
                        try
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:Disconnect - Begin m_driverService.Disconnect()");
                            m_remoteService.Disconnect();
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:Disconnect - End m_driverService.Disconnect()");
                            m_DisconnectWasCalled = true;
                        }
                        catch (Exception ex)
                        {
                            LogUtility.LogError(ex);
                        }
                    }

                    m_ipAddress = "";

                    // Set so that the next GetStatus which sees a live instrument runs its
                    // alive-transition cleanup once.
                    IsNotAliveStatus = true;
                    m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotAvailable;
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager " + m_TriPlusIIVirInstData.eStatus.ToString());
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        /* Xcalibur controls external device status.
             * initialize normally happen before E!INIT. E!INIT happen when Xcalibur starts External devices Control */

        public bool Initialize()
        {
            // Moves the status to NotControlled, which GetStatus turns into Ready once the driver
            // is Idle or Paused, and restarts the step timer. It always returns true.
            lock (m_Lock)
            {
                // back from online to offline

                m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotControlled;
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager " + m_TriPlusIIVirInstData.eStatus.ToString());

                m_waitTime = DateTime.Now;
                m_TickCount = Environment.TickCount;
                return true;
            } // lock
        }

        #region Client Configuration

        public byte[] GetClientConfiguration()
        {
            // Returns the bytes stored by LoadDriverInfosThreadMethod, or null when none have been
            // stored yet or the read fails.
            try
            {
                lock (m_Lock)
                {
                    if (ClientConfigurationByteArray != null)
                    {
                        return ClientConfigurationByteArray;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return null;
        }

        #endregion

        /* Xcalibur asks for the current virtual device state to determine which command are allowed */

        public VirInstStatus GetStatus()
        {
            // Polled by the client; each call refreshes the driver data and then steps the status
            // at most once. A missing service, a lost link or a Stopped driver gives NotAvailable.
            // NotControlled becomes Ready once the driver is Idle or Paused. In a sequence run
            // NeedToStopData becomes Preparing and then ExecutingRun, each after
            // WaitBeforeContinue milliseconds, and WaitingForDataStop returns to Ready when the
            // head sample completes.
            lock (m_Lock)
            {
                try
                {
                    // Must come first: it refreshes the driver state and job reports that every
                    // branch below reads.
                    GetPalPlusDriverData(); //Get all latest data such as sample Status and set them locally in member variables. it will also cover the case driver service is down and will set error messages accordingly.
                    
                    if (m_remoteService == null)
                    {
                        /*m_remoteService is null only when the whole instrument manager has not been started or the driver has been shut down.
                                 Make sure the driver is always up and running and whenever connect call is made to the driver, all others service should be get Started.*/
                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotAvailable;
                    }
                    else if (!IsConnected)
                    {
                        // The going-down cleanup runs once per transition: abort and reset the
                        // run, then clear the monitor and terminal flags. UnlockMaintenance inside
                        // SetVirtualTerminalConnected does nothing here because the instrument is
                        // not alive.
                        if (!IsNotAliveStatus)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetStatus - Instrument is not alive");
                            IsNotAliveStatus = true;
                            StopRun();

                            SetStatusMonitorConnected(false);
                            SetVirtualTerminalConnected(false);
                        }
                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotAvailable;
                    }
                    else if (m_PalPlusDriverData.Status == PalPlusDriverState.Stopped) //This will cover the case if the service is not stopped but the driver is down.
                    {
                        if (!IsNotAliveStatus)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetStatus - Instrument is not alive");
                            IsNotAliveStatus = true;
                            StopRun();

                            SetStatusMonitorConnected(false);
                            SetVirtualTerminalConnected(false);
                        }
                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.NotAvailable;
                    }
                    else
                    {
                        // On the first poll after the instrument comes back, stale run state and
                        // client flags are cleared once. Because the instrument is alive now,
                        // clearing the terminal flag also releases a held maintenance lock.
                        if (IsNotAliveStatus)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetStatus - Instrument is alive");
                            StopRun();

                            SetStatusMonitorConnected(false);
                            SetVirtualTerminalConnected(false);
                            IsNotAliveStatus = false;
                        }

                        if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.NotControlled) // E!INIT not sent
                        {
                            // Paused counts as ready just like Idle; any other driver state keeps
                            // NotControlled until a later poll.
                            if (m_PalPlusDriverData.Status == PalPlusDriverState.Idle ||
                                m_PalPlusDriverData.Status == PalPlusDriverState.Paused)
                            {
                                m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;

                                /*Reset time*/
                                m_waitTime = DateTime.Now;
                                m_TickCount = Environment.TickCount;
                            }
                        }
                        else
                        {
                            // The steps below happen only while IsNotInSequenceRun is false.
                            // Vial-range and offline runs set it true, so their status is left
                            // alone here and RunFinish ends them instead.
                            if (m_TriPlusIIVirInstData.SampleInfo.IsNotInSequenceRun == false) //running xcalibur sequence
                            {
                                // Ready and ExecutingRun are held states here; only other calls
                                // such as SetVirInstStatus, StartSequence or RunFinish change
                                // them.
                                if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.Ready)
                                {
                                }
                                else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.NeedToStopData)
                                {
                                    // Example: with WaitBeforeContinue at 2000, NeedToStopData set
                                    // at tick 10000 stays until a poll at tick 12000 or later,
                                    // then becomes Preparing; Preparing needs another 2000 ms
                                    // before it becomes ExecutingRun.
                                    if (IsTimeElapse(m_TickCount, InstEnvironment.Instance.WaitBeforeContinue))
                                    {
                                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.Preparing;
                                        m_waitTime = DateTime.Now;
                                        m_TickCount = Environment.TickCount;
                                    }
                                }
                                else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.Preparing)
                                {
                                    if (IsTimeElapse(m_TickCount, InstEnvironment.Instance.WaitBeforeContinue))
                                    {
                                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.ExecutingRun;
                                        m_waitTime = DateTime.Now;
                                        m_TickCount = Environment.TickCount;
                                    }
                                }
                                else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.ExecutingRun)
                                {
                                }

                                else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.WaitingForDataStop)
                                {
                                    if (IsTimeElapse(m_TickCount, InstEnvironment.Instance.WaitBeforeContinue))
                                    {
                                        #region check driver state

                                        // to make sure previous sample is done
                                        bool hasError = CheckSamplesError(m_PalPlusDriverData.SampleInfos, m_PalPlusDriverData.SampleDefs);

                                        // The head of SampleDef is the sample this step waits for.
                                        // StartSequence registered its ID, and the entry stays
                                        // null until a job report for it has been merged by
                                        // GetSampleStatus.
                                        SampleInfoValue sampleInfo = m_PalPlusDriverData.SampleInfos[m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SampleID];
                                        if (sampleInfo != null && sampleInfo.HasCompleted == true)
                                        {
                                            // take the sample out of the list
                                            m_PalPlusDriverData.SampleInfos.Remove(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SampleID);
                                            m_PalPlusDriverData.SampleDefs.Remove(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SampleID);
                                            m_TriPlusIIVirInstData.SampleInfo.SampleDef.RemoveAt(0);
                                            // When the last sequence row is gone, the access lock
                                            // is released and all run data is reset; the flags set
                                            // below come after that reset.
                                            if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count == 0)
                                            {
                                                UnlockOperation();
                                                ResetData();
                                            }

                                            if (hasError == true)
                                            {
                                                m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = true;
                                            }

                                            //tell Xcalibur previous sample is done
                                            m_TriPlusIIVirInstData.SampleInfo.IsPreviousSampleDone = true;

                                            //And tell Xcalibur We are ready to continue
                                            m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;

                                            /*Reset time so each blob data is not overlapped*/
                                            m_waitTime = DateTime.Now;
                                            m_TickCount = Environment.TickCount;
                                        }

                                        #endregion
                                    }
                                }
                                else
                                {
                                    if (IsTimeElapse(m_TickCount, InstEnvironment.Instance.WaitBeforeContinue))
                                    {
                                        if (m_PalPlusDriverData.Status == PalPlusDriverState.Idle ||
                                            m_PalPlusDriverData.Status == PalPlusDriverState.Paused)
                                        {
                                            m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;

                                            /*Reset time so each blob data is not overlapped*/
                                            m_waitTime = DateTime.Now;
                                            m_TickCount = Environment.TickCount;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                    // A failure anywhere in the step is logged and reported as Ready.
                    m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;
                }

                return m_TriPlusIIVirInstData.eStatus;
            } // lock
        }

        public VirInstStatus2 GetStatus2()
        {
            // Maps the status to the simpler VirInstStatus2 view without stepping it, except in
            // WaitingForDataStop. There it checks the sample at
            // CurrentSampleIndexInChromcardSequence and, once it has completed, returns DataStop
            // and advances the index. Example: samples A and B with index 0; after A completes one
            // call returns DataStop and moves to B, and calls return Unknow until B completes.
            // Errors are logged and give Stop.
            VirInstStatus2 retValue = VirInstStatus2.Stop;
            try
            {
                lock (m_Lock)
                {
                    if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.NotAvailable)
                    {
                        retValue = VirInstStatus2.Stop;
                    }
                    else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.NotControlled)
                    {
                        retValue = VirInstStatus2.NotControlled;
                    }
                    else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.Ready)
                    {
                        retValue = VirInstStatus2.DataStop;
                    }
                    else if (m_TriPlusIIVirInstData.eStatus == VirInstStatus.WaitingForDataStop)
                    {
                        // The index starts at 0 when StartRunWithVials begins a run and grows by
                        // one for each completed sample reported here.
                        SampleValue sampleValue = m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[m_TriPlusIIVirInstData.SampleInfo.CurrentSampleIndexInChromcardSequence];

                        // to make sure previous sample is done
                        SampleInfoValue sampleInfo = m_PalPlusDriverData.SampleInfos[sampleValue.SampleID];
                        if (sampleInfo != null && sampleInfo.HasCompleted == true)
                        {
                            retValue = VirInstStatus2.DataStop;
                            // Advancing inside the check means each completed sample yields
                            // DataStop on exactly one call.
                            m_TriPlusIIVirInstData.SampleInfo.CurrentSampleIndexInChromcardSequence++;
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetStatus2 - SampleID = " + sampleValue.SampleID.ToString() + " Status = " + retValue.ToString());
                        }
                        else
                        {
                            retValue = VirInstStatus2.Unknow;
                        }
                    }
                    else
                    {
                        retValue = VirInstStatus2.Stop;
                    }
                } // lock
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return retValue;
        }

        public IEnumerable<ISamplePosition> GetVialRange()
        {
            // If the query throws, the empty list created up front is returned instead.
            IEnumerable<ISamplePosition> samplePositions = new List<ISamplePosition>();
            try
            {
                lock (m_Lock)
                {
                    samplePositions = m_ConfigurationService.GetVialRange();
                } // lock
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return samplePositions;
        }

        public void GetMinMaxVial(ref int min, ref int max)
        {
            // min is always set to 1. max starts at 32 * 6 * 12, which is 2304, and is replaced by
            // the configured vial count only when connected, alive and that count is non-zero.
            try
            {
                min = 1;
                max = 32 * 6 * 12;

                // IsAlive also refreshes the cached driver state as a side effect.
                if ((IsConnected == false) || (IsAlive == false))
                {
                    return;
                }

                IEnumerable<ISamplePosition> strVials = GetVialRange();

                max = strVials.Count();
                if (max == 0)
                {
                    max = 32 * 6 * 12;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        public IEnumerable<String> GetTrayContainerNames()
        {
            lock (m_Lock)
            {
                IEnumerable<String> TrayContainerNames = null;
                try
                {
                    // ToList runs the query inside the lock and the try, so failures are logged
                    // here and the method returns null rather than a lazy sequence that fails
                    // later.
                    TrayContainerNames = m_ConfigurationService.GetTrayContainerNames().ToList();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return TrayContainerNames;
            }
        }

        public IEnumerable<ITray> GetTraysForContainerName(String trayContainerName)
        {
            lock (m_Lock)
            {
                IEnumerable<ITray> Trays = null;
                try
                {
                    // Same pattern: the list is built inside the lock, and any failure gives null.
                    Trays = m_ConfigurationService.GetTraysForContainerName(trayContainerName).ToList();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return Trays;
            }
        }

        public IModule GetAgitatorModule()
        {
            lock (m_Lock)
            {
                IModule module = null;
                try
                {
                    // First throws on an empty result; that is caught, so null means either no
                    // agitator or a failed query.
                    module = m_ConfigurationService.QueryModules("AgitatorDescription").First();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return module;
            }
        }

        /*Xcalibur asks for new method file*/

        public String AddMethodScript(String scriptName, String methodScript)
        {
            // Makes sure scriptName is loaded in the scheduler. With non-empty script text, an
            // already-loaded script is removed and reloaded from that text; with empty text, a
            // loaded script is kept as is. An empty return means success, and the only failure
            // reported is a script that is not loaded and comes with no text. Scheduler exceptions
            // are not caught here.
            lock (m_Lock)
            {
                string retValue = string.Empty;

                // reload the script when a new source is given
                if ((string.IsNullOrEmpty(scriptName) == false) &&
                    (string.IsNullOrEmpty(methodScript) == false) &&
                    (IsContainScript(scriptName) == true))
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:RemoveMethod - ScriptName = " + scriptName);
                    m_driverService.RemoveMethod(scriptName);
                }

                // Checked again because the removal above makes a reloaded script count as not
                // loaded.
                if (IsContainScript(scriptName) == false)
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:AddMethodScript - ScriptName = " + scriptName);
                    if (string.IsNullOrEmpty(methodScript))
                    {
                        retValue = "The method is not supported yet: ScriptName = " + scriptName;
                        return retValue;
                    }
                    else
                    {
                        m_driverService.LoadMethodOrScript(methodScript.ToTextStream(), scriptName);
                    }
                }
                return retValue;
            } // lock
        }

        public bool IsContainScript(String scriptName)
        {
            // Queries the scheduler's loaded method names on every call; it dereferences
            // m_driverService, so Startup must have run first.
            if (m_driverService.GetMethodNames().Contains(scriptName) == true)
            {
                return true;
            }
            return false;
        }

        public String ValidateMethod(String scriptName, IDictionary<String, DataValue> methodParameters, String methodScript)
        {
            string retValue = string.Empty;
            // Loads or reloads the script, strips the parameters supplied per sample for
            // progressive and two-position methods, and asks the scheduler to validate the rest.
            // It returns an empty string when valid, the load error when the script could not be
            // loaded, or the text of the first validation message.
            lock (m_Lock)
            {
                retValue = AddMethodScript(scriptName, methodScript);
                if (string.IsNullOrEmpty(retValue) == false)
                {
                    return retValue;
                }

                if (IsContainScript(scriptName) == true)
                {
                    // Validation sees the same stripped set that SetMethodParameters later sends,
                    // so per-sample values are not checked as method parameters.
                    IDictionary<String, DataValue> parameters = ProcessSampleParameters(scriptName, methodParameters);
                    LogMethodParameters(scriptName, parameters);

                    if (string.IsNullOrEmpty(retValue) == true)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:ValidateMethod - Begin m_driverService.ValidateMethodParameters");
                        IEnumerable<IValidationMessage> validationResults = m_driverService.ValidateMethodParameters(scriptName, GetParameterCollection(parameters));
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:ValidateMethod - End m_driverService.ValidateMethodParameters");

                        if (validationResults.Count() > 0)
                        {
                            // we only expect at most 1, for this prototype
                            IValidationMessage message = validationResults.First();
                            if (message != null)
                            {
                                string topicText = "";
                                if (m_ResourceSet != null)
                                {
                                    // The lookup ignores case, and a missing key gives null, so
                                    // the raw topic is used as a fallback.
                                    topicText = m_ResourceSet.GetString("_" + message.Topic, true);
                                }
                                if (string.IsNullOrEmpty(topicText))
                                {
                                    topicText = message.Topic;
                                }
                                retValue = message.GetMessage(topicText);
                            }
                        }
                    }
                }
            } // lock

            return retValue;
        }

        public ParameterCollection GetParameterCollection(IDictionary<string, DataValue> methodParameters)
        {
            // Converts client DataValues into a driver ParameterCollection by kind: reference-type
            // values become Uri module addresses, with null or empty text giving a null Uri,
            // doubles keep their unit, and anything else passes through as it is. A value that
            // fails to convert, such as text that is not an absolute Uri, is logged and left out
            // while the rest are still set. Null input gives an empty collection.
            ParameterCollection parameterCollection = new ParameterCollection();
            if (methodParameters != null)
            {
                foreach (string name in methodParameters.Keys)
                {
                    try
                    {
                        // A null value is only logged here; the branches below still decide what
                        // to store for it.
                        if (methodParameters[name].Value == null)
                        {
                            LogUtility.LogMessage(string.Format("*** Check value {0} = null", name));
                        }

                        if (methodParameters[name].IsReferenceType)
                        {
                            if ((methodParameters[name].Value == null) || (string.IsNullOrEmpty(methodParameters[name].Value.ToString())))
                            {
                                parameterCollection.SetValue(name, (Uri)null);
                            }
                            else
                            {
                                parameterCollection.SetValue(name, new Uri(methodParameters[name].Value.ToString()));
                            }
                        }
                        else if (methodParameters[name].Value is double)
                        {
                            parameterCollection.SetValue(name, (double)methodParameters[name].Value, methodParameters[name].Unit);
                        }
                        else
                        {
                            parameterCollection.SetValue(name, methodParameters[name].Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogMessage(string.Format("*** Parameter {0} = {1}", name, methodParameters[name].Value == null ? "null" : methodParameters[name].Value.ToString()));
                        LogUtility.LogError(ex);
                    }
                }
            }
            return parameterCollection;
        }

        /*Xcalibur Download Method file*/

        public bool DownloadMethod(String scriptName, IDictionary<String, DataValue> methodParameters, String methodScript)
        {
            // Loads the script, applies its parameters, and remembers both for StartRunWithVials.
            // A load error returns false and keeps the previously remembered method. Null
            // parameters skip SetMethodParameters but are still stored, replacing the earlier set.
            lock (m_Lock)
            {
                string retValue = AddMethodScript(scriptName, methodScript);
                if (string.IsNullOrEmpty(retValue) == false)
                {
                    return false;
                }

                if (methodParameters != null)
                {
                    SetMethodParameters(scriptName, methodParameters);
                }

                m_LastDownloadMethod = scriptName;
                m_LastMethodParameters = methodParameters;
            } // lock

            return true;
        }

        public void SetVirInstStatus(VirInstStatus status)
        {
            // Sets the status directly and restarts the step timer, so GetStatus waits the full
            // WaitBeforeContinue from now before stepping on from it.
            lock (m_Lock)
            {
                m_TriPlusIIVirInstData.eStatus = status;

                /*Reset time */
                m_waitTime = DateTime.Now;
                m_TickCount = Environment.TickCount;
            }
        }

        public void AddSampleToSequence(int sampleRow, string vial, string scriptName, bool isHasSampleIndexParameter, IDictionary<String, DataValue> methodParameters)
        {
            // Appends one row to SampleDef for a later DownloadSequence and StartSequence; the
            // vial string serves as both vial ID and display name.
            lock (m_Lock)
            {
                m_TriPlusIIVirInstData.SampleInfo.SampleDef.Add(sampleRow, vial, scriptName, vial, methodParameters, true, isHasSampleIndexParameter, false);
            }
        }

        public void GetBarcodeInformation(IDictionary<string, DataValue> sourceMethodParameters,
                                          ref string methodName,
                                          ref IDictionary<string, DataValue> methodParameters,
                                          ref IDictionary<string, DataValue> sampleParameters,
                                          ref string methodScript)
        {
            // Builds the barcode-read call for a method: script Cmd_Read_Barcode, no script text,
            // and a single "tool" parameter taken from the first of syringe, spmeTool,
            // spmeArrowTool or itexTool found in the source. If none is found the parameters stay
            // empty, which SetupBarcodeSamples treats as no barcode job. Each call hands back new
            // dictionaries.
            lock (m_Lock)
            {
                methodName = "Cmd_Read_Barcode";
                methodScript = "";
                methodParameters = new Dictionary<string, DataValue>();
                sampleParameters = new Dictionary<string, DataValue>();
                if (sourceMethodParameters.ContainsKey("syringe"))
                {
                    methodParameters.Add("tool", sourceMethodParameters["syringe"]);
                }
                else if (sourceMethodParameters.ContainsKey("spmeTool"))
                {
                    methodParameters.Add("tool", sourceMethodParameters["spmeTool"]);
                }
                else if (sourceMethodParameters.ContainsKey("spmeArrowTool"))
                {
                    methodParameters.Add("tool", sourceMethodParameters["spmeArrowTool"]);
                }
                else if (sourceMethodParameters.ContainsKey("itexTool"))
                {
                    methodParameters.Add("tool", sourceMethodParameters["itexTool"]);
                }
            } // lock
        }

        public void DownloadSequence()
        {
            // For each distinct script in the pending sequence, applies that row's method
            // parameters, then builds and applies the barcode call for the same row. Only the
            // first row using a script sets its parameters; later rows with the same script are
            // not applied again. The barcode fields in SampleInfo end up describing the last
            // distinct script handled.
            lock (m_Lock)
            {
                List<string> methodScript = new List<string>();
                if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count > 0)
                {
                    for (int i = 0; i < m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count; i++)
                    {
                        if (methodScript.Contains(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName) == false)
                        {
                            SetMethodParameters(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].MethodParameters);
                            methodScript.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName);
                            GetBarcodeInformation(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].MethodParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeSampleParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodScript);
                            SetMethodParameters(m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName, m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters);
                        }
                    }
                }
            } // lock
        }

        /*Xcalibur start Running*/

        public bool StartSequence(int sampleRow, int barcodeIndex, bool isCheckRowNumber, ref bool lockError)
        {
            // Called once per sequence row. With isCheckRowNumber it fails unless sampleRow equals
            // the head row's SequenceRow. The first call of a run takes the access lock, inserts
            // barcode reads, queues everything and marks the sequence running; lockError reports a
            // failed lock. Each successful call then registers the head sample and sets
            // WaitingForDataStop, which GetStatus clears when that sample completes.
            lockError = false;
            lock (m_Lock)
            {
                try
                {
                    // Indexing the head row throws when SampleDef is empty; the catch turns that
                    // into false.
                    if (isCheckRowNumber && (sampleRow != m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SequenceRow))
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + string.Format(" Workflow Error: SampleRow = {0} and FirstSequenceRow = {1}", sampleRow, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SequenceRow));
                        return false;
                    }

                    // Only the first call of a sequence queues the run; later calls skip straight
                    // to registering the head sample.
                    if ((m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count > 0) && (m_TriPlusIIVirInstData.SampleInfo.IsRunningXcaliburSequence == false))
                    {
                        if (LockOperation(m_TriPlusIIVirInstData.SampleInfo.IsExclusive) == true)
                        {
                            /*Perform the actual queue for the sample*/
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartSequence - Queue samples: ");

                            if (IsBarcodeAvailable() == true)
                            {
                                m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Clear();
                                // MHE methods get barcode reads from position 0; other methods
                                // start at barcodeIndex, so rows before it get no read.
                                if (m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod)
                                {
                                    SetupBarcodeSamples(0);
                                }
                                else
                                {
                                    SetupBarcodeSamples(barcodeIndex);
                                }
                            }

                            StartRun();

                            m_TriPlusIIVirInstData.SampleInfo.IsRunningXcaliburSequence = true;
                            m_TriPlusIIVirInstData.SampleInfo.LastRunError = "";
                            m_TriPlusIIVirInstData.SampleInfo.IsRunOfflineForXcaliburSequence = false;
                            m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = false;
                            // Must follow StartRun, which attaches the job IDs.
                            // MonitorCommandStatus then moves non-sample rows out of SampleDef, so
                            // index 0 below is a sample row.
                            MonitorSampleResultData();
                            MonitorCommandStatus();
                        }
                        else
                        {
                            lockError = true;
                            return false;
                        }
                    }

                    // Dictionary Add throws on a duplicate ID, for example a second call before
                    // the head sample completed; the catch then returns false.
                    m_PalPlusDriverData.SampleInfos.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SampleID, null);
                    m_PalPlusDriverData.SampleDefs.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].SampleID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0]);

                    m_TriPlusIIVirInstData.SampleInfo.IsPreviousSampleInjected = false;
                    m_TriPlusIIVirInstData.SampleInfo.IsPreviousSampleDone = false;
                    m_TriPlusIIVirInstData.SampleInfo.ErrorMessage = "";
                    {
                        /*tell xcalibur to wait for data*/
                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.WaitingForDataStop;

                        /*Reset time so each blob data is not overlapped*/
                        m_waitTime = DateTime.Now;
                        m_TickCount = Environment.TickCount;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return false;
            } // lock
        }

        /*Xcalibur desktop sequence editor runs with start row and end row*/

        public bool StartRunWithVials(int firstVial, int lastVial, int repetition)
        {
            // Runs the last downloaded method over a vial range outside a sequence. It needs Ready
            // status and a downloaded method. Vial numbers are 1-based positions in the configured
            // range, so first 3 and last 5 queue the third to fifth positions. MHE methods repeat
            // each vial repetition times, others run it once. All samples are registered at once
            // and finished through RunFinish, and any exception aborts through StopRun.
            lock (m_Lock)
            {
                try
                {
                    if (m_TriPlusIIVirInstData.eStatus != VirInstStatus.Ready)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRunWithVials - In the process of running samples");
                        return false;
                    }

                    if (string.IsNullOrEmpty(m_LastDownloadMethod))
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRunWithVials - No recent downloaded method!");
                        return false;
                    }

                    CacheVialStrings();
                    List<String> sampleStrings = new List<String>();
                    GetVialStrings(firstVial, lastVial, ref sampleStrings, m_strVials);
                    if (sampleStrings.Count <= 0)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRunWithVials - No vials!");
                        return false;
                    }
                    var vials = sampleStrings.ToArray();

                    // Methods marked Overlappable get exclusive access, which LockOperation
                    // requests from the scheduler.
                    m_TriPlusIIVirInstData.SampleInfo.IsExclusive = IsOverlappedMethod(m_LastDownloadMethod);
                    bool hasSampleIndexParameter = IsHasSampleIndexParameter(m_LastDownloadMethod, "");

                    if (LockOperation(m_TriPlusIIVirInstData.SampleInfo.IsExclusive) == true)
                    {
                        /*Perform the actual queue for the sample*/
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRunWithVials - Queue samples: ");

                        ParameterCollection sampleParameterCollection = null;

                        m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod = IsMHEMethod(m_LastDownloadMethod);
                        if (m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod)
                        {
                            m_TriPlusIIVirInstData.SampleInfo.Repetition = repetition;
                        }
                        else
                        {
                            m_TriPlusIIVirInstData.SampleInfo.Repetition = 1;
                        }
                        LogUtility.LogMessage(string.Format("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRunWithVials - IsMHEMethod = {0}, Repetition = {1}", m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod, m_TriPlusIIVirInstData.SampleInfo.Repetition));

                        // j spaces the row numbers by repetition. For an MHE method with
                        // repetition 3, vials get rows 0, 3 and 6, and StartRun later numbers
                        // their repeats 0 to 2, 3 to 5 and 6 to 8.
                        int j = 0;
                        for (int i = 0; i < vials.GetLength(0); i++)
                        {
                            // Progressive and two-position methods get per-vial values computed
                            // from the vial's index i.
                            sampleParameterCollection = GetSampleParameterCollection(m_LastDownloadMethod, m_LastMethodParameters, i, vials[i]);
                            m_TriPlusIIVirInstData.SampleInfo.SampleDef.Add(j, vials[i], m_LastDownloadMethod, vials[i], m_LastMethodParameters, sampleParameterCollection, true, hasSampleIndexParameter, false);
                            j = j + repetition;
                        }
                        // Barcode reads are built from the remembered parameters and inserted
                        // before the vials starting from position 0.
                        if (IsBarcodeAvailable() == true)
                        {
                            GetBarcodeInformation(m_LastMethodParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeSampleParameters,
                                                  ref m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodScript);
                            SetMethodParameters(m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName, m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters);
                            m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Clear();
                            SetupBarcodeSamples(0);
                        }

                        StartRun();

                        // IsNotInSequenceRun makes RunFinish collect the results and keeps
                        // GetStatus from stepping the status of this run.
                        m_TriPlusIIVirInstData.SampleInfo.IsNotInSequenceRun = true;
                        m_TriPlusIIVirInstData.SampleInfo.IsRunOfflineForXcaliburSequence = false;
                        m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = false;
                        m_TriPlusIIVirInstData.SampleInfo.LastRunError = "";
                        m_TriPlusIIVirInstData.SampleInfo.IsRunningBatch = true;
                        m_TriPlusIIVirInstData.SampleInfo.CurrentSampleIndexInChromcardSequence = 0;
                        m_TriPlusIIVirInstData.eStatus = VirInstStatus.WaitingForDataStop;
                        MonitorSampleResultData();
                        MonitorCommandStatus();

                        // After MonitorCommandStatus, only sample entries remain here, so only
                        // samples are tracked in SampleInfos. They are tracked in queue order, so
                        // RunFinish meets a failed sample before the ones still queued after it.
                        for (int i = 0; i < m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count; i++)
                        {
                            m_PalPlusDriverData.SampleInfos.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, null);
                            m_PalPlusDriverData.SampleDefs.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i]);
                        }
                    }
                    else
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                    StopRun();
                    return false;
                }
            } // lock
        }

        /*Xcalibur quick method - offline control - Xcalibur can control the device like hand control pad.
            It allows the user directly access the control toolbar and run the basic function for syringe options, Wasy out, autosample etc */

        public bool StartOfflineRun(string methodName, IDictionary<String, DataValue> methodParameters, IDictionary<String, DataValue> sampleParameters, String methodScript, string[] vials, bool isGetResult, bool IsExclusiveOverride, int repetition)
        {
            // Runs one method, optionally over vials, as a direct control action, and needs Ready
            // status. With parameters it loads the method, builds one row per vial or a single row
            // without a vial, queues them and sets ExecutingOfflineRun; RunFinish collects the
            // results. Without parameters nothing is queued, and only an empty result for the
            // first vial is recorded when isGetResult is set. Exceptions release the lock, reset
            // and return false.
            lock (m_Lock)
            {
                try
                {
                    if (m_TriPlusIIVirInstData.eStatus != VirInstStatus.Ready)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartOfflineRun - In the process of running samples");
                        return false;
                    }

                    if (methodParameters != null && methodParameters.Count > 0)
                    {
                        // IsExclusiveOverride forces exclusive access even for methods not marked
                        // Overlappable.
                        m_TriPlusIIVirInstData.SampleInfo.IsExclusive = IsExclusiveOverride || IsOverlappedMethod(methodName);
                        bool hasSampleIndexParameter = IsHasSampleIndexParameter(methodName, methodScript);

                        if (LockOperation(m_TriPlusIIVirInstData.SampleInfo.IsExclusive) == true)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartOfflineRun - Queue samples: ");
                            DownloadMethod(methodName, methodParameters, methodScript);

                            ParameterCollection sampleParameterCollection = null;
                            ParameterCollection vialParameterCollection = null;
                            if (vials.GetLength(0) > 0)
                            {
                                m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod = IsMHEMethod(methodName);
                                m_TriPlusIIVirInstData.SampleInfo.Repetition = repetition;
                                LogUtility.LogMessage(string.Format("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartOfflineRun - IsMHEMethod = {0}, Repetition = {1}", m_TriPlusIIVirInstData.SampleInfo.IsMHEMethod, m_TriPlusIIVirInstData.SampleInfo.Repetition));
                                // Rows start at 1 here and advance by repetition, so repetition 2
                                // over three vials gives rows 1, 3 and 5.
                                int j = 1;
                                for (int i = 0; i < vials.GetLength(0); i++)
                                {
                                    // Each vial gets a new collection from the sample parameters,
                                    // with its per-vial values merged on top, so a per-vial value
                                    // wins over a sample parameter of the same name.
                                    sampleParameterCollection = GetParameterCollection(sampleParameters);
                                    vialParameterCollection = GetSampleParameterCollection(methodName, methodParameters, i, vials[i]);
                                    MergeSampleParameterCollection(ref sampleParameterCollection, vialParameterCollection);

                                    // Rows are added as non-sample entries; IsOfflineCommand, set
                                    // below, makes CheckSampleError still count their failures as
                                    // errors.
                                    m_TriPlusIIVirInstData.SampleInfo.SampleDef.Add(j, vials[i], methodName, vials[i], methodParameters, sampleParameterCollection, false, hasSampleIndexParameter, isGetResult);
                                    j = j + repetition;
                                }
                            }
                            else
                            {
                                sampleParameterCollection = GetParameterCollection(sampleParameters);
                                // With no vials a single row with an empty vial ID is queued,
                                // named after the method; StartRun adds no sampleIndex to it.
                                m_TriPlusIIVirInstData.SampleInfo.SampleDef.Add(1, "", methodName, methodName, methodParameters, sampleParameterCollection, false, hasSampleIndexParameter, isGetResult);
                            }

                            StartRun();

                            m_TriPlusIIVirInstData.SampleInfo.IsNotInSequenceRun = true;
                            m_TriPlusIIVirInstData.SampleInfo.LastRunError = "";
                            m_TriPlusIIVirInstData.SampleInfo.IsRunOfflineForXcaliburSequence = false;
                            m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = false;
                            m_TriPlusIIVirInstData.SampleInfo.IsOfflineCommand = true;
                            m_TriPlusIIVirInstData.SampleInfo.ErrorMessage = "";
                            m_TriPlusIIVirInstData.eStatus = VirInstStatus.ExecutingOfflineRun;
                            // MonitorCommandStatus is not called on this path, so every row stays
                            // in SampleDef and is tracked in SampleInfos below.
                            MonitorSampleResultData();

                            for (int i = 0; i < m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count; i++)
                            {
                                m_PalPlusDriverData.SampleInfos.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, null);
                                m_PalPlusDriverData.SampleDefs.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i]);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartOfflineRun - There is no methodParameters");
                        m_TriPlusIIVirInstData.SampleInfo.LastRunError = "";
                        m_TriPlusIIVirInstData.SampleInfo.IsRunOfflineForXcaliburSequence = false;
                        m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = false;

                        // Without method parameters the status stays Ready; this branch only
                        // prepares a stored result so the caller can read a value for the first
                        // vial.
                        if (vials != null && vials.Length > 0)
                        {
                            string vial = vials[0];
                            if (isGetResult && (string.IsNullOrEmpty(vial) == false))
                            {
                                m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Clear();
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartOfflineRun - AddSampleResultData - Vial = " + vial);
                                AddSampleResultData(vial, "");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                    UnlockOperation();
                    ResetData();
                    return false;
                }
            }
            return true;
        }

        /* Xcalibur checks whether the run was successful. If the current sample is completed, we need encapsulate it into SampleResults */

        public bool RunFinish(ref String errMsg, ref SampleResultInfo[] retrieveResults)
        {
            // Polled to learn whether a run has ended, and returns false while any tracked job is
            // still pending. Vial-range and offline runs walk the sample entries and gather
            // results of monitored jobs; sequence runs just return the stored barcode results. An
            // ending without error releases the lock and resets; an error aborts through StopRun
            // and leaves its text in errMsg. Either way the status becomes Ready.
            bool retValue = true;
            bool hasError = false;
            List<SampleResultInfo> retrieveResultList = new List<SampleResultInfo>();

            lock (m_Lock)
            {
                /*Xcalibur command STATUS will call this function a couple of times before it calls GetStatus().
                     This function may return successful run somehow without really waiting for the data status set to complete ,it will screw up the syc unexpectedly.*/

                errMsg = string.Empty;
                try
                {
                    if (m_TriPlusIIVirInstData.SampleInfo.IsNotInSequenceRun)
                    {
                        ProcessSampleResult(m_PalPlusDriverData.SampleInfos, m_TriPlusIIVirInstData, ref retValue, ref hasError, ref errMsg, ref retrieveResultList, m_PalPlusDriverData.SampleDefs);

                        // Command entries are checked only while samples are still pending, which
                        // lets a failed command end the run early.
                        if (retValue == false)
                        {
                            ProcessSampleResult(m_PalPlusDriverData.CommandInfos, m_TriPlusIIVirInstData, ref retValue, ref hasError, ref errMsg, ref retrieveResultList, m_PalPlusDriverData.CommandDefs);
                        }
                    }
                    else
                    {
                        // Sequence runs hand back every stored result at once; their completion is
                        // followed through GetStatus instead.
                        foreach (string vial in m_TriPlusIIVirInstData.SampleInfo.SampleResultData.SampleResultDic.Keys)
                        {
                            retrieveResultList.Add(m_TriPlusIIVirInstData.SampleInfo.SampleResultData.SampleResultDic[vial]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                    // An exception counts as finished with its message, so the reset below still
                    // runs.
                    errMsg = ex.Message;
                    retValue = true;
                }

                // This part still holds m_Lock, so no status poll or new run comes between the
                // check and the reset. UnlockOperation, ResetData and StopRun take it again.
                if (retValue)
                {
                    if (hasError == false)
                    {
                        // A clean ending releases the access lock before clearing the run data
                        // that tracked it.
                        UnlockOperation();
                        ResetData();
                    }
                    else
                    {
                        // StopRun aborts whatever is still queued and resets the run data as well.
                        StopRun();

                        if (m_TriPlusIIVirInstData.SampleInfo.IsRunOfflineForXcaliburSequence)
                        {
                            m_TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun = true;
                        }
                    }

                    m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;
                }
            } // lock

            /*Converting list to array, Replaced as Xcalibur was getting crashed due to it.*/
            retrieveResults = retrieveResultList.ToArray();
            return retValue;
        }

        /*Xcalibur Stop Sequence*/

        public bool StopRun()
        {
            // Aborts the scheduler run when the driver is neither Stopped nor Disconnected, then
            // releases the access lock, clears run data and sets Ready in every case. Abort
            // failures are logged and the cleanup still happens. It always returns true.
            lock (m_Lock)
            {
                try
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StopRun");

                    if (m_driverService != null)
                    {
                        if (m_driver.DriverStatus != PalPlusDriverState.Stopped && m_driver.DriverStatus != PalPlusDriverState.Disconnected)
                        {
                            try
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StopRun - Begin m_driverService.AbortRun()");
                                m_driverService.AbortRun();
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StopRun - End m_driverService.AbortRun()");
                            }
                            catch (Exception ex)
                            {
                                LogUtility.LogError(ex);
                            }
                        }
                    }

                    // Runs even when the abort failed or was skipped, so a dropped link still
                    // clears the run state.
                    UnlockOperation();
                    ResetData();

                    m_TriPlusIIVirInstData.eStatus = VirInstStatus.Ready;
                    m_waitTime = DateTime.Now;
                    m_TickCount = Environment.TickCount;
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return true;
            } // lock
        }

        #region Operation lock
        // lock for Xcal 3.0 because can't set the same row on Gain chromatogram
        public bool LockOperation(bool isExclusive)
        {
            // Takes the scheduler's AccessCollection lock, retrying up to three times one second
            // apart, then sets exclusive or shared access mode. If the mode cannot be set the lock
            // is released again, which usually makes the result false. When not alive it makes no
            // attempt and returns the current flag; when OperationLock is already set it returns
            // false.
            int retryCounter = 0;
            lock (m_Lock)
            {
                try
                {
                    if (IsAlive == true)
                    {
                        if (OperationLock == false)
                        {
                            bool isAccessModeSet = false;
                            while (retryCounter < 3)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Begin m_driverService.Lock()");
                                OperationLock = m_driverService.Lock(PalPlusLockType.AccessCollection);
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - End m_driverService.Lock()");
                                if (OperationLock)
                                {
                                    // Setting the counter to its limit ends the loop after a
                                    // successful lock.
                                    retryCounter = 3;
                                    // wait for a success lock
                                    Thread.Sleep(500);

                                    if (isExclusive)
                                    {
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - SetAccessMode to exclusive");
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Begin m_driverService.SetAccessMode()");
                                        isAccessModeSet = m_driverService.SetAccessMode(PalPlusAccessMode.Exclusive);
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - End m_driverService.SetAccessMode()");
                                    }
                                    else
                                    {
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - SetAccessMode to shared");
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Begin m_driverService.SetAccessMode()");
                                        isAccessModeSet = m_driverService.SetAccessMode(PalPlusAccessMode.Shared);
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - End m_driverService.SetAccessMode()");
                                    }

                                    // UnlockOperation clears OperationLock only when the scheduler
                                    // unlock succeeds, so a failed unlock leaves the flag true and
                                    // this call returns true.
                                    if (isAccessModeSet == false)
                                    {
                                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - SetAccessMode unsuccessful");
                                        UnlockOperation();
                                    }
                                }
                                else
                                {
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Lock unsuccessful");
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - m_driverService.IsLocked() = " + m_driverService.IsLocked.ToString());

                                    retryCounter++;
                                    // Three failed tries cost about three seconds while m_Lock is
                                    // held, blocking every other locked call meanwhile.
                                    Thread.Sleep(1000);
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Retry counter = " + retryCounter.ToString());
                                }
                            }
                        }
                        else
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation - Already lock!!!");
                            return false;
                        }
                    }
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockOperation OperationLock = " + OperationLock.ToString());
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return OperationLock;
            } // lock
        }

        // unlock for Xcal 3.0
        public bool UnlockOperation()
        {
            // Switches access back to shared and releases the scheduler lock, clearing
            // OperationLock only when Unlock succeeds. It does nothing when not alive or not
            // locked, so a lock held when the link dropped stays flagged. It returns the remaining
            // lock state, so false means unlocked.
            lock (m_Lock)
            {
                try
                {
                    if (IsAlive == true)
                    {
                        if (OperationLock)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - Begin m_driverService.SetAccessMode()");
                            bool isAccessModeSet = m_driverService.SetAccessMode(PalPlusAccessMode.Shared);
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - End m_driverService.SetAccessMode()");
                            if (isAccessModeSet == false)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - SetAccessMode unsuccessful");
                            }

                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - Begin m_driverService.Unlock()");
                            bool isUnlocked = m_driverService.Unlock();
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - End m_driverService.Unlock()");
                            if (isUnlocked)
                            {
                                OperationLock = false;
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - Can't unlock!!!");
                            }
                        }
                    }
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockOperation - OperationLock = " + OperationLock.ToString());
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return OperationLock;
            } // lock
        }

        public bool CheckLockOperation()
        {
            // Tests whether a lock could be taken now: true at once if this manager already holds
            // it, otherwise up to three tries 500 ms apart, releasing any lock it gets straight
            // away. False when not alive or when every try fails.
            bool retValue = false;
            lock (m_Lock)
            {
                try
                {
                    if (IsAlive == true)
                    {
                        if (OperationLock)
                        {
                            retValue = true;
                        }
                        else
                        {
                            int retryCounter = 0;
                            while (retryCounter < 3)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:CheckLockOperation - Begin m_driverService.Lock()");
                                bool isLocked = m_driverService.Lock(PalPlusLockType.AccessCollection);
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:CheckLockOperation - End m_driverService.Lock()");
                                if (isLocked)
                                {
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:CheckLockOperation - Begin m_driverService.Unlock()");
                                    m_driverService.Unlock();
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:CheckLockOperation - End m_driverService.Unlock()");
                                    retValue = true;
                                    break;
                                }
                                retryCounter++;
                                Thread.Sleep(500);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return retValue;
            } // lock
        }

        // lock for Xcal
        public bool LockMaintenance()
        {
            // Takes the AccessSequence lock for the virtual terminal, refusing while the status is
            // PostRun, Preparing, ExecutingRun or WaitingForDataStop. It makes one attempt with no
            // retry, and returns the resulting flag, which is true if the lock was already held.
            lock (m_Lock)
            {
                try
                {
                    if (IsAlive == true)
                    {
                        if (MaintenanceLock == false)
                        {
                            if ((m_TriPlusIIVirInstData.eStatus == VirInstStatus.PostRun) || (m_TriPlusIIVirInstData.eStatus == VirInstStatus.Preparing) || (m_TriPlusIIVirInstData.eStatus == VirInstStatus.ExecutingRun) || (m_TriPlusIIVirInstData.eStatus == VirInstStatus.WaitingForDataStop))
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockMaintenance - In the process of running samples");
                                return false;
                            }

                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockMaintenance - Begin m_driverService.Lock()");
                            MaintenanceLock = m_driverService.Lock(PalPlusLockType.AccessSequence);
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockMaintenance - End m_driverService.Lock()");
                        }
                    }

                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LockMaintenance MaintenanceLock = " + MaintenanceLock.ToString());
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return MaintenanceLock;
            } // lock
        }

        // unlock for Xcal
        public bool UnlockMaintenance()
        {
            // Releases the scheduler lock only when MaintenanceLock is held and the instrument is
            // alive, and returns the remaining flag, so false means released.
            lock (m_Lock)
            {
                try
                {
                    if (IsAlive == true)
                    {
                        if (MaintenanceLock)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockMaintenance - Begin m_driverService.Unlock()");
                            bool isUnlocked = m_driverService.Unlock();
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockMaintenance - End m_driverService.Unlock()");
                            if (isUnlocked)
                            {
                                MaintenanceLock = false;
                            }
                        }
                    }
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:UnlockMaintenance - MaintenanceLock = " + MaintenanceLock.ToString());
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return MaintenanceLock;
            } // lock
        }

        #endregion

        /*clean up the variable runtime*/

        public void ResetData()
        {
            // Clears both run bookkeeping objects; callers pair it with UnlockOperation when a run
            // ends.
            lock (m_Lock)
            {
                try
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " *** TriPlusIIInstrumentManager::ResetData ***");
                    this.m_TriPlusIIVirInstData.SampleInfo.Reset();
                    this.m_PalPlusDriverData.Reset();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public bool GetBarcode(String vial, ref SampleResultInfo barcode)
        {
            // Returns the stored barcode result for a vial. During a sequence run, a missing
            // result for the head vial gives false so the caller can ask again after the read,
            // while any other vial gets an empty result and true. Outside a sequence the answer is
            // true, with an empty result when none is stored. Exceptions give false.
            lock (m_Lock)
            {
                try
                {
                    if (m_TriPlusIIVirInstData.SampleInfo.IsRunningXcaliburSequence)
                    {
                        if (m_TriPlusIIVirInstData.SampleInfo.SampleResultData.IsHasResult(vial))
                        {
                            barcode = m_TriPlusIIVirInstData.SampleInfo.SampleResultData.GetByVial(vial);
                            return true;
                        }
                        else
                        {
                            // string.Compare here is culture-sensitive and case-sensitive, so the
                            // vial must match the head's VialID text exactly.
                            if (string.Compare(vial, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].VialID) != 0)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetBarcode - Not expected vial - Requested vial = " + vial + " Current sample vial = " + m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[0].VialID);
                                barcode = new SampleResultInfo();
                                return true;
                            }
                        }
                    }
                    else
                    {
                        if (m_TriPlusIIVirInstData.SampleInfo.SampleResultData.IsHasResult(vial))
                        {
                            barcode = m_TriPlusIIVirInstData.SampleInfo.SampleResultData.GetByVial(vial);
                        }
                        else
                        {
                            barcode = new SampleResultInfo();
                        }

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }

                return false;
            } // lock
        }

        /*client software logic uses these data to communication with backend driver*/

        public void GetPalPlusDriverData()
        {
            // Refreshes the polled driver state, status message and versions, then merges job
            // reports into both tracked dictionaries through GetSampleStatus. When disconnected it
            // writes Stopped and the disconnected message instead and leaves the tracking
            // untouched.
            lock (m_Lock)
            {
                try
                {
                    if ((m_remoteService == null) || (m_driverService == null) || IsConnected == false)
                    {
                        m_PalPlusDriverData.Status = PalPlusDriverState.Stopped;
                        m_TriPlusIIVirInstData.StatusMessage = ResourceUtility.GetString("General_Status_Disconnected");
                        m_TriPlusIIVirInstData.Version.FWVersion = "";
                        m_TriPlusIIVirInstData.Version.HWVersion = "";
                    }
                    else
                    {
                        m_PalPlusDriverData.Status = m_driver.DriverStatus;
                        if (m_PalPlusDriverData.Status != PalPlusDriverState.Stopped)
                        {
                            m_TriPlusIIVirInstData.StatusMessage = m_driver.StatusMessageText;
                            // An Idle driver with no message text shows "Idle".
                            if (string.IsNullOrEmpty(m_TriPlusIIVirInstData.StatusMessage) && (m_PalPlusDriverData.Status == PalPlusDriverState.Idle))
                                m_TriPlusIIVirInstData.StatusMessage = "Idle";
                        }
                        else
                        {
                            m_TriPlusIIVirInstData.StatusMessage = ResourceUtility.GetString("General_Status_Disconnected");
                        }

                        m_TriPlusIIVirInstData.Version.FWVersion = m_AutosamplerSoftwareVersion;
                        m_TriPlusIIVirInstData.Version.HWVersion = m_AutosamplerProductVersion;
                        // The dictionaries are replaced by new ones, which is why they are passed
                        // by reference.
                        GetSampleStatus(ref m_PalPlusDriverData.SampleInfos, ref m_PalPlusDriverData.SampleDefs);
                        GetSampleStatus(ref m_PalPlusDriverData.CommandInfos, ref m_PalPlusDriverData.CommandDefs);
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        #region Client Monitor
        /*We keep a dictionary to monitor each time the client add/remove monitor. When all the monitor clients are down, we need to clean up certain monitor/service. Driver can't be triggered by close the process by force. */

        public void AddClientMonitor(string name, eMonitorType type)
        {
            // Registers a monitor kind for a client name; adding the same kind twice has no
            // effect. The name gets a heartbeat entry only at the next IsSetupClientMonitor.
            lock (m_Lock)
            {
                try
                {
                    List<eMonitorType> types = null;
                    if (m_ClientNameToMonitorTypes.ContainsKey(name))
                    {
                        types = m_ClientNameToMonitorTypes[name];
                    }
                    else
                    {
                        types = new List<eMonitorType>();
                        m_ClientNameToMonitorTypes.Add(name, types);
                    }

                    if (!types.Contains(type))
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:AddClientMonitor name = " + name + ", type = " + type.ToString());
                        types.Add(type);
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public void RemoveClientMonitor(string name, eMonitorType type)
        {
            // Removes one monitor kind and drops the name once none are left; unknown names or
            // kinds are ignored.
            lock (m_Lock)
            {
                try
                {
                    List<eMonitorType> types = null;
                    if (m_ClientNameToMonitorTypes.ContainsKey(name))
                    {
                        types = m_ClientNameToMonitorTypes[name];
                    }

                    if ((types != null) && (types.Contains(type)))
                    {
                        types.Remove(type);
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:RemoveClientMonitor name = " + name + ", type = " + type.ToString());
                    }

                    if ((types != null) && (types.Count == 0) && m_ClientNameToMonitorTypes.ContainsKey(name))
                    {
                        m_ClientNameToMonitorTypes.Remove(name);
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public void CheckTimerClientMonitor()
        {
            // For each client whose heartbeat is older than 10000 ms and that still has monitors,
            // undoes what those monitors hold: an offline command aborts a run outside a sequence,
            // and a status monitor or virtual terminal drops its flag, the terminal also releasing
            // the maintenance lock. The client's monitors are then forgotten while its heartbeat
            // entry stays, so the same stale heartbeat triggers nothing on later checks.
            lock (m_Lock)
            {
                try
                {
                    foreach (string name in m_ClientNameLastAliveTime.Keys)
                    {
                        int lastTickCount = m_ClientNameLastAliveTime[name];
                        // Example: a heartbeat taken at tick 50000 is stale at any check from tick
                        // 60000 on.
                        if (IsTimeElapse(lastTickCount, 10000) && m_ClientNameToMonitorTypes.ContainsKey(name))
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager - Client not alive: " + name);
                            foreach (eMonitorType type in m_ClientNameToMonitorTypes[name])
                            {
                                if (type == eMonitorType.OfflineCommand)
                                {
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager - Clean up Offline command ");
                                    if (m_TriPlusIIVirInstData.SampleInfo.IsNotInSequenceRun)
                                    {
                                        StopRun();
                                    }
                                }
                                else if (type == eMonitorType.StatusMonitor)
                                {
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager - Clean up status monitor ");
                                    SetStatusMonitorConnected(false);
                                }
                                else if (type == eMonitorType.VirtualTerminal)
                                {
                                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager - Clean up virtual terminal ");
                                    SetVirtualTerminalConnected(false);
                                }
                            }
                            // Changes m_ClientNameToMonitorTypes, not the heartbeat dictionary
                            // being looped over, so the loop keeps running.
                            RemoveClientMonitor(name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public void SetClientAlive(string name)
        {
            // Refreshes the heartbeat only for names already tracked; an unknown name is ignored,
            // so IsSetupClientMonitor must have added it first.
            lock (m_Lock)
            {
                try
                {
                    if (m_ClientNameLastAliveTime.ContainsKey(name))
                    {
                        m_ClientNameLastAliveTime[name] = Environment.TickCount;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public bool IsSetupClientMonitor()
        {
            // Returns whether any client has a monitor, and restarts the heartbeat of each such
            // client at the current tick, adding entries for new names. Each call therefore counts
            // as a sign of life for all of them.
            lock (m_Lock)
            {
                bool retValue = false;
                try
                {
                    foreach (string name in m_ClientNameToMonitorTypes.Keys)
                    {
                        if (m_ClientNameToMonitorTypes[name].Count > 0)
                        {
                            int lastTickCount = Environment.TickCount;
                            if (m_ClientNameLastAliveTime.ContainsKey(name))
                            {
                                m_ClientNameLastAliveTime[name] = lastTickCount;
                            }
                            else
                            {
                                m_ClientNameLastAliveTime.Add(name, lastTickCount);
                            }
                            retValue = true;
                        }
                        else if (m_ClientNameToMonitorTypes.ContainsKey(name))
                        {
                            m_ClientNameLastAliveTime.Remove(name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return retValue;
            } // lock
        }

        public bool IsStatusMonitorConnected()
        {
            lock (m_Lock)
            {
                return m_IsStatusMonitorConnected;
            } // lock
        }

        public bool IsVirtualTerminalConnected()
        {
            lock (m_Lock)
            {
                return m_IsVirtualTerminalConnected;
            } // lock
        }

        public void SetStatusMonitorConnected(bool value)
        {
            lock (m_Lock)
            {
                m_IsStatusMonitorConnected = value;
            } // lock
        }

        public bool SetVirtualTerminalConnected(bool value)
        {
            // Ties the terminal flag to the maintenance lock: connecting calls LockMaintenance,
            // disconnecting calls UnlockMaintenance. The flag changes even when the lock call
            // fails, and the return value is the resulting lock flag, so a successful disconnect
            // returns false.
            lock (m_Lock)
            {
                try
                {
                    m_IsVirtualTerminalConnected = value;
                    if (value)
                    {
                        return LockMaintenance();
                    }
                    else
                    {
                        return UnlockMaintenance();
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return false;
            } // lock
        }
        #endregion


        /// <summary>
        /// Fills vialList with the location strings of 1-based positions beginVial to endVial
        /// inclusive, in configured vial order, reading the range from the service when strVials is
        /// null. An invalid range, such as begin 0, begin after end or end past the count, leaves
        /// the list empty. Example: begin 2 and end 4 over positions p1 to p6 give p2, p3 and p4.
        /// </summary>
        public void GetVialStrings(int beginVial, int endVial, ref List<string> vialList, IEnumerable<ISamplePosition> strVials)
        {
            if (vialList == null)
            {
                vialList = new List<string>();
            }
            vialList.Clear();

            lock (m_Lock)
            {
                try
                {
                    int vialsCount = 0;
                    if (strVials == null)
                    {
                        strVials = m_ConfigurationService.GetVialRange();
                    }
                    vialsCount = strVials.Count();

                    if ((beginVial > 0) && (endVial <= vialsCount) && (beginVial <= endVial))
                    {
                        /*Start runGroup range based on actual location*/

                        var enumerator = strVials.GetEnumerator();
                        int i = 0;
                        string vialStr = null;
                        // Moves to the beginVial-th position, so vialStr holds its location and i
                        // equals beginVial when the loop ends.
                        for (i = 0; i < beginVial; i++)
                        {
                            enumerator.MoveNext();
                            vialStr = enumerator.Current.Location;
                        }

                        if (i == beginVial)
                        {
                            vialList.Add(vialStr);
                            // Each further step adds one position, ending at endVial inclusive.
                            for (; i < endVial; i++)
                            {
                                enumerator.MoveNext();
                                vialStr = enumerator.Current.Location;
                                vialList.Add(vialStr);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public string GetVialString(string vial, IEnumerable<ISamplePosition> strVials)
        {
            // Resolves a vial given as a number to its location string; text that does not parse
            // as an integer is returned unchanged, and a number outside the range gives an empty
            // string.
            string retValue = "";
            lock (m_Lock)
            {
                try
                {
                    int vialIndex = -1;
                    List<string> vials = new List<string>();
                    if (int.TryParse(vial, out vialIndex))
                    {
                        GetVialStrings(vialIndex, vialIndex, ref vials, strVials);
                        if (vials.Count > 0)
                        {
                            retValue = vials[0];
                        }
                    }
                    else
                    {
                        retValue = vial;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
            return retValue;
        }

        public void CacheVialStrings()
        {
            // If the query throws, the previous cache is kept.
            lock (m_Lock)
            {
                try
                {
                    m_strVials = m_ConfigurationService.GetVialRange();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
        }

        public ParameterCollection GetSampleParameterCollection(string scriptName, IDictionary<string, DataValue> methodParameters, int i, string vial)
        {
            // Builds the per-sample parameters that vary with the position i in the run. For
            // progressive methods the time grows linearly, base time plus progressiveTime times i;
            // incubation 10 with progressive 2 gives 10, 12 and 14 for i = 0, 1 and 2, in the base
            // time's unit. For methods declaring second-sample parameters it adds the position
            // sampleDelta steps after the vial. Errors are logged and keep what was set so far.
            ParameterCollection sampleParameters = new ParameterCollection();
            lock (m_Lock)
            {
                try
                {
                    DataValue pTime;
                    DataValue tTime;
                    double pTimeValue = 0;
                    if (string.Compare(scriptName, "Headspace_Enrichment_Progressive", true) == 0)
                    {
                        pTime = methodParameters["progressiveTime"];
                        tTime = methodParameters["incubationTime"];
                        // progressiveTime is added as a bare number, so only the base time's unit
                        // is applied to the sum.
                        pTimeValue += (double)tTime.Value + ((double)pTime.Value * i);
                        sampleParameters.SetValue("incubationTime", pTimeValue, tTime.Unit);
                    }
                    else if (string.Compare(scriptName, "SPME_Progressive", true) == 0 ||
                             string.Compare(scriptName, "SPME_Arrow_Progressive", true) == 0)
                    {
                        pTime = methodParameters["progressiveTime"];
                        tTime = methodParameters["sampleExtractTime"];
                        pTimeValue += (double)tTime.Value + ((double)pTime.Value * i);
                        sampleParameters.SetValue("sampleExtractTime", pTimeValue, tTime.Unit);
                    }

                    if (IsDoublePro(scriptName))
                    {
                        // Unboxing to int needs the stored value to be an int.
                        int sampleDelta = (int)methodParameters["sampleDelta"].Value;
                        ISamplePosition samplePosition = GetSamplePositionForSampleDelta(vial, sampleDelta);
                        if (samplePosition != null)
                        {
                            sampleParameters.SetValue("sample2Index", samplePosition.Index);
                            sampleParameters.SetValue("sample2Rack", samplePosition.TrayAddress);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
            return sampleParameters;
        }

        private bool IsDoublePro(string scriptName)
        {
            // True when the method declares a sample2Index or sample2Rack sample parameter, names
            // compared without case; the method must already be loaded in the scheduler.
            IMethodDefinition methodDefinition = this.m_driverService.GetMethodDefinition(scriptName);
            bool retValue = false;
            foreach (IParameterDefinition paramDefinition in methodDefinition.SampleParameters)
            {
                if (string.Compare(paramDefinition.Name, "sample2Index", true) == 0 ||
                    string.Compare(paramDefinition.Name, "sample2Rack", true) == 0)
                {
                    retValue = true;
                    break;
                }
            }
            return retValue;
        }

        private bool IsMHEMethod(string scriptName)
        {
            // Identified only by script name, Headspace_Multiple_Extraction, compared without
            // case.
            bool retValue = false;
            lock (m_Lock)
            {
                try
                {
                    if (string.Compare(scriptName, "Headspace_Multiple_Extraction", true) == 0)
                    {
                        retValue = true;
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            } // lock
            return retValue;
        }

        public bool IsOverlappedMethod(String methodName)
        {
            // Reads the boolean Overlappable metadata of the loaded method; a missing definition
            // or a metadata error gives false.
            try
            {
                IMethodDefinition methodDefinition = m_driverService.GetMethodDefinition(methodName);
                if (methodDefinition != null)
                {
                    if (methodDefinition.Metadata.GetValue<bool>("Overlappable") == true)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return false;
        }

        public bool IsHasSampleIndexParameter(string methodName, string methodScript)
        {
            // Loads the method if needed, reloading it when script text is given, then reports
            // whether it declares a sampleIndex sample parameter. That flag makes StartRun fill
            // sampleIndex and sampleRack for each vial. A load failure gives false.
            try
            {
                if (string.IsNullOrEmpty(AddMethodScript(methodName, methodScript)) == false)
                {
                    return false;
                }

                IMethodDefinition methodDefinition = m_driverService.GetMethodDefinition(methodName);
                if (methodDefinition != null)
                {
                    if (methodDefinition.GetSampleParameter("sampleIndex") != null)
                    {
                        return true;
                    }
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:IsHasSampleIndexParameter - No Method_Parameter_SampleIndex");
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }

            return false;
        }

        public byte[] ReadMethodEditorData(String methodName, String cycleDefinitionSource, ref string cycleName, ref string methodDescription)
        {
            // Loads the cycle definition under methodName, reads the cycle name and a description
            // made of "Version: " plus the script version and the description on the next line,
            // registers the same source under the cycle name, and returns the method editor packet
            // for that cycle. It returns an empty array for empty source, when not connected, or
            // on error.
            byte[] retValue = new byte[0];
            methodDescription = "";
            try
            {
                if (string.IsNullOrEmpty(cycleDefinitionSource))
                {
                    return retValue;
                }

                AddMethodScript(methodName, cycleDefinitionSource);
                IMethodDefinition mdef = DriverService.GetMethodDefinition(methodName);

                if (mdef != null)
                {
                    cycleName = mdef.CycleName;
                    methodDescription = "Version: " + mdef.ScriptVersion;
                    methodDescription = methodDescription + Environment.NewLine + mdef.Description;
                }

                // When no definition was found, cycleName still holds the caller's value, and that
                // value is used here and for the packet below.
                AddMethodScript(cycleName, cycleDefinitionSource);

                if (IsConnected == true)
                {
                    UserControlDataPacket userControlPacket = ConfigurationService.UserControls.GetMethodEditorConfigurationPacket(cycleName);
                    if (userControlPacket != null)
                    {
                        retValue = userControlPacket.ToByteArray();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }

            return retValue;
        }

        public IDictionary<String, TriPlusIIParameterDefinition> ReadMethodScript(String methodName, String fileName, ref string cycleName, ref string methodDescription)
        {
            // Turns a method's parameter definitions into client definitions keyed by name,
            // reading from fileName when one is given and from the loaded scripts otherwise.
            // Module-typed parameters are flagged as references and, while alive, list the modules
            // that fit them. Default, maximum and minimum are read in the parameter's unit when it
            // has one. Errors are logged and return what was built so far.
            IDictionary<String, TriPlusIIParameterDefinition> retValue = new Dictionary<String, TriPlusIIParameterDefinition>();
            methodDescription = "";

            try
            {
                IMethodDefinition mdef;

                if (string.IsNullOrEmpty(fileName))
                {
                    mdef = DriverService.GetMethodDefinition(methodName);
                }
                else
                {
                    mdef = DriverService.GetMethodDefinition(methodName, fileName);
                }

                if (mdef != null)
                {
                    cycleName = mdef.CycleName;
                    methodDescription = "Version: " + mdef.ScriptVersion;
                    methodDescription = methodDescription + Environment.NewLine + mdef.Description;

                    TriPlusIIParameterDefinition param;
                    foreach (IParameterDefinition curDef in mdef.MethodParameters)
                    {
                        param = new TriPlusIIParameterDefinition();
                        param.UnitSymbol = curDef.UnitSymbol;
                        param.ValueType = curDef.ValueType.ToString();
                        param.DisplayName = curDef.DisplayName;
                        param.Description = curDef.Description;
                        param.Name = curDef.Name;

                        if (curDef.ValueType == typeof(IModule))
                        {
                            param.IsReferenceType = true;

                            if (IsAlive)
                            {
                                /*Query modules from the server (instrument).*/
                                IEnumerable<IModule> modules = ConfigurationService.QueryModules(curDef);
                                if (modules != null)
                                {
                                    Module mod = null;
                                    foreach (IModule module in modules)
                                    {
                                        mod = new Module();
                                        mod.Address = module.Address.AbsoluteUri;
                                        mod.ID = module.Name;
                                        param.Modules.Add(mod);
                                    }
                                }
                            }
                        }
                        else
                        {
                            param.IsReferenceType = false;
                        }

                        if (!string.IsNullOrEmpty(curDef.UnitSymbol))
                        {
                            param.Value = curDef.GetValue(ParameterAttribute.Default, curDef.UnitSymbol);
                            param.DefaultValue = curDef.GetValue(ParameterAttribute.Default, curDef.UnitSymbol);
                            param.MaxValue = curDef.GetValue(ParameterAttribute.Maximum, curDef.UnitSymbol);
                            param.MinValue = curDef.GetValue(ParameterAttribute.Minimum, curDef.UnitSymbol);
                        }
                        else
                        {
                            param.Value = curDef.DefaultValue;
                            param.DefaultValue = curDef.DefaultValue;
                            param.MaxValue = curDef.MaxValue;
                            param.MinValue = curDef.MinValue;
                        }

                        if ((curDef.ParameterOptions != null) && (curDef.ParameterOptions.Count() > 0))
                        {
                            foreach (IParameterOption option in curDef.ParameterOptions)
                            {
                                param.Options.Add(option.Name);
                                if (option.Value != null)
                                {
                                    // Option values are stored lower-cased, and options without a
                                    // value add only a name, so Options and OptionValues can
                                    // differ in length.
                                    param.OptionValues.Add(option.Value.ToString().ToLower());
                                }
                            }
                        }

                        // Dictionary Add throws on a duplicate parameter name, ending the loop
                        // through the catch.
                        retValue.Add(curDef.Name, param);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return retValue;
        }
        #endregion

        #region PRIVATE METHODS

        private void InitDriver()
        {
            // Creates the driver for the configured CDS system name with the script extension
            // provider, starts it listening on any local address at RouterPort, and keeps its
            // remote, configuration and scheduler services. The handlers are attached last and
            // Shutdown detaches them. Errors are logged, leaving the fields set after the failing
            // step null.
            try
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusInstrumentManager::InitDriver()");
                BrimerelScriptExtensionProvider provider = new BrimerelScriptExtensionProvider();
                m_ResourceSet = provider.GetResources();

                // create the driver instance based on the CDS Type name
                m_driver = ScriptingFactory.CreateDriver(InstEnvironment.Instance.CDSSystemName, provider);

                // configure the driver instance
                // we need to reference as an IPEndPoint, the first instrument
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, RouterPort);
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " Router EndPoint: " + endPoint.ToString());
                // IPAddress.Any makes the driver accept connections on every local interface at
                // RouterPort.
                m_driver.Startup(endPoint);

                // save services here
                m_remoteService = m_driver.Services.GetService<IRemoteService>();
                m_ConfigurationService = m_driver.Services.GetService<IPalPlusConfigurationService>();

                m_driverService = m_driver.Services.GetService<IPalPlusSchedulerService>();

                // handle the notification events
                m_driver.NotificationReceived += this.m_driver_NotificationReceived;
                m_driverService.JobUpdated += this.m_driverService_JobUpdated;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        public void InitSchedulerControlCollectorData()
        {
            // Creates the scheduler status collector once per driver, subscribes to its updates
            // and stores an initial snapshot. It does nothing before Startup or while a collector
            // already exists.
            try
            {
                if (this.ConfigurationService != null)
                {
                    if (this.m_SchedulerStatusControlCollector == null)
                    {
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:InitSchedulerControlCollectorData - this.ConfigurationService.UserControls.GetSchedulerStatusCollector(true) Begin");
                        this.m_SchedulerStatusControlCollector = this.ConfigurationService.UserControls.GetSchedulerStatusCollector(true);
                        this.m_SchedulerStatusControlCollector.NewDataCollected += new EventHandler(m_SchedulerStatusControlCollector_NewDataCollected);
                        ControlCollectorDataPackage dataPackage = this.m_SchedulerStatusControlCollector.PackAndClear();
                        if (dataPackage != null)
                        {
                            this.SchedulerControlCollectorData = dataPackage.ToByteArray();
                        }
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:InitSchedulerControlCollectorData - this.ConfigurationService.UserControls.GetSchedulerStatusCollector(true) End");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void LoadDriverInfosThreadMethod()
        {
            // Runs on the thread started by Connect. It stores the client configuration packet and
            // its bytes; a null packet leaves the previous bytes in place.
            try
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LoadDriverInfosThreadMethod - ConfigurationService.UserControls.GetClientConfiguration() Begin");
                if (this.ConfigurationService != null)
                {
                    this.ClientConfigurationDataPacket = ConfigurationService.UserControls.GetClientConfiguration();
                    if (ClientConfigurationDataPacket != null)
                    {
                        this.ClientConfigurationByteArray = ClientConfigurationDataPacket.ToByteArray();
                    }
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:LoadDriverInfosThreadMethod - ConfigurationService.UserControls.GetClientConfiguration() End");
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void InitTriPlusIIData()
        {
        }

        /// <summary>
        /// Quantities are copied with their own unit, so no conversion happens. Values already in
        /// targetCollection with the same name are replaced.
        /// </summary>
        private void MergeSampleParameterCollection(ref ParameterCollection targetCollection, ParameterCollection sourceCollection)
        {
            // A null collection on either side skips the merge without error.
            if (sourceCollection != null && targetCollection != null)
            {
                foreach (string name in sourceCollection.ParameterNames)
                {
                    if (sourceCollection.IsQuantity(name))
                    {
                        targetCollection.SetValue(name, sourceCollection.GetValue(name, sourceCollection.GetValue<Quantity>(name).Unit), sourceCollection.GetValue<Quantity>(name).Unit);
                    }
                    else
                    {
                        targetCollection.SetValue(name, sourceCollection.GetValue(name));
                    }
                }
            }
        }

        /// <summary>
        /// The wait is measured in milliseconds since tickCount was taken, and a wait of exactly
        /// that many milliseconds counts as elapsed.
        /// </summary>
        private bool IsTimeElapse(int tickCount, int milliseconds)
        {
            // In the default unchecked context the int subtraction wraps, so the check stays
            // correct when Environment.TickCount rolls over, as long as the interval is under
            // about 24.8 days.
            if (Environment.TickCount - tickCount < milliseconds)
            {
                return false;
            }
            return true;
        }

        private void SetMethodParameters(String scriptName, IDictionary<String, DataValue> methodParameters)
        {
            // Scripts that are not loaded are skipped without error. Per-sample parameters are
            // stripped before sending, as in ValidateMethod.
            if (IsContainScript(scriptName))
            {
                IDictionary<String, DataValue> parameters = ProcessSampleParameters(scriptName, methodParameters);
                LogMethodParameters(scriptName, parameters);

                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:SetMethodParameters - Begin m_driverService.SetMethodParameters");
                m_driverService.SetMethodParameters(scriptName, GetParameterCollection(parameters));
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:SetMethodParameters - End m_driverService.SetMethodParameters");
            }
        }

        private IDictionary<String, DataValue> ProcessSampleParameters(String scriptName, IDictionary<String, DataValue> methodParameters)
        {
            // Drops the parameters that GetSampleParameterCollection supplies per sample:
            // progressiveTime and the base time for progressive methods, and sampleDelta for
            // two-position methods, all compared without case. Everything else passes through.
            // IsDoublePro is evaluated again for each key, querying the method definition every
            // time.
            IDictionary<String, DataValue> retValue = new Dictionary<String, DataValue>();
            foreach (string name in methodParameters.Keys)
            {
                if (string.Compare(scriptName, "Headspace_Enrichment_Progressive", true) == 0)
                {
                    if ((string.Compare(name, "progressiveTime", true) != 0) && (string.Compare(name, "incubationTime", true) != 0))
                    {
                        retValue.Add(name, methodParameters[name]);
                    }
                }
                else if (string.Compare(scriptName, "SPME_Progressive", true) == 0 ||
                         string.Compare(scriptName, "SPME_Arrow_Progressive", true) == 0)
                {
                    if ((string.Compare(name, "progressiveTime", true) != 0) && (string.Compare(name, "sampleExtractTime", true) != 0))
                    {
                        retValue.Add(name, methodParameters[name]);
                    }
                }
                else if (IsDoublePro(scriptName))
                {
                    if (string.Compare(name, "sampleDelta", true) != 0)
                    {
                        retValue.Add(name, methodParameters[name]);
                    }
                }
                else
                {
                    retValue.Add(name, methodParameters[name]);
                }
            }
            return retValue;
        }

        private void LogMethodParameters(String scriptName, IDictionary<String, DataValue> methodParameters)
        {
            // Writes one log line per parameter, adding the unit in parentheses when there is one.
            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " *** Method Parameters ***");
            LogUtility.LogMessage("Method Name: " + scriptName);

            foreach (string name in methodParameters.Keys)
            {
                if (string.IsNullOrEmpty(methodParameters[name].Unit))
                {
                    LogUtility.LogMessage(string.Format("{0} = {1}", name, methodParameters[name].Value));
                }
                else
                {
                    LogUtility.LogMessage(string.Format("{0} = {1}({2})", name, methodParameters[name].Value, methodParameters[name].Unit));
                }
            }
        }

        private void GetSampleStatus(ref IDictionary<string, SampleInfoValue> sampleInfos, ref IDictionary<string, SampleValue> sampleDefs)
        {
            // Builds a new dictionary from the tracked one: entries not yet completed are
            // refreshed from the latest job report in SampleInfoValueDic, and completed ones are
            // kept. The first time a job is seen completed it joins DoneSampleIDs, a sample error
            // sets LastRunError and ErrorMessage, and a monitored result is stored. The caller's
            // reference is then replaced.
            if (sampleInfos != null)
            {
                if (sampleInfos.Count() > 0)
                {
                    IDictionary<string, SampleInfoValue> sampleInfosTemp = new Dictionary<string, SampleInfoValue>();
                    SampleInfoValue value = null;
                    SampleInfoValue reportedValue = null;
                    foreach (string sampleId in sampleInfos.Keys)
                    {
                        value = sampleInfos[sampleId];
                        if ((value == null) || (value.HasCompleted == false))
                        {
                            if (m_TriPlusIIVirInstData.SampleInfo.SampleInfoValueDic.Keys.Contains(sampleId))
                            {
                                reportedValue = m_TriPlusIIVirInstData.SampleInfo.SampleInfoValueDic[sampleId];
                                // The tracked entry gets its own object holding the report's field
                                // values.
                                value = new SampleInfoValue();
                                value.HasCompleted = reportedValue.HasCompleted;
                                value.HasError = reportedValue.HasError;
                                value.SampleState = reportedValue.SampleState;
                                value.ErrorMessage = reportedValue.ErrorMessage;
                                value.Result = reportedValue.Result;
                                value.ExecutionLog = reportedValue.ExecutionLog;
                                value.ResultState = reportedValue.ResultState;
                            }
                        }

                        sampleInfosTemp.Add(sampleId, value);
                        // DoneSampleIDs makes the completion handling below run once per job,
                        // however many polls see it completed.
                        if ((value != null) && (value.HasCompleted == true) && (m_TriPlusIIVirInstData.SampleInfo.DoneSampleIDs.Contains(sampleId) == false))
                        {
                            m_TriPlusIIVirInstData.SampleInfo.DoneSampleIDs.Add(sampleId);
                            if ((value.HasError == true) && (sampleDefs[sampleId].IsSampleType))
                            {
                                string msg = value.ErrorMessage;
                                if (string.IsNullOrEmpty(sampleDefs[sampleId].VialID) == false)
                                {
                                    // Error text E for vial V becomes "E (V)"; without a vial the
                                    // text stays as reported.
                                    msg = msg + " (" + sampleDefs[sampleId].VialID + ")";
                                }
                                m_TriPlusIIVirInstData.SampleInfo.LastRunError = msg;
                                m_TriPlusIIVirInstData.SampleInfo.ErrorMessage = msg;
                            }

                            if (m_TriPlusIIVirInstData.SampleInfo.SampleResultData.IsExist(sampleId))
                            {
                                object retrieveResult = value.Result;
                                if (retrieveResult == null)
                                {
                                    // A null job result is stored as an empty string.
                                    retrieveResult = "";
                                }
                                m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Update(sampleId, retrieveResult);
                                SampleResultInfo sampleResultInfo = m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Get(sampleId);
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager - Vial = " + sampleResultInfo.VialID + " RetrieveResult = " + sampleResultInfo.Data.ToString());
                            }

                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + string.Format(" SampleID: {0}, SampleState: {1}, ResultState: {2}", sampleId, value.SampleState, value.ResultState));

                            if (value.HasError)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " - Error " + value.ErrorMessage);
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " - ExecutionLog " + value.ExecutionLog);
                            }

                            string ids = "";
                            foreach (string id in m_TriPlusIIVirInstData.SampleInfo.DoneSampleIDs)
                            {
                                ids = ids + " " + id;
                            }

                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:GetPalPlusDriverData - Done SampleIDs : " + ids);
                        }
                    }
                    sampleInfos = sampleInfosTemp;
                }
            }
        }

        private bool CheckSamplesError(IDictionary<string, SampleInfoValue> sampleInfos, IDictionary<string, SampleValue> sampleDefs)
        {
            // True as soon as any tracked entry counts as failed under CheckSampleError;
            // offline-command handling is off here.
            bool hasError = false;
            string errMsg = "";
            foreach (string sampleId in sampleInfos.Keys)
            {
                if (CheckSampleError(sampleInfos[sampleId], ref errMsg, sampleDefs[sampleId].IsSampleType, false))
                {
                    hasError = true;
                    break;
                }
            }
            return hasError;
        }

        private bool CheckSampleError(SampleInfoValue sampleInfo, ref string errMsg, bool isSampleType, bool isOfflineCommand)
        {
            // Only completed entries with HasError count. For sample entries errMsg takes the
            // error text, and the outcome depends on ErrorHandleMode: ExternallyDecided or
            // TerminateJob count only a result state of Error, RetryOperation counts every error,
            // other modes none. Non-sample entries count only when isOfflineCommand is set. errMsg
            // is cleared first on every call.
            bool retValue = false;
            errMsg = "";
            if ((sampleInfo != null) && (sampleInfo.HasCompleted == true) && (sampleInfo.HasError == true))
            {
                if (isSampleType)
                {
                    errMsg = sampleInfo.ErrorMessage;

                    if (this.ErrorHandleMode == ErrorReactionMode.ExternallyDecided || this.ErrorHandleMode == ErrorReactionMode.TerminateJob)
                    {
                        if (sampleInfo.ResultState == PalPlusSampleResult.Error)
                        {
                            retValue = true;
                        }
                    }
                    else if (this.ErrorHandleMode == ErrorReactionMode.RetryOperation)
                    {
                        retValue = true;
                    }
                }
                else if (isOfflineCommand)/*offline command monitor*/
                {
                    errMsg = sampleInfo.ErrorMessage;
                    retValue = true;
                }
            }
            return retValue;
        }

        private void MonitorSampleResultData()
        {
            // Must run after StartRun has attached the job IDs; each result-monitored row gets an
            // empty result slot keyed by its SampleID and vial.
            for (int i = m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count - 1; i >= 0; i--)
            {
                if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsMonitorResult == true)
                {
                    m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID, null);
                }
            }
        }

        private void AddSampleResultData(string vial, string value)
        {
            // Creates and fills a result slot keyed by the vial itself, for paths that queue no
            // job for it.
            if (string.IsNullOrEmpty(vial) == false)
            {
                m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Add(vial, vial, value);
                m_TriPlusIIVirInstData.SampleInfo.SampleResultData.Update(vial, value);
            }
        }

        private void MonitorCommandStatus()
        {
            // Moves every non-sample row from SampleDef into CommandInfos and CommandDefs. The
            // loop runs backwards so RemoveAt does not shift rows still to be visited.
            for (int i = m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count - 1; i >= 0; i--)
            {
                if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsSampleType == false)
                {
                    m_PalPlusDriverData.CommandInfos.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, null);
                    m_PalPlusDriverData.CommandDefs.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i]);
                    m_TriPlusIIVirInstData.SampleInfo.SampleDef.RemoveAt(i);
                }
            }
        }

        private void StartRun()
        {
            // Queues every row of SampleDef with the scheduler, then starts the run and attaches
            // the returned job IDs to SampleDef. Rows with a vial and a sampleIndex parameter get
            // sampleIndex and sampleRack first. Sample rows are queued Repetition times, and with
            // Repetition above 1 SampleDef is rebuilt so each repeat has its own row. Example:
            // Repetition 3 and a sample on row 6 give rows 6, 7 and 8.
            if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count > 0)
            {
                for (int i = 0; i < m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count; i++)
                {
                    if (string.IsNullOrEmpty(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID) == false)
                    {
                        if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsHasSampleIndexParameter == true)
                        {
                            // The collection is passed by reference so a row without one gets the
                            // collection created there.
                            AddSampleParameterForVial(ref m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID);
                        }
                    }

                    if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsSampleType)
                    {
                        // Each repeat is a separate queued job with the same parameters.
                        for (int j = 0; j < m_TriPlusIIVirInstData.SampleInfo.Repetition; j++)
                        {
                            m_driverService.QueueForRun(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].DisplayName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection);
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " Method name: " + m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName + " VialID: " + m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID);
                        }
                    }
                    else
                    {
                        m_driverService.QueueForRun(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].DisplayName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection);
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " Method name: " + m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName + " VialID: " + m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID);
                    }

                    if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection != null)
                    {
                        foreach (string para in m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection.ParameterNames)
                        {
                            if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection.IsQuantity(para) == false)
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + string.Format(" {0}: {1}", para, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection.GetValue(para)));
                            }
                            else
                            {
                                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + string.Format(" {0}: {1} ({2})", para, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection.GetValue(para), m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection.GetValue<Quantity>(para).Unit));
                            }
                        }
                    }
                }

                // If the rebuild throws, the original SampleDef stays in place and the error is
                // only logged.
                if (m_TriPlusIIVirInstData.SampleInfo.Repetition > 1)
                {
                    try
                    {
                        SampleDef sampleDef = new SampleDef();
                        for (int i = 0; i < m_TriPlusIIVirInstData.SampleInfo.SampleDef.Count; i++)
                        {
                            if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsSampleType)
                            {
                                for (int j = 1; j <= m_TriPlusIIVirInstData.SampleInfo.Repetition; j++)
                                {
                                    sampleDef.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SequenceRow + (j - 1), m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].DisplayName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].MethodParameters, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsSampleType, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsHasSampleIndexParameter, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsMonitorResult);
                                }
                            }
                            else
                            {
                                sampleDef.Add(m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SequenceRow, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].VialID, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].ScriptName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].DisplayName, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].MethodParameters, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].SampleParameterCollection, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsSampleType, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsHasSampleIndexParameter, m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList[i].IsMonitorResult);
                            }
                        }
                        m_TriPlusIIVirInstData.SampleInfo.SampleDef = sampleDef;
                        LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " StartRun - Regenerate SampleDefList with repetitive vials - Number of samples: " + sampleDef.Count.ToString());
                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }
                }

                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRun - Begin m_driverService.StartRun()");
                IEnumerable<string> jobIds = m_driverService.StartRun(false, null).JobIDs;
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRun - End m_driverService.StartRun()");
                // Job IDs are attached after the optional rebuild, so they go to the rebuilt rows.
                m_TriPlusIIVirInstData.SampleInfo.SampleDef.AddSampleRange(jobIds);

                var jobIdString = "";
                foreach (string id in jobIds)
                {
                    jobIdString = jobIdString + " " + id;
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:StartRun - SampleIDs : " + jobIdString);
            }
        }

        private void AddSampleParameterForVial(ref ParameterCollection parameterCollection, string vial)
        {
            // Creates the collection if it is missing and sets sampleIndex and sampleRack from the
            // vial's configured position; a vial the service does not return adds nothing.
            try
            {
                if (parameterCollection == null)
                {
                    parameterCollection = new ParameterCollection();
                }

                ISamplePosition samplePosition = m_ConfigurationService.GetVial(vial);
                if (samplePosition != null)
                {
                    parameterCollection.SetValue("sampleIndex", samplePosition.Index);
                    parameterCollection.SetValue("sampleRack", samplePosition.TrayAddress);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void SetupBarcodeSamples(int startPos)
        {
            // Inserts a barcode-read row before each sample row from startPos on, walking
            // backwards so earlier positions stay valid. Non-exclusive runs get one read per row
            // at that row's position; exclusive runs get one read per distinct vial, all at the
            // front. Example, non-exclusive: [S1, S2] becomes [S1, B2, S2], then [B1, S1, B2, S2].
            // Without barcode parameters no rows are inserted and each vial gets an empty stored
            // result instead.
            try
            {
                if ((m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters != null) && (m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters.Count > 0))
                {
                    ParameterCollection collectionList = GetParameterCollection(m_TriPlusIIVirInstData.SampleInfo.BarcodeSampleParameters);

                    if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count > startPos)
                    {
                        List<string> vialList = m_TriPlusIIVirInstData.SampleInfo.SampleDef.GetVialIDList();
                        List<int> vialSequenceRowList = m_TriPlusIIVirInstData.SampleInfo.SampleDef.GetVialSequenceRowList();
                        int sequenceRow = 0;

                        List<string> vialIdNotRepeat = new List<string>();

                        // Checked with no script text, so an unloaded barcode script gives false.
                        bool hasSampleIndexParameter = IsHasSampleIndexParameter(m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName, "");
                        for (int i = vialList.Count - 1; i >= startPos; i--)
                        {
                            if (m_TriPlusIIVirInstData.SampleInfo.IsExclusive == false)
                            {
                                sequenceRow = i;
                                m_TriPlusIIVirInstData.SampleInfo.SampleDef.Insert(sequenceRow, vialSequenceRowList[i], vialList[i], m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName, vialList[i], m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters, collectionList, false, hasSampleIndexParameter, true);
                            }
                            else
                            {
                                if (vialIdNotRepeat.Contains(vialList[i]) == false)
                                {
                                    // sequenceRow stays 0 on this path, and inserting at the front
                                    // while walking backwards leaves the reads in row order.
                                    m_TriPlusIIVirInstData.SampleInfo.SampleDef.Insert(sequenceRow, vialSequenceRowList[i], vialList[i], m_TriPlusIIVirInstData.SampleInfo.BarcodeScriptName, vialList[i], m_TriPlusIIVirInstData.SampleInfo.BarcodeMethodParameters, collectionList, false, hasSampleIndexParameter, true);
                                    vialIdNotRepeat.Add(vialList[i]);
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:SetupBarcodeSamples - There is no methodParameters");

                    if (m_TriPlusIIVirInstData.SampleInfo.SampleDef.SampleValueList.Count > startPos)
                    {
                        List<string> vialList = m_TriPlusIIVirInstData.SampleInfo.SampleDef.GetVialIDList();
                        for (int i = vialList.Count - 1; i >= startPos; i--)
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager:SetupBarcodeSamples - AddSampleResultData - Vial = " + vialList[i]);
                            AddSampleResultData(vialList[i], "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void RemoveClientMonitor(string name)
        {
            // Forgets every monitor kind of a client at once; used when the client times out.
            if (m_ClientNameToMonitorTypes.ContainsKey(name))
            {
                m_ClientNameToMonitorTypes.Remove(name);
            }
        }

        private void ProcessSampleResult(IDictionary<string, SampleInfoValue> sampleInfos, TriPlusIIVirInstData triPlusIIVirInstData,
                                         ref bool retValue, ref bool hasError, ref String errMsg, ref List<SampleResultInfo> retrieveResultList,
                                         IDictionary<string, SampleValue> sampleDefs)
        {
            // Stops at the first entry that decides the outcome: an error sets both flags, and a
            // missing or unfinished entry, or a monitored result not yet filled, sets retValue
            // false. Completed entries with a filled result are added to the list. If every entry
            // is complete without error, retValue keeps the caller's value.
            foreach (string sampleId in sampleInfos.Keys)
            {
                SampleInfoValue sampleInfo = sampleInfos[sampleId];
                if (CheckSampleError(sampleInfo, ref errMsg, sampleDefs[sampleId].IsSampleType, triPlusIIVirInstData.SampleInfo.IsOfflineCommand))
                {
                    retValue = true;
                    hasError = true;
                    return;
                }

                if (sampleInfo != null)
                {
                    if (sampleInfos[sampleId].HasCompleted == false)
                    {
                        retValue = false;
                        return;
                    }
                    else if (triPlusIIVirInstData.SampleInfo.SampleResultData.IsExist(sampleId))
                    {
                        // we got all info needed
                        SampleResultInfo sampleResult = triPlusIIVirInstData.SampleInfo.SampleResultData.Get(sampleId);
                        if (sampleResult.IsHasResult)
                        {
                            retrieveResultList.Add(sampleResult);
                        }
                        else
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::ProcessSampleResult() - Check data synchronization!!!");
                            retValue = false;
                            return;
                        }
                    }
                }
                else
                {
                    retValue = false;
                    return;
                }
            }
        }

        private ISamplePosition GetSamplePositionForSampleDelta(string vial, int sampleDelta)
        {
            // Finds the vial in the configured range and returns the position sampleDelta steps
            // after it, or null when the vial or that position is not found. Example: a vial at
            // the 4th position with sampleDelta 2 returns the 6th. Positions are matched with
            // object.Equals.
            ISamplePosition retValue = null;
            try
            {
                IEnumerable<ISamplePosition> strVials = m_ConfigurationService.GetVialRange();
                ISamplePosition vialSamplePosition = m_ConfigurationService.GetVial(vial); // start vial
                var enumerator = strVials.GetEnumerator();
                ISamplePosition foundPosition = null;
                while (foundPosition == null)
                {
                    enumerator.MoveNext();
                    if (enumerator.Current == null)
                    {
                        break;
                    }

                    if (object.Equals(enumerator.Current, vialSamplePosition))
                    {
                        foundPosition = enumerator.Current;
                    }
                }

                if (foundPosition != null)
                {
                    for (int i = 0; i < sampleDelta; i++)
                    {
                        enumerator.MoveNext(); // move pass delta
                        if (enumerator.Current == null)
                        {
                            break;
                        }
                    }

                    if (enumerator.Current != null)
                    {
                        retValue = enumerator.Current;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return retValue;
        }

        #region Brimerel Scripting Manager Event Handler

        // To ensure the schedulerstatus related control data can be send to client
        private void m_SchedulerStatusControlCollector_NewDataCollected(object sender, EventArgs e)
        {
            try
            {
                // Runs when the collector reports new data and keeps the latest packed snapshot
                // for clients to fetch.
                ControlCollectorDataPackage dataPackage = m_SchedulerStatusControlCollector.PackAndClear();
                if (dataPackage != null)
                {
                    this.SchedulerControlCollectorData = dataPackage.ToByteArray();
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void m_driver_NotificationReceived(object sender, NotificationEventArgs e)
        {
            // Only SignalInjected is acted on: it marks the current sample as injected and raises
            // SampleInjected with the event timestamp. Other events are only logged.
            try
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::m_driver_NotificationReceived() " + e.Event.ToString());
                if (e.Event == PalPlusNotificationEvent.SignalInjected)
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::m_driver_NotificationReceived() - PalPlusNotificationEvent.SignalInjected - TimeStamp = " + e.Timestamp.ToString());
                    m_TriPlusIIVirInstData.SampleInfo.IsPreviousSampleInjected = true;

                    if (SampleInjected != null)
                    {
                        DataEventArgs args = new DataEventArgs("", e.Timestamp);
                        SampleInjected(this, args);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void m_driverService_JobUpdated(object sender, JobEventArgs e)
        {
            // Copies the job report into a new value outside the lock, then stores it in
            // SampleInfoValueDic under m_Lock, replacing any earlier report for that job ID.
            // GetSampleStatus later merges these reports into the tracked dictionaries.
            try
            {
                IJobInfo jobInfo = e.JobInfo;
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " TriPlusIIInstrumentManager::m_driverService_JobUpdated() - JobID = " + jobInfo.JobId + " JobState = " + jobInfo.JobState.ToString() + " JobResult = " + jobInfo.JobResult.ToString() + " HasCompleted = " + jobInfo.HasCompleted.ToString() + " HasError = " + jobInfo.HasError.ToString());
                SampleInfoValue value = new SampleInfoValue();
                value.HasCompleted = jobInfo.HasCompleted;
                value.HasError = jobInfo.HasError;
                value.SampleState = jobInfo.JobState;
                value.ErrorMessage = jobInfo.ErrorMessage;
                value.Result = jobInfo.RetrieveResult();
                value.ExecutionLog = jobInfo.GetExecutionLog();
                value.ResultState = jobInfo.JobResult;
                lock (m_Lock)
                {
                    if (m_TriPlusIIVirInstData.SampleInfo.SampleInfoValueDic.Keys.Contains(jobInfo.JobId))
                    {
                        m_TriPlusIIVirInstData.SampleInfo.SampleInfoValueDic[jobInfo.JobId] = value;
                    }
                    else
                    {
                        m_TriPlusIIVirInstData.SampleInfo.SampleInfoValueDic.Add(jobInfo.JobId, value);
                    }
                } // lock
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        #endregion

        #endregion
    }
    #endregion
}
