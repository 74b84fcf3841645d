// Stand-in for the PAL Plus driver: the factory, the driver (one link to the simulated
// instrument) and its services.
using System;
using System.Diagnostics;
using System.Net;

using Ctc.Palplus.Integration.Driver.Brimerel;

namespace Ctc.Palplus.Integration.Driver
{
    #region ScriptingFactory

    public static class ScriptingFactory
    {
        /// <summary>
        /// A new driver, not started (DriverStatus Stopped).
        /// </summary>
        public static IPalPlusDriver CreateDriver(string cdsName, BrimerelScriptExtensionProvider provider)
        {
            return new PalPlusDriver(cdsName, provider ?? new BrimerelScriptExtensionProvider());
        }
    }

    #endregion

    #region NotificationEventArgs

    public class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(PalPlusNotificationEvent notificationEvent, DateTime timestamp)
        {
            Event = notificationEvent;
            Timestamp = timestamp;
        }

        public PalPlusNotificationEvent Event { get; }

        public DateTime Timestamp { get; }
    }

    #endregion

    #region SchedulerConfiguration

    /// <summary>
    /// Kept by the scheduler it is handed to; the simulation does not act on it.
    /// </summary>
    public class SchedulerConfiguration
    {
        public ErrorReactionMode ErrorReactionMode { get; set; }

        public bool ResetRobotWhenGoingIdle { get; set; }

        public bool AutomaticResetOnAbort { get; set; }

        public bool AutomaticResetOnError { get; set; }

        public bool DisableTerminalStopDuringRun { get; set; }
    }

    #endregion

    #region PalPlusDriver

    /// <summary>
    /// One link to the simulated instrument. Startup makes its services; it is connected while
    /// it holds a role on the instrument.
    /// </summary>
    internal sealed class PalPlusDriver : IPalPlusDriver
    {
        private readonly object m_sync = new object();
        private readonly BrimerelScriptExtensionProvider m_provider;
        private readonly DriverServices m_services = new DriverServices();
        private volatile bool m_started;
        private volatile bool m_connected;

        public PalPlusDriver(string cdsName, BrimerelScriptExtensionProvider provider)
        {
            // The CDS name only names the client in the real driver; the simulation has no use for it.
            m_provider = provider;
        }

        public event EventHandler<NotificationEventArgs> NotificationReceived;

        public IDriverServices Services
        {
            get
            {
                return m_services;
            }
        }

        public PalPlusDriverState DriverStatus
        {
            get
            {
                if (m_started == false)
                {
                    return PalPlusDriverState.Stopped;
                }
                if (m_connected == false)
                {
                    return PalPlusDriverState.Disconnected;
                }
                return SimulatedInstrument.Instance.HasJobs ? PalPlusDriverState.Running : PalPlusDriverState.Idle;
            }
        }

        public string StatusMessageText
        {
            get
            {
                if (m_connected == false)
                {
                    return string.Empty;
                }
                return SimulatedInstrument.Instance.StatusText;
            }
        }

        /// <summary>
        /// Set by the instrument (under its lock) when this link connects or disconnects.
        /// </summary>
        internal bool IsConnected
        {
            get
            {
                return m_connected;
            }
            set
            {
                m_connected = value;
            }
        }

        /// <summary>
        /// Throws while this link is not connected to the instrument.
        /// </summary>
        internal void CheckConnected()
        {
            if (m_connected == false)
            {
                throw new InvalidOperationException("The driver is not connected to the instrument.");
            }
        }

        /// <summary>
        /// Makes the services. The end point is not used: the instrument is simulated in-process.
        /// </summary>
        public void Startup(IPEndPoint endPoint)
        {
            lock (m_sync)
            {
                if (m_started)
                {
                    throw new InvalidOperationException("The driver is already started.");
                }
                SchedulerService scheduler = new SchedulerService(this, m_provider);
                m_services.Set(new RemoteService(this), new ConfigurationService(this, scheduler), scheduler);
                m_started = true;
            }
        }

        /// <summary>
        /// Aborts this link's jobs, disconnects and drops the services.
        /// </summary>
        public void Shutdown()
        {
            SchedulerService scheduler;
            lock (m_sync)
            {
                if (m_started == false)
                {
                    return;
                }
                scheduler = m_services.Scheduler;
            }

            scheduler.AbortRun();
            if (m_connected)
            {
                SimulatedInstrument.Instance.Disconnect(this);
            }

            lock (m_sync)
            {
                m_services.Set(null, null, null);
                m_started = false;
            }
        }

        internal void RaiseNotification(PalPlusNotificationEvent notificationEvent)
        {
            // Each handler is called on its own, so one that throws does not keep the others
            // (or the instrument's runner thread) from going on.
            EventHandler<NotificationEventArgs> handlers = NotificationReceived;
            if (handlers == null)
            {
                return;
            }
            NotificationEventArgs args = new NotificationEventArgs(notificationEvent, DateTime.Now);
            foreach (EventHandler<NotificationEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("PAL Plus stand-in: a NotificationReceived handler threw: " + ex);
                }
            }
        }
    }

    #endregion

    #region DriverServices

    internal sealed class DriverServices : IDriverServices
    {
        private volatile RemoteService m_remote;
        private volatile ConfigurationService m_configuration;
        private volatile SchedulerService m_scheduler;

        public SchedulerService Scheduler
        {
            get
            {
                return m_scheduler;
            }
        }

        public void Set(RemoteService remote, ConfigurationService configuration, SchedulerService scheduler)
        {
            m_remote = remote;
            m_configuration = configuration;
            m_scheduler = scheduler;
        }

        /// <summary>
        /// IRemoteService, IPalPlusConfigurationService or IPalPlusSchedulerService; null for
        /// anything else and while the driver is not started.
        /// </summary>
        public T GetService<T>() where T : class
        {
            if (typeof(T) == typeof(IRemoteService))
            {
                return m_remote as T;
            }
            if (typeof(T) == typeof(IPalPlusConfigurationService))
            {
                return m_configuration as T;
            }
            if (typeof(T) == typeof(IPalPlusSchedulerService))
            {
                return m_scheduler as T;
            }
            return null;
        }
    }

    #endregion
}
