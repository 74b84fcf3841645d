// Stand-in for the PAL Plus driver: the scheduler of one link (methods, their values, validation,
// runs and locks) and the jobs it hands to the simulated instrument.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Ctc.Palplus.Integration.Driver.Brimerel;
using Ctc.Palplus.Integration.Driver.Entities;
using Ctc.Palplus.Integration.Driver.Scheduled;

namespace Ctc.Palplus.Integration.Driver
{
    #region SchedulerService

    internal sealed class SchedulerService : IPalPlusSchedulerService
    {
        private static int s_lastJobNumber;

        // m_sync guards the methods, their values and the pending jobs.
        private readonly object m_sync = new object();
        private readonly PalPlusDriver m_driver;
        private readonly BrimerelScriptExtensionProvider m_provider;
        private readonly List<string> m_methodNames = new List<string>();
        private readonly Dictionary<string, MethodDefinition> m_methods = new Dictionary<string, MethodDefinition>(StringComparer.Ordinal);
        private readonly Dictionary<string, ParameterCollection> m_methodValues = new Dictionary<string, ParameterCollection>(StringComparer.Ordinal);
        private readonly Dictionary<string, MethodDefinition> m_builtIn = new Dictionary<string, MethodDefinition>(StringComparer.Ordinal);
        private readonly List<Job> m_pending = new List<Job>();
        private bool m_hasStartedJobs;

        public SchedulerService(PalPlusDriver driver, BrimerelScriptExtensionProvider provider)
        {
            m_driver = driver;
            m_provider = provider;
        }

        public event EventHandler<JobEventArgs> JobUpdated;

        internal PalPlusDriver Driver
        {
            get
            {
                return m_driver;
            }
        }

        #region Configuration and methods

        /// <summary>
        /// The simulated instrument takes no scheduler settings, so the configuration is not kept.
        /// </summary>
        public void SetConfiguration(SchedulerConfiguration configuration)
        {
        }

        /// <summary>
        /// Parses the method script and registers it under name, replacing any method of that name.
        /// </summary>
        public void LoadMethodOrScript(Stream script, string name)
        {
            if (script == null)
            {
                throw new ArgumentNullException(nameof(script));
            }
            MethodDefinition definition = MethodDefinition.Parse(script);
            if (string.IsNullOrEmpty(name))
            {
                name = definition.Name;
            }

            lock (m_sync)
            {
                if (m_methods.ContainsKey(name) == false)
                {
                    m_methodNames.Add(name);
                }
                m_methods[name] = definition;
                m_methodValues.Remove(name);
            }
        }

        public void RemoveMethod(string name)
        {
            lock (m_sync)
            {
                if ((name != null) && m_methods.Remove(name))
                {
                    m_methodNames.Remove(name);
                    m_methodValues.Remove(name);
                }
            }
        }

        /// <summary>
        /// The built-in scripts, then the loaded methods in load order.
        /// </summary>
        public IEnumerable<string> GetMethodNames()
        {
            lock (m_sync)
            {
                List<string> names = m_provider.BuiltInScriptNames.ToList();
                names.AddRange(m_methodNames.Where(n => names.Contains(n) == false));
                return names;
            }
        }

        public IMethodDefinition GetMethodDefinition(string name)
        {
            return FindMethod(name);
        }

        /// <summary>
        /// Parses the method script in fileName (without registering it).
        /// </summary>
        public IMethodDefinition GetMethodDefinition(string name, string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                return MethodDefinition.Parse(stream);
            }
        }

        /// <summary>
        /// Keeps a copy of parameters as the method's values for the jobs queued from now on.
        /// </summary>
        public void SetMethodParameters(string name, ParameterCollection parameters)
        {
            RequireMethod(name);
            lock (m_sync)
            {
                m_methodValues[name] = (parameters == null) ? new ParameterCollection() : parameters.Clone();
            }
        }

        /// <summary>
        /// One message per numeric value outside its definition's Minimum..Maximum, compared after
        /// converting the value to the definition's unit.
        /// </summary>
        public IEnumerable<IValidationMessage> ValidateMethodParameters(string name, ParameterCollection parameters)
        {
            MethodDefinition method = RequireMethod(name);
            List<IValidationMessage> messages = new List<IValidationMessage>();
            if (parameters == null)
            {
                return messages;
            }

            foreach (string parameterName in parameters.ParameterNames)
            {
                ParameterDefinition definition = method.FindParameter(parameterName);
                if ((definition == null) || ((definition.MinValue == null) && (definition.MaxValue == null)))
                {
                    continue;
                }

                object stored = parameters.GetStored(parameterName);
                double value;
                Quantity quantity = stored as Quantity;
                if (quantity != null)
                {
                    value = string.IsNullOrEmpty(definition.UnitSymbol) ? quantity.Value : Units.Convert(quantity.Value, quantity.Unit, definition.UnitSymbol);
                }
                else if (Units.IsNumber(stored))
                {
                    value = Convert.ToDouble(stored, CultureInfo.InvariantCulture);
                }
                else
                {
                    continue;
                }

                bool belowMinimum = Units.IsNumber(definition.MinValue) && (value < Convert.ToDouble(definition.MinValue, CultureInfo.InvariantCulture));
                bool aboveMaximum = Units.IsNumber(definition.MaxValue) && (value > Convert.ToDouble(definition.MaxValue, CultureInfo.InvariantCulture));
                if (belowMinimum || aboveMaximum)
                {
                    messages.Add(new ValidationMessage(ValidationMessage.ValueOutOfRangeTopic, parameterName, value, definition.MinValue, definition.MaxValue, definition.UnitSymbol));
                }
            }
            return messages;
        }

        /// <summary>
        /// The loaded method of that name, else the built-in script, else null.
        /// </summary>
        internal MethodDefinition FindMethod(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (m_sync)
            {
                MethodDefinition definition;
                if (m_methods.TryGetValue(name, out definition))
                {
                    return definition;
                }
                if (m_builtIn.TryGetValue(name, out definition))
                {
                    return definition;
                }
                if (m_provider.BuiltInScriptNames.Contains(name))
                {
                    definition = MethodDefinition.Parse(m_provider.GetBuiltInScript(name));
                    m_builtIn[name] = definition;
                    return definition;
                }
                return null;
            }
        }

        private MethodDefinition RequireMethod(string name)
        {
            MethodDefinition definition = FindMethod(name);
            if (definition == null)
            {
                throw new ArgumentException("No method '" + name + "' is loaded.", nameof(name));
            }
            return definition;
        }

        #endregion

        #region Runs

        /// <summary>
        /// Queues a job of the method with the method's values overlaid by a copy of
        /// sampleParameters as they are now.
        /// </summary>
        public void QueueForRun(string methodName, string displayName, ParameterCollection sampleParameters)
        {
            MethodDefinition method = RequireMethod(methodName);
            lock (m_sync)
            {
                ParameterCollection values = new ParameterCollection();
                ParameterCollection methodValues;
                if (m_methodValues.TryGetValue(methodName, out methodValues))
                {
                    values.Overlay(methodValues);
                }
                values.Overlay(sampleParameters);
                m_pending.Add(new Job(this, methodName, displayName, method, values));
            }
        }

        /// <summary>
        /// Gives each queued job a new ID and hands them, in order, to the instrument. The
        /// arguments are not used: runs never start paused.
        /// </summary>
        public RunInfo StartRun(bool startPaused, object runTag)
        {
            m_driver.CheckConnected();

            // The jobs go to the instrument under m_sync, so an AbortRun on another thread sees
            // them either pending or queued (m_sync is always taken before the instrument's lock).
            List<Job> jobs;
            lock (m_sync)
            {
                jobs = m_pending.ToList();
                m_pending.Clear();
                foreach (Job job in jobs)
                {
                    job.JobId = "Job" + Interlocked.Increment(ref s_lastJobNumber).ToString(CultureInfo.InvariantCulture);
                }
                if (jobs.Count > 0)
                {
                    m_hasStartedJobs = true;
                    SimulatedInstrument.Instance.Enqueue(jobs);
                }
            }
            return new RunInfo(jobs.Select(j => j.JobId).ToList());
        }

        /// <summary>
        /// Drops the jobs not yet started and ends this link's queued and running jobs as Aborted.
        /// </summary>
        public void AbortRun()
        {
            List<JobInfo> updates = new List<JobInfo>();
            lock (m_sync)
            {
                m_pending.Clear();
                if (m_hasStartedJobs)
                {
                    updates = SimulatedInstrument.Instance.Abort(this);
                }
            }

            foreach (JobInfo update in updates)
            {
                RaiseJobUpdated(update);
            }
        }

        internal void RaiseJobUpdated(JobInfo jobInfo)
        {
            // Each handler is called on its own, so one that throws does not keep the others
            // (or the instrument's runner thread) from going on.
            EventHandler<JobEventArgs> handlers = JobUpdated;
            if (handlers == null)
            {
                return;
            }
            JobEventArgs args = new JobEventArgs(jobInfo);
            foreach (EventHandler<JobEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("PAL Plus stand-in: a JobUpdated handler threw: " + ex);
                }
            }
        }

        /// <summary>
        /// The scheduler's current status, for the status collector.
        /// </summary>
        internal XElement CreateStatusEntry()
        {
            int pending;
            lock (m_sync)
            {
                pending = m_pending.Count;
            }

            int queued = 0;
            string runningJobId = string.Empty;
            if (m_driver.IsConnected)
            {
                SimulatedInstrument.Instance.GetJobCounts(this, out queued, out runningJobId);
            }

            return new XElement("Status",
                new XAttribute("State", m_driver.DriverStatus.ToString()),
                new XAttribute("Pending", pending),
                new XAttribute("Queued", queued),
                new XAttribute("Running", runningJobId));
        }

        #endregion

        #region Locks

        public bool IsLocked
        {
            get
            {
                return SimulatedInstrument.Instance.IsLocked;
            }
        }

        /// <summary>
        /// False while any lock is held (or while this link is not connected).
        /// </summary>
        public bool Lock(PalPlusLockType lockType)
        {
            if (m_driver.IsConnected == false)
            {
                return false;
            }
            return SimulatedInstrument.Instance.Lock(m_driver);
        }

        public bool Unlock()
        {
            if (m_driver.IsConnected == false)
            {
                return false;
            }
            return SimulatedInstrument.Instance.Unlock(m_driver);
        }

        public bool SetAccessMode(PalPlusAccessMode accessMode)
        {
            if ((m_driver.IsConnected == false) || (SimulatedInstrument.Instance.HoldsLock(m_driver) == false))
            {
                return false;
            }
            return true;
        }

        #endregion
    }

    #endregion
}

namespace Ctc.Palplus.Integration.Driver.Scheduled
{
    using Ctc.Palplus.Integration.Driver.Entities;

    #region JobEventArgs and RunInfo

    public class JobEventArgs : EventArgs
    {
        internal JobEventArgs(IJobInfo jobInfo)
        {
            JobInfo = jobInfo;
        }

        public IJobInfo JobInfo { get; }
    }

    public class RunInfo
    {
        internal RunInfo(IEnumerable<string> jobIds)
        {
            JobIDs = jobIds;
        }

        /// <summary>
        /// The IDs of the started jobs, in queue order.
        /// </summary>
        public IEnumerable<string> JobIDs { get; }
    }

    #endregion

    #region Job

    /// <summary>
    /// One queued run of a method. The instrument changes it under its lock and hands out
    /// snapshots (JobInfo) with each update.
    /// </summary>
    internal sealed class Job
    {
        private const string SampleIndexName = "sampleIndex";
        private const string SampleRackName = "sampleRack";

        private readonly string m_executionLog;
        private string m_error;
        private bool m_namesPosition;
        private SamplePosition m_vial;
        private object m_result;
        private string m_errorMessage = string.Empty;

        public Job(SchedulerService scheduler, string methodName, string displayName, MethodDefinition method, ParameterCollection values)
        {
            Scheduler = scheduler;
            MethodName = methodName;
            DisplayName = displayName ?? string.Empty;
            Method = method;
            Values = values;
            JobState = JobState.Queued;
            JobResult = PalPlusSampleResult.None;
            m_executionLog = CreateExecutionLog(values);
        }

        public SchedulerService Scheduler { get; }

        public string MethodName { get; }

        public string DisplayName { get; }

        public MethodDefinition Method { get; }

        public ParameterCollection Values { get; }

        public string JobId { get; set; }

        public JobState JobState { get; private set; }

        public PalPlusSampleResult JobResult { get; private set; }

        /// <summary>
        /// Set once the JobUpdated of the start has been raised.
        /// </summary>
        public bool StartAnnounced { get; set; }

        /// <summary>
        /// Set by AbortRun when the start has not been announced yet.
        /// </summary>
        public bool AbortRequested { get; set; }

        /// <summary>
        /// False when the job will end in Error (nothing to inject).
        /// </summary>
        public bool CanInject
        {
            get
            {
                return m_error == null;
            }
        }

        /// <summary>
        /// How the job ends when it is not aborted.
        /// </summary>
        public PalPlusSampleResult Outcome
        {
            get
            {
                return (m_error == null) ? PalPlusSampleResult.Success : PalPlusSampleResult.Error;
            }
        }

        /// <summary>
        /// Marks the job running and looks up the position its sampleIndex and sampleRack name.
        /// </summary>
        public void Start(SimulatedInstrument instrument)
        {
            JobState = JobState.Running;
            if ((Values.HasParameter(SampleIndexName) == false) || (Values.HasParameter(SampleRackName) == false))
            {
                return;
            }

            object rack = Values.GetValue(SampleRackName);
            if (rack == null)
            {
                return;
            }
            m_namesPosition = true;

            try
            {
                Uri rackAddress = (rack as Uri) ?? new Uri(rack.ToString());
                int index = Convert.ToInt32(Values.GetValue(SampleIndexName), CultureInfo.InvariantCulture);
                Tray tray = instrument.FindTray(rackAddress);
                if (tray == null)
                {
                    m_error = "no tray at " + rackAddress.AbsoluteUri;
                    return;
                }

                SamplePosition position = tray.GetPosition(index);
                if ((position == null) || (position.HasVial == false))
                {
                    m_error = "no vial at " + tray.Name + ":" + index.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                m_vial = position;
            }
            catch (Exception ex) when ((ex is FormatException) || (ex is InvalidCastException) || (ex is OverflowException) || (ex is UriFormatException))
            {
                m_error = "invalid sample position: " + ex.Message;
            }
        }

        /// <summary>
        /// Ends the job. A successful job of a Result="Barcode" method answers its vial's barcode
        /// ("" when the vial has none).
        /// </summary>
        public void Finish(PalPlusSampleResult result)
        {
            JobState = JobState.Finished;
            JobResult = result;
            if (result == PalPlusSampleResult.Error)
            {
                m_errorMessage = m_error;
            }

            if ((result == PalPlusSampleResult.Success) && m_namesPosition && (Method.Result == MethodDefinition.BarcodeResult))
            {
                m_result = m_vial.Barcode ?? string.Empty;
            }
        }

        public JobInfo Snapshot()
        {
            return new JobInfo(JobId, MethodName, DisplayName, JobState, JobResult, m_errorMessage, m_result, m_executionLog);
        }

        /// <summary>
        /// One line per value: "name = value", or "name = value unit" for a quantity.
        /// </summary>
        private static string CreateExecutionLog(ParameterCollection values)
        {
            List<string> lines = new List<string>();
            foreach (string name in values.ParameterNames)
            {
                object value = values.GetStored(name);
                string text = (value == null) ? "(none)" : XmlText.Format(value);
                lines.Add(name + " = " + text);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    #endregion

    #region JobInfo

    /// <summary>
    /// A job as it was at one update; it does not change afterwards.
    /// </summary>
    internal sealed class JobInfo : IJobInfo
    {
        private readonly object m_result;
        private readonly string m_executionLog;

        public JobInfo(string jobId, string methodName, string displayName, JobState jobState, PalPlusSampleResult jobResult,
                       string errorMessage, object result, string executionLog)
        {
            JobId = jobId;
            MethodName = methodName;
            DisplayName = displayName;
            JobState = jobState;
            JobResult = jobResult;
            ErrorMessage = errorMessage;
            m_result = result;
            m_executionLog = executionLog;
        }

        public string JobId { get; }

        public string MethodName { get; }

        public string DisplayName { get; }

        public JobState JobState { get; }

        public PalPlusSampleResult JobResult { get; }

        public bool HasCompleted
        {
            get
            {
                return JobState == JobState.Finished;
            }
        }

        public bool HasError
        {
            get
            {
                return JobResult == PalPlusSampleResult.Error;
            }
        }

        public string ErrorMessage { get; }

        public object RetrieveResult()
        {
            return m_result;
        }

        public string GetExecutionLog()
        {
            return m_executionLog;
        }
    }

    #endregion
}
