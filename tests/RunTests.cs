/*
 * Drives whole runs through the manager and checks what the jobs did, using the execution logs and
 * results of ended jobs gathered by EndedJobs. A run needs a downloaded method first. While it
 * lasts it holds a busy status and the operation lock, and Finish then collects its results and
 * error. Afterwards the status returns to Ready and the lock is free. The tests cover vial runs,
 * progressive and repeated extraction, two-vial methods, a failing vial, offline commands,
 * stopping, the run and maintenance locks across two client roles, the injection event and the
 * scheduler status data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Instrument;
using Ctc.Palplus.Integration.Driver;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// Vial runs, offline commands, stopping, access locks, the injection signal and the
    /// scheduler status.
    /// </summary>
    public class RunTests : ManagerFixture
    {
        [Fact]
        public void VialRunRunsEachVialAndFinishes()
        {
            TriPlusIIInstrumentManager manager = Ready();
            // A vial run is refused before any method has been downloaded.
            Assert.False(manager.StartRunWithVials(1, 3, 1));
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            Assert.True(manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid")));

            Assert.True(manager.StartRunWithVials(1, 3, 1));
            // WaitingForDataStop marks the run as started, and a second start is refused while the
            // run lasts.
            Assert.Equal(VirInstStatus.WaitingForDataStop, manager.GetStatus());
            Assert.False(manager.StartRunWithVials(1, 3, 1));
            // Finish returns the results and the error message. A plain vial run yields no sample
            // results, only ended jobs.
            SampleResultInfo[] results = Finish(manager, out string error);

            Assert.Equal("", error);
            Assert.Empty(results);
            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.False(manager.OperationLock);
            // Once the run is over the lock is free, so CheckLockOperation answers true.
            Assert.True(manager.CheckLockOperation());
            string[] logs = jobs.Select(j => j.GetExecutionLog()).ToArray();
            Assert.Equal(3, logs.Length);
            Assert.All(jobs, j => Assert.Equal(PalPlusSampleResult.Success, j.JobResult));
            // Job i handles vial i + 1 in Tray1, and the 0.005 mL from LiquidParameters is logged
            // as 5 µL.
            for (int i = 0; i < 3; i++)
            {
                Assert.Contains("sampleIndex = " + (i + 1), logs[i]);
                Assert.Contains("sampleRack = " + ModuleAddress("Tray1"), logs[i]);
                Assert.Contains("sampleVolume = 5 µL", logs[i]);
            }
        }

        [Theory]
        [InlineData("Headspace_Enrichment_Progressive", "syringe", "incubationTime")]
        [InlineData("SPME_Progressive", "spmeTool", "sampleExtractTime")]
        public void ProgressiveRunsGrowTheTimeBySample(string script, string tool, string time)
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            // The tool parameter takes the syringe reference from LiquidParameters.
            parameters[tool] = LiquidParameters(manager)["syringe"];
            parameters[time] = Value(10.0, "min");
            parameters["progressiveTime"] = Value(5.0, "min");
            Assert.True(manager.DownloadMethod(script, parameters, Script(script)));

            Assert.True(manager.StartRunWithVials(1, 3, 1));
            Finish(manager, out string error);

            Assert.Equal("", error);
            string[] logs = jobs.Select(j => j.GetExecutionLog()).ToArray();
            // Each later vial adds progressiveTime to the time parameter: 10 min, then 10 + 5 =
            // 15, then 10 + 2 × 5 = 20. progressiveTime itself never appears in the job logs.
            Assert.Contains(time + " = 10 min", logs[0]);
            Assert.Contains(time + " = 15 min", logs[1]);
            Assert.Contains(time + " = 20 min", logs[2]);
            Assert.DoesNotContain(logs, log => log.Contains("progressiveTime"));
        }

        [Fact]
        public void MultipleExtractionRunsEachVialRepeatedly()
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            Assert.True(manager.DownloadMethod("Headspace_Multiple_Extraction", LiquidParameters(manager), Script("Headspace_Multiple_Extraction")));

            // The third argument is the repeat count, so vials 1 and 2 each run three times, with
            // all repeats of one vial before the next vial.
            Assert.True(manager.StartRunWithVials(1, 2, 3));
            Finish(manager, out string error);

            Assert.Equal("", error);
            // Any log without "sampleIndex = 1" is counted as vial 2, since only two vials run.
            int[] indexes = jobs.Select(j => j.GetExecutionLog().Contains("sampleIndex = 1") ? 1 : 2).ToArray();
            Assert.Equal(new[] { 1, 1, 1, 2, 2, 2 }, indexes);
        }

        [Fact]
        public void TwoVialMethodTakesTheVialSampleDeltaFurther()
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            Dictionary<string, DataValue> parameters = LiquidParameters(manager);
            // A sampleDelta of 2 makes the second index the first plus 2, so vial 1 pairs with 3
            // and vial 2 with 4, both in Tray1. sampleDelta itself is not logged.
            parameters["sampleDelta"] = Value(2);
            Assert.True(manager.DownloadMethod("TwoVial", parameters, Script("TwoVial")));

            Assert.True(manager.StartRunWithVials(1, 2, 1));
            Finish(manager, out string error);

            Assert.Equal("", error);
            string[] logs = jobs.Select(j => j.GetExecutionLog()).ToArray();
            Assert.Contains("sample2Index = 3", logs[0]);
            Assert.Contains("sample2Index = 4", logs[1]);
            Assert.Contains("sample2Rack = " + ModuleAddress("Tray1"), logs[0]);
            Assert.DoesNotContain("sampleDelta", logs[0]);
        }

        [Fact]
        public void FailingVialEndsTheRunWithItsError()
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));

            // The run covers vials 6 to 9, and the failure at Tray1:7 becomes the run's error.
            Assert.True(manager.StartRunWithVials(6, 9, 1));
            Finish(manager, out string error);

            Assert.Equal("no vial at Tray1:7", error);
            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.False(manager.OperationLock);
            // The jobs end asynchronously, so the test waits for all four. One succeeds, one
            // fails, and the two after the failure are aborted.
            Assert.True(WaitFor(() => jobs.Count == 4));
            Assert.Equal(new[] { PalPlusSampleResult.Success, PalPlusSampleResult.Error, PalPlusSampleResult.Aborted, PalPlusSampleResult.Aborted },
                         jobs.Select(j => j.JobResult).ToArray());
        }

        [Fact]
        public void OfflineCommandAnswersEachVialsResult()
        {
            TriPlusIIInstrumentManager manager = Ready();
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            parameters["tool"] = LiquidParameters(manager)["syringe"];

            // An offline command holds status ExecutingOfflineRun and refuses a second start until
            // it is finished. Each vial's barcode comes back as a result carrying its vial ID.
            Assert.True(manager.StartOfflineRun("Cmd_Read_Barcode", parameters, null, "", new[] { "Tray1:1", "Tray1:2" }, true, false, 1));
            Assert.Equal(VirInstStatus.ExecutingOfflineRun, manager.GetStatus());
            Assert.False(manager.StartOfflineRun("Cmd_Read_Barcode", parameters, null, "", new[] { "Tray1:3" }, true, false, 1));
            SampleResultInfo[] results = Finish(manager, out string error);

            Assert.Equal("", error);
            Assert.Equal(new object[] { "BC-0001", "BC-0002" }, results.Select(r => r.Data).ToArray());
            Assert.Equal(new[] { "Tray1:1", "Tray1:2" }, results.Select(r => r.VialID).ToArray());

            // An empty vial list still yields exactly one result.
            Assert.True(manager.StartOfflineRun("Cmd_Read_Barcode", parameters, null, "", new string[0], true, false, 1));
            Assert.Single(Finish(manager, out error));

            // A missing vial gives the run its error message and still releases the lock.
            Assert.True(manager.StartOfflineRun("Cmd_Read_Barcode", parameters, null, "", new[] { "Tray1:7" }, true, false, 1));
            Finish(manager, out error);
            Assert.Equal("no vial at Tray1:7", error);
            Assert.False(manager.OperationLock);
        }

        [Fact]
        public void OfflineCommandWithoutParametersQueuesNothing()
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);

            // With no parameters nothing is queued. The call answers true, but the status stays
            // Ready, the lock stays free and no job has ended after a pause.
            Assert.True(manager.StartOfflineRun("Cmd_Read_Barcode", new Dictionary<string, DataValue>(), null, "", new[] { "" }, true, false, 1));

            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.False(manager.OperationLock);
            Thread.Sleep(300);
            Assert.Empty(jobs);
        }

        [Fact]
        public void StopRunAbortsTheJobsLeft()
        {
            TriPlusIIInstrumentManager manager = Ready();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));
            Assert.True(manager.StartRunWithVials(1, 5, 1));

            // StopRun returns the manager to Ready at once. The remaining jobs still end, at least
            // one of them aborted, and the status message later settles to "Idle".
            Assert.True(manager.StopRun());

            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.False(manager.OperationLock);
            Assert.True(WaitFor(() => jobs.Count == 5));
            Assert.Contains(jobs, j => j.JobResult == PalPlusSampleResult.Aborted);
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready && manager.TriPlusIIVirInstData.StatusMessage == "Idle"));
        }

        [Fact]
        public void RunLockIsHeldByOneLinkAtATime()
        {
            TriPlusIIInstrumentManager manager = Ready();
            // A second manager for role GC2 is affected by the lock the first one takes.
            TriPlusIIInstrumentManager second = Ready(ClientRole.GC2);

            Assert.True(manager.LockOperation(false));
            // Locking again from the holder fails. UnlockOperation answers false, yet the lock is
            // released, as the second manager's check then shows.
            Assert.False(manager.LockOperation(false));
            Assert.False(second.CheckLockOperation());
            Assert.False(manager.UnlockOperation());
            Assert.True(second.CheckLockOperation());
            Assert.False(second.OperationLock);
        }

        [Fact]
        public void MaintenanceLockAndRunsExcludeEachOther()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));
            Assert.True(manager.StartRunWithVials(1, 2, 1));
            // Maintenance cannot be locked during a run, and a run cannot start under maintenance.
            // UnlockMaintenance answers false, but the next run can start afterwards.
            Assert.False(manager.LockMaintenance());
            Finish(manager, out string error);

            Assert.True(manager.LockMaintenance());
            Assert.False(manager.StartRunWithVials(1, 2, 1));
            Assert.False(manager.UnlockMaintenance());
            Assert.True(manager.StartRunWithVials(1, 1, 1));
        }

        [Fact]
        public void InjectionRaisesSampleInjectedWithTheDriversTime()
        {
            TriPlusIIInstrumentManager manager = Ready();
            List<DateTime> injections = new List<DateTime>();
            // Each injection raises SampleInjected with a timestamp, and both timestamps must fall
            // between the start of the test and the end of the run.
            manager.SampleInjected += (sender, e) => injections.Add(e.Timestamp);
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));
            DateTime start = DateTime.Now;

            Assert.True(manager.StartRunWithVials(1, 2, 1));
            Finish(manager, out string error);

            Assert.Equal(2, injections.Count);
            Assert.All(injections, t => Assert.InRange(t, start, DateTime.Now));
        }

        [Fact]
        public void SchedulerStatusCollectorGathersTheJobs()
        {
            TriPlusIIInstrumentManager manager = Ready();
            // The collector is set up before the run, and its data fills in asynchronously until
            // it contains the single job's ID.
            manager.InitSchedulerControlCollectorData();
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));

            Assert.True(manager.StartRunWithVials(1, 1, 1));
            Finish(manager, out string error);

            Assert.True(WaitFor(() => manager.SchedulerControlCollectorData != null &&
                                      Encoding.UTF8.GetString(manager.SchedulerControlCollectorData).Contains(jobs.Single().JobId)));
        }
    }
}
