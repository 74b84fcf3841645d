// Stand-in for the PAL Plus driver: the one simulated instrument of the process. It is read once
// from the instrument XML (the file named by PALPLUS_SYSTEM, else PalSystem.xml beside this
// assembly) and holds the modules, trays and positions, the client roles, the one lock, the job
// queue and the thread that runs the jobs. Every driver of the process shares it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Modules;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Ctc.Palplus.PalPlusObjects.Specialized.PalSystem;

namespace Ctc.Palplus.Integration.Driver
{
    internal sealed class SimulatedInstrument
    {
        #region Fields

        private const string SystemFileVariable = "PALPLUS_SYSTEM";
        private const string SystemFileName = "PalSystem.xml";
        private const int DefaultJobMilliseconds = 300;

        private static readonly object s_loadSync = new object();
        private static SimulatedInstrument s_instance;

        private readonly List<Module> m_modules = new List<Module>();
        private readonly List<Tray> m_trays = new List<Tray>();
        private readonly List<SamplePosition> m_positions = new List<SamplePosition>();

        // m_sync guards everything below it: roles, lock, queue and the running job.
        private readonly object m_sync = new object();
        private readonly Dictionary<ClientRole, PalPlusDriver> m_roles = new Dictionary<ClientRole, PalPlusDriver>();
        private PalPlusDriver m_lockHolder;
        private readonly List<Job> m_queue = new List<Job>();
        private Job m_running;
        private Thread m_runner;

        #endregion

        #region Loading

        /// <summary>
        /// The instrument of this process, read from its file on first use.
        /// </summary>
        public static SimulatedInstrument Instance
        {
            get
            {
                lock (s_loadSync)
                {
                    if (s_instance == null)
                    {
                        s_instance = new SimulatedInstrument(FindSystemFile());
                    }
                    return s_instance;
                }
            }
        }

        private static string FindSystemFile()
        {
            string fileName = Environment.GetEnvironmentVariable(SystemFileVariable);
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.Combine(Path.GetDirectoryName(typeof(SimulatedInstrument).Assembly.Location), SystemFileName);
            }
            return fileName;
        }

        private SimulatedInstrument(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if ((root == null) || (root.Name.LocalName != "PalSystem"))
            {
                throw new FormatException(fileName + ": the root element must be <PalSystem>.");
            }

            Address = XmlText.Required(root, "Address");
            JobMilliseconds = XmlText.ParseInt32(XmlText.Optional(root, "JobMilliseconds", DefaultJobMilliseconds.ToString(CultureInfo.InvariantCulture)));
            SystemInformation = new SystemInformation(
                XmlText.Optional(root, "TypeInformation", string.Empty),
                XmlText.Optional(root, "ProductVersion", string.Empty),
                XmlText.Optional(root, "SoftwareVersion", string.Empty),
                XmlText.Optional(root, "DriverVersion", string.Empty),
                (PALRobotType)Enum.Parse(typeof(PALRobotType), XmlText.Required(root, "RobotType")));

            foreach (XElement element in root.Elements("Module"))
            {
                Module module = ReadModule(element);
                if (m_modules.Any(m => m.Name == module.Name))
                {
                    throw new FormatException(fileName + ": module '" + module.Name + "' is listed twice.");
                }
                m_modules.Add(module);

                Tray tray = module as Tray;
                if (tray != null)
                {
                    m_trays.Add(tray);
                    m_positions.AddRange(tray.Positions);
                }
            }
        }

        private Module ReadModule(XElement element)
        {
            string name = XmlText.Required(element, "Name");
            string[] types = XmlText.Optional(element, "Types", string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Uri address = new Uri("palplus://" + Address + "/" + name);

            ParameterCollection parameters = new ParameterCollection();
            foreach (XElement parameter in element.Elements("Parameter"))
            {
                ReadParameter(parameter, parameters);
            }

            List<ModuleReference> children = new List<ModuleReference>();
            foreach (XElement child in element.Elements("Child"))
            {
                string childName = XmlText.Required(child, "Name");
                children.Add(new ModuleReference(childName, new Uri(address.AbsoluteUri + "/" + childName)));
            }

            if (types.Contains("ITray") == false)
            {
                return new Module(name, address, types, parameters, children);
            }

            if ((parameters.HasParameter("Count") == false) || ((parameters.GetValue("Count") is int) == false))
            {
                throw new FormatException("Tray '" + name + "' needs an Int32 parameter Count.");
            }
            int count = (int)parameters.GetValue("Count");

            Dictionary<int, string> vials = new Dictionary<int, string>();
            foreach (XElement vial in element.Elements("Vial"))
            {
                int index = XmlText.ParseInt32(XmlText.Required(vial, "Index"));
                if ((index < 1) || (index > count))
                {
                    throw new FormatException("Tray '" + name + "' has no position " + index.ToString(CultureInfo.InvariantCulture) + ".");
                }
                vials[index] = (string)vial.Attribute("Barcode");
            }

            return new Tray(name, address, types, parameters, children, XmlText.Optional(element, "Container", string.Empty), count, vials);
        }

        private static void ReadParameter(XElement element, ParameterCollection parameters)
        {
            string name = XmlText.Required(element, "Name");
            string type = XmlText.Optional(element, "Type", "String");
            string text = XmlText.Optional(element, "Value", string.Empty);
            string unit = (string)element.Attribute("Unit");

            switch (type)
            {
                case "Double":
                    parameters.SetValue(name, XmlText.ParseDouble(text), unit);
                    break;
                case "Int32":
                    parameters.SetValue(name, XmlText.ParseInt32(text));
                    break;
                case "Boolean":
                    parameters.SetValue(name, XmlText.ParseBoolean(text));
                    break;
                case "String":
                    parameters.SetValue(name, text);
                    break;
                default:
                    throw new FormatException("Parameter '" + name + "' has an unknown Type '" + type + "'.");
            }
        }

        #endregion

        #region Description

        public string Address { get; }

        public int JobMilliseconds { get; }

        public SystemInformation SystemInformation { get; }

        public IReadOnlyList<Module> Modules
        {
            get
            {
                return m_modules;
            }
        }

        public IReadOnlyList<Tray> Trays
        {
            get
            {
                return m_trays;
            }
        }

        public IReadOnlyList<SamplePosition> Positions
        {
            get
            {
                return m_positions;
            }
        }

        public List<IModule> QueryModules(string typeName)
        {
            return m_modules.Where(m => m.HasType(typeName)).Cast<IModule>().ToList();
        }

        public Tray FindTray(Uri address)
        {
            return m_trays.FirstOrDefault(t => t.Address.Equals(address));
        }

        public SamplePosition FindPosition(string location)
        {
            return m_positions.FirstOrDefault(p => p.Location == location);
        }

        #endregion

        #region Roles and lock

        /// <summary>
        /// True when address is this instrument's and no other connected link holds role.
        /// </summary>
        public bool IsAvailable(string address, ClientRole role, PalPlusDriver link)
        {
            lock (m_sync)
            {
                return IsAvailableLocked(address, role, link);
            }
        }

        public void Connect(PalPlusDriver link, string address, ClientRole role)
        {
            lock (m_sync)
            {
                if (IsAvailableLocked(address, role, link) == false)
                {
                    throw new InvalidOperationException("The instrument at '" + address + "' is not available as " + role.ToString() + ".");
                }

                ReleaseRoleLocked(link);
                m_roles[role] = link;
                link.IsConnected = true;
            }
        }

        /// <summary>
        /// Releases the link's role and its lock.
        /// </summary>
        public void Disconnect(PalPlusDriver link)
        {
            lock (m_sync)
            {
                ReleaseRoleLocked(link);
                if (m_lockHolder == link)
                {
                    m_lockHolder = null;
                }
                link.IsConnected = false;
            }
        }

        public bool Lock(PalPlusDriver link)
        {
            lock (m_sync)
            {
                if (m_lockHolder != null)
                {
                    return false;
                }
                m_lockHolder = link;
                return true;
            }
        }

        public bool Unlock(PalPlusDriver link)
        {
            lock (m_sync)
            {
                if (m_lockHolder != link)
                {
                    return false;
                }
                m_lockHolder = null;
                return true;
            }
        }

        public bool IsLocked
        {
            get
            {
                lock (m_sync)
                {
                    return m_lockHolder != null;
                }
            }
        }

        public bool HoldsLock(PalPlusDriver link)
        {
            lock (m_sync)
            {
                return m_lockHolder == link;
            }
        }

        private bool IsAvailableLocked(string address, ClientRole role, PalPlusDriver link)
        {
            if (string.Equals(address, Address, StringComparison.Ordinal) == false)
            {
                return false;
            }

            PalPlusDriver holder;
            return (m_roles.TryGetValue(role, out holder) == false) || (holder == link);
        }

        private void ReleaseRoleLocked(PalPlusDriver link)
        {
            foreach (ClientRole role in m_roles.Where(r => r.Value == link).Select(r => r.Key).ToList())
            {
                m_roles.Remove(role);
            }
        }

        #endregion

        #region Jobs

        /// <summary>
        /// True while any job is queued or running.
        /// </summary>
        public bool HasJobs
        {
            get
            {
                lock (m_sync)
                {
                    return (m_running != null) || (m_queue.Count > 0);
                }
            }
        }

        /// <summary>
        /// "Running method (display name)" while a job runs, else "".
        /// </summary>
        public string StatusText
        {
            get
            {
                lock (m_sync)
                {
                    if (m_running == null)
                    {
                        return string.Empty;
                    }
                    return string.Format(CultureInfo.InvariantCulture, "Running {0} ({1})", m_running.MethodName, m_running.DisplayName);
                }
            }
        }

        /// <summary>
        /// How many of the scheduler's jobs wait in the queue, and the ID of its running job ("" when none).
        /// </summary>
        public void GetJobCounts(SchedulerService scheduler, out int queued, out string runningJobId)
        {
            lock (m_sync)
            {
                queued = m_queue.Count(j => j.Scheduler == scheduler);
                runningJobId = ((m_running != null) && (m_running.Scheduler == scheduler)) ? m_running.JobId : string.Empty;
            }
        }

        public void Enqueue(IEnumerable<Job> jobs)
        {
            lock (m_sync)
            {
                m_queue.AddRange(jobs);
                if (m_runner == null)
                {
                    m_runner = new Thread(RunJobs);
                    m_runner.IsBackground = true;
                    m_runner.Name = "PAL Plus stand-in job runner";
                    m_runner.Start();
                }
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>
        /// Ends the scheduler's running and queued jobs as Aborted and returns the updates to
        /// raise (outside the lock). A running job whose start has not been announced yet is only
        /// marked; the runner then announces its end after its start.
        /// </summary>
        public List<JobInfo> Abort(SchedulerService scheduler)
        {
            List<JobInfo> updates = new List<JobInfo>();
            lock (m_sync)
            {
                if ((m_running != null) && (m_running.Scheduler == scheduler))
                {
                    if (m_running.StartAnnounced)
                    {
                        m_running.Finish(PalPlusSampleResult.Aborted);
                        updates.Add(m_running.Snapshot());
                        m_running = null;
                    }
                    else
                    {
                        m_running.AbortRequested = true;
                    }
                }

                foreach (Job job in m_queue.Where(j => j.Scheduler == scheduler).ToList())
                {
                    m_queue.Remove(job);
                    job.Finish(PalPlusSampleResult.Aborted);
                    updates.Add(job.Snapshot());
                }
                Monitor.PulseAll(m_sync);
            }
            return updates;
        }

        /// <summary>
        /// The runner thread: takes the jobs one after the other, announces each start, waits
        /// JobMilliseconds (or until aborted) and announces the end. Events are raised outside
        /// m_sync.
        /// </summary>
        private void RunJobs()
        {
            while (true)
            {
                Job job;
                JobInfo started;
                lock (m_sync)
                {
                    while (m_queue.Count == 0)
                    {
                        Monitor.Wait(m_sync);
                    }
                    job = m_queue[0];
                    m_queue.RemoveAt(0);
                    m_running = job;
                    job.Start(this);
                    started = job.Snapshot();
                }
                long deadline = Environment.TickCount64 + JobMilliseconds;

                job.Scheduler.RaiseJobUpdated(started);

                bool inject;
                lock (m_sync)
                {
                    job.StartAnnounced = true;
                    inject = job.Method.Injects && job.CanInject && (job.AbortRequested == false);
                }

                if (inject)
                {
                    job.Scheduler.Driver.RaiseNotification(PalPlusNotificationEvent.SignalInjected);
                }

                JobInfo ended = null;
                lock (m_sync)
                {
                    long remaining = deadline - Environment.TickCount64;
                    while ((job.AbortRequested == false) && (job.JobState != JobState.Finished) && (remaining > 0))
                    {
                        Monitor.Wait(m_sync, (int)remaining);
                        remaining = deadline - Environment.TickCount64;
                    }

                    // AbortRun may have ended the job already and announced it.
                    if (job.JobState != JobState.Finished)
                    {
                        job.Finish(job.AbortRequested ? PalPlusSampleResult.Aborted : job.Outcome);
                        ended = job.Snapshot();
                    }
                    if (m_running == job)
                    {
                        m_running = null;
                    }
                }

                if (ended != null)
                {
                    job.Scheduler.RaiseJobUpdated(ended);
                }
            }
        }

        #endregion
    }

    #region XmlText

    /// <summary>
    /// Attribute reading and parsing (InvariantCulture) shared by the instrument and method files.
    /// </summary>
    internal static class XmlText
    {
        public static string Required(XElement element, string attributeName)
        {
            string value = (string)element.Attribute(attributeName);
            if (value == null)
            {
                throw new FormatException("<" + element.Name.LocalName + "> needs the attribute " + attributeName + ".");
            }
            return value;
        }

        public static string Optional(XElement element, string attributeName, string defaultValue)
        {
            string value = (string)element.Attribute(attributeName);
            return value ?? defaultValue;
        }

        public static double ParseDouble(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ParseInt32(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static bool ParseBoolean(string text)
        {
            return bool.Parse(text);
        }

        /// <summary>
        /// A value as text in InvariantCulture ("" for null).
        /// </summary>
        public static string Format(object value)
        {
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return (value == null) ? string.Empty : value.ToString();
        }
    }

    #endregion
}
