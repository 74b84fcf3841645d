/*
 * Base class for the manager tests. Its static constructor runs before the first test instance is
 * built. It writes a copy of the instrument file with shorter jobs, points PALPLUS_SYSTEM at that
 * copy and shortens WaitBeforeContinue. Each instance records the managers it starts, and Dispose
 * disconnects and shuts them down after every test. The helpers poll conditions, repeat the host's
 * finish loop, collect ended jobs and build method parameter values. The environment variable, the
 * static wait and the instrument are process-wide, so parallel test runs are switched off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Instrument;
using Brimerel.TriPlusII.Services;
using Ctc.Palplus.Integration.Driver;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// Makes the runs fast: a short status step and a copy of the stand-in's instrument file with
    /// short jobs. Each test class derives from ManagerFixture, which disconnects and shuts down
    /// every manager it made.
    /// </summary>
    public abstract class ManagerFixture : IDisposable
    {
        /// <summary>
        /// Parsed from the file's Address attribute, so it matches the address that the instrument
        /// compares against; IPAddress.Parse throws if the attribute is not an IP literal.
        /// </summary>
        protected static readonly IPAddress InstrumentAddress;
        private readonly List<TriPlusIIInstrumentManager> m_Managers = new List<TriPlusIIInstrumentManager>();

        static ManagerFixture()
        {
            XDocument system = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "PalSystem.xml"));
            // Overrides any JobMilliseconds in the file, so each job waits 150 ms instead of the
            // file's value or the 300 ms default.
            system.Root.SetAttributeValue("JobMilliseconds", "150");
            string file = Path.Combine(AppContext.BaseDirectory, "PalSystem.tests.xml");
            system.Save(file);
            // This must be set before the instrument is first used, because
            // SimulatedInstrument.Instance reads the file once and caches it.
            Environment.SetEnvironmentVariable("PALPLUS_SYSTEM", file);
            InstrumentAddress = IPAddress.Parse(system.Root.Attribute("Address").Value);
            InstEnvironment.Instance.WaitBeforeContinue = 20;
        }

        public void Dispose()
        {
            // Each manager is disconnected before it is shut down, so its role and lock are free
            // for the next test, which may take GC1 again.
            foreach (TriPlusIIInstrumentManager manager in m_Managers)
            {
                manager.Disconnect();
                manager.Shutdown();
            }
        }

        protected TriPlusIIInstrumentManager Started()
        {
            TriPlusIIInstrumentManager manager = new TriPlusIIInstrumentManager();
            m_Managers.Add(manager);
            manager.Startup();
            return manager;
        }

        /// <summary>
        /// Started, connected, initialised and polled until Ready, as the host does.
        /// </summary>
        protected TriPlusIIInstrumentManager Ready(ClientRole role = ClientRole.GC1)
        {
            TriPlusIIInstrumentManager manager = Started();
            // The role must be set before Connect, which is where the link takes it; Initialize
            // comes only after the link is up.
            manager.GCName = role;
            manager.Connect(InstrumentAddress, manager.RouterPort);
            manager.Initialize();
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));
            return manager;
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            // The condition is checked before each sleep, so a condition that already holds
            // returns at once. Otherwise the loop gives up after 300 tries × 20 ms, about 6 s plus
            // the time spent in the checks, and returns false for the caller to assert on.
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// The host's loop: GetStatus and RunFinish until RunFinish answers true.
        /// </summary>
        protected static SampleResultInfo[] Finish(TriPlusIIInstrumentManager manager, out string error)
        {
            string errMsg = "";
            SampleResultInfo[] results = null;
            // GetStatus runs before every RunFinish attempt. RunFinish fills the captured errMsg
            // and results by ref, and they are copied out only once it answers true.
            Assert.True(WaitFor(() =>
            {
                manager.GetStatus();
                return manager.RunFinish(ref errMsg, ref results);
            }));
            error = errMsg;
            return results;
        }

        /// <summary>
        /// Collects every job that ends, in the order they end.
        /// </summary>
        protected static ConcurrentQueue<IJobInfo> EndedJobs(TriPlusIIInstrumentManager manager)
        {
            ConcurrentQueue<IJobInfo> jobs = new ConcurrentQueue<IJobInfo>();
            // This subscribes to the current DriverService only. Jobs that end before this call,
            // or on a service rebuilt by reconnecting, are not collected. A concurrent queue is
            // used because the runner thread raises these events.
            manager.DriverService.JobUpdated += (sender, e) =>
            {
                if (e.JobInfo.HasCompleted)
                {
                    jobs.Enqueue(e.JobInfo);
                }
            };
            return jobs;
        }

        protected static string Script(string name)
        {
            return File.ReadAllText(ScriptFile(name));
        }

        protected static string ScriptFile(string name)
        {
            // Scripts are read from a Scripts folder beside the test binaries, for example
            // Scripts/Liquid.xml.
            return Path.Combine(AppContext.BaseDirectory, "Scripts", name + ".xml");
        }

        protected static DataValue Value(object value, string unit = "")
        {
            return new DataValue { Value = value, Unit = unit };
        }

        protected static DataValue Reference(string address)
        {
            // A reference value carries a module address as text and is flagged with
            // IsReferenceType instead of holding a plain value.
            return new DataValue { Value = address, IsReferenceType = true };
        }

        protected static string ModuleAddress(string name)
        {
            return "palplus://" + InstrumentAddress + "/" + name;
        }

        /// <summary>
        /// The method parameters of Liquid.xml, with the instrument's first liquid syringe.
        /// </summary>
        protected static Dictionary<string, DataValue> LiquidParameters(TriPlusIIInstrumentManager manager)
        {
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            // First throws InvalidOperationException when the modules hold no liquid syringe.
            parameters["syringe"] = Reference(manager.GetModules().Syringes.First(s => s.Type == Definitions.eSyringeType.LiquidSyringe).Address);
            parameters["sampleVolume"] = Value(5.0, "µL");
            parameters["mode"] = Value("fast");
            return parameters;
        }
    }
}
