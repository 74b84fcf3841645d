/*
 * Runs sequences row by row, reads barcodes and follows client monitors. AddSequence downloads the
 * method, adds one row per vial and downloads the sequence. After that, StartSequence runs one row
 * at a time and reports through its ref argument whether the lock blocked it. The barcode tests
 * show where the read jobs go relative to the vial jobs and when a barcode result becomes
 * available. The monitor tests use sleeps of about 10 seconds to make a client fall silent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Instrument;
using Ctc.Palplus.Integration.Driver;
using Ctc.Palplus.Integration.Driver.Scheduled;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// Sequence runs, barcode reads and client monitors.
    /// </summary>
    public class SequenceTests : ManagerFixture
    {
        /// <summary>
        /// Rows are numbered from 1, so row n gets vials[n − 1], each with the same script and
        /// parameters.
        /// </summary>
        private static void AddSequence(TriPlusIIInstrumentManager manager, string script, Dictionary<string, DataValue> parameters, params string[] vials)
        {
            Assert.True(manager.DownloadMethod(script, parameters, Script(script)));
            for (int row = 1; row <= vials.Length; row++)
            {
                manager.AddSampleToSequence(row, vials[row - 1], script, true, parameters);
            }
            manager.DownloadSequence();
        }

        [Fact]
        public void SequenceRunsRowByRow()
        {
            TriPlusIIInstrumentManager manager = Ready();
            AddSequence(manager, "Liquid", LiquidParameters(manager), "Tray1:1", "Tray1:2", "Tray1:7");
            bool lockError = true;

            // Rows start in order from 1, so asking for row 2 first fails without a lock error.
            Assert.False(manager.StartSequence(2, 0, true, ref lockError));
            Assert.False(lockError);
            for (int row = 1; row <= 3; row++)
            {
                Assert.True(manager.StartSequence(row, 0, true, ref lockError));
                // Each row needs its own start, and IsPreviousSampleDone turns true only once the
                // status is back to Ready. Only row 3, for Tray1:7 where there is no vial, sets
                // the sequence error flag.
                Assert.Equal(VirInstStatus.WaitingForDataStop, manager.TriPlusIIVirInstData.eStatus);
                Assert.True(manager.IsRunningXcaliburSequence());
                Assert.False(manager.TriPlusIIVirInstData.SampleInfo.IsPreviousSampleDone);
                Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));
                Assert.True(manager.TriPlusIIVirInstData.SampleInfo.IsPreviousSampleDone);
                Assert.Equal(row == 3, manager.TriPlusIIVirInstData.SampleInfo.IsHasErrorInSequenceRun);
            }

            // After the last row the sequence no longer counts as running, and the lock is free.
            Assert.False(manager.IsRunningXcaliburSequence());
            Assert.False(manager.OperationLock);
        }

        [Fact]
        public void SequenceCannotStartWithoutTheLock()
        {
            TriPlusIIInstrumentManager manager = Ready();
            TriPlusIIInstrumentManager second = Ready(ClientRole.GC2);
            AddSequence(manager, "Liquid", LiquidParameters(manager), "Tray1:1");
            // While the GC2 manager holds the run lock, StartSequence fails and sets lockError to
            // true.
            Assert.True(second.LockOperation(false));
            bool lockError = false;

            Assert.False(manager.StartSequence(1, 0, true, ref lockError));

            Assert.True(lockError);
            Assert.False(manager.IsRunningXcaliburSequence());
        }

        [Fact]
        public void GetStatus2AnswersDataStopOncePerFinishedSample()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));
            Assert.True(manager.StartRunWithVials(1, 2, 1));
            List<VirInstStatus2> seen = new List<VirInstStatus2>();

            // GetStatus is called before each GetStatus2 call, and DataStop appears once per
            // finished sample. The loop stops after two, and Unknow is the only other value seen.
            Assert.True(WaitFor(() =>
            {
                manager.GetStatus();
                seen.Add(manager.GetStatus2());
                return seen.Count(s => s == VirInstStatus2.DataStop) == 2;
            }));

            Assert.Equal(VirInstStatus2.Unknow, seen[0]);
            Assert.Equal(new[] { VirInstStatus2.Unknow, VirInstStatus2.DataStop }, seen.Distinct());
        }

        [Fact]
        public void BarcodeReadsGoBeforeTheirVials()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.IsReadBarcode = true;
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            SampleResultInfo barcode = null;

            manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid"));
            Assert.True(manager.StartRunWithVials(1, 3, 1));
            Finish(manager, out string error);
            // With IsReadBarcode on, each vial's barcode job, logged with a tool parameter, runs
            // just before that vial's method job.
            Assert.Equal(new[] { true, false, true, false, true, false }, jobs.Select(j => j.GetExecutionLog().Contains("tool = ")));
            Assert.True(manager.GetBarcode("Tray1:2", ref barcode));
            Assert.Equal("BC-0002", barcode.Data);

            jobs.Clear();
            manager.DownloadMethod("Overlapped", LiquidParameters(manager), Script("Overlapped"));
            Assert.True(manager.StartRunWithVials(1, 3, 1));
            Finish(manager, out error);
            // For an overlapped method all three barcode reads run first, followed by the three
            // vial jobs.
            Assert.Equal(new[] { true, true, true, false, false, false }, jobs.Select(j => j.GetExecutionLog().Contains("tool = ")));
            Assert.True(manager.GetBarcode("Tray1:3", ref barcode));
            Assert.Equal("BC-0003", barcode.Data);
        }

        [Fact]
        public void SequenceBarcodeIsAnsweredForTheCurrentVial()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.IsReadBarcode = true;
            AddSequence(manager, "Liquid", LiquidParameters(manager), "Tray1:1", "Tray1:2");
            SampleResultInfo barcode = null;
            bool lockError = false;

            // During the row for Tray1:1, the next vial's barcode answers true but has no result
            // yet. The current vial's barcode answers false until the row is back to Ready.
            Assert.True(manager.StartSequence(1, 0, true, ref lockError));
            Assert.True(manager.GetBarcode("Tray1:2", ref barcode));
            Assert.False(barcode.IsHasResult);
            Assert.False(manager.GetBarcode("Tray1:1", ref barcode));
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));
            Assert.True(manager.GetBarcode("Tray1:1", ref barcode));
            Assert.Equal("BC-0001", barcode.Data);

            Assert.True(manager.StartSequence(2, 0, true, ref lockError));
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));
            string errMsg = "";
            SampleResultInfo[] results = null;
            // RunFinish after the second row returns both barcodes as results, and the test sorts
            // them before comparing.
            Assert.True(manager.RunFinish(ref errMsg, ref results));
            Assert.Equal(new object[] { "BC-0001", "BC-0002" }, results.Select(r => r.Data).OrderBy(d => d));
        }

        [Fact]
        public void WithoutAToolEachVialGetsAnEmptyBarcode()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.IsReadBarcode = true;
            ConcurrentQueue<IJobInfo> jobs = EndedJobs(manager);
            Dictionary<string, DataValue> parameters = LiquidParameters(manager);
            // Without the syringe there is no tool, so only the two vial jobs end. Each vial still
            // gets a barcode result, with empty data.
            parameters.Remove("syringe");
            manager.DownloadMethod("Liquid", parameters, Script("Liquid"));
            SampleResultInfo barcode = null;

            Assert.True(manager.StartRunWithVials(1, 2, 1));
            Finish(manager, out string error);

            Assert.Equal(2, jobs.Count);
            Assert.True(manager.GetBarcode("Tray1:1", ref barcode));
            Assert.True(barcode.IsHasResult);
            Assert.Equal("", barcode.Data);
        }

        [Fact]
        public void SilentClientLosesItsTerminalAndStatusMonitor()
        {
            TriPlusIIInstrumentManager manager = Ready();
            // Terminal gets two monitor types, one of them added twice. Other's monitor is added
            // and removed again.
            manager.AddClientMonitor("Terminal", eMonitorType.VirtualTerminal);
            manager.AddClientMonitor("Terminal", eMonitorType.StatusMonitor);
            manager.AddClientMonitor("Terminal", eMonitorType.StatusMonitor);
            manager.AddClientMonitor("Other", eMonitorType.StatusMonitor);
            manager.RemoveClientMonitor("Other", eMonitorType.StatusMonitor);
            Assert.True(manager.IsSetupClientMonitor());
            manager.SetStatusMonitorConnected(true);
            // Connecting the virtual terminal sets the maintenance lock.
            Assert.True(manager.SetVirtualTerminalConnected(true));
            Assert.True(manager.MaintenanceLock);
            Assert.True(manager.IsVirtualTerminalConnected());

            // After more than 10 seconds without word from Terminal, CheckTimerClientMonitor drops
            // its monitors, disconnects the terminal and frees the maintenance lock.
            Thread.Sleep(10100);
            manager.CheckTimerClientMonitor();

            Assert.False(manager.IsVirtualTerminalConnected());
            Assert.False(manager.MaintenanceLock);
            Assert.False(manager.IsStatusMonitorConnected());
            Assert.False(manager.IsSetupClientMonitor());
        }

        [Fact]
        public void SilentClientStopsAnOfflineCommandButNotASequence()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.AddClientMonitor("First", eMonitorType.OfflineCommand);
            manager.AddClientMonitor("Second", eMonitorType.OfflineCommand);
            Assert.True(manager.IsSetupClientMonitor());
            AddSequence(manager, "Liquid", LiquidParameters(manager), "Tray1:1");
            bool lockError = false;

            // Second is marked alive after 5 seconds and First never is. The check that follows
            // leaves the running sequence running.
            Thread.Sleep(5000);
            manager.SetClientAlive("Second");
            Thread.Sleep(5100);
            Assert.True(manager.StartSequence(1, 0, true, ref lockError));
            manager.CheckTimerClientMonitor();
            Assert.True(manager.IsRunningXcaliburSequence());
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));

            // Later, with an offline command running, the check stops the command. The status
            // returns to Ready, the lock is free and no monitor is left.
            Thread.Sleep(5000);
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            parameters["tool"] = LiquidParameters(manager)["syringe"];
            Assert.True(manager.StartOfflineRun("Cmd_Read_Barcode", parameters, null, "", new[] { "Tray1:1", "Tray1:2", "Tray1:3" }, true, false, 1));
            manager.CheckTimerClientMonitor();
            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.False(manager.OperationLock);
            Assert.False(manager.IsSetupClientMonitor());
        }
    }
}
