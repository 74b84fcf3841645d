/*
 * Exercises the instrument manager's start-up, connection and status handling against the
 * simulated instrument. Each test gets its managers from the fixture's Started or Ready helpers,
 * which register them for teardown. It then calls manager methods and asserts on the services,
 * status values, version strings and role availability. Within a test, managers share one
 * instrument address, so a role taken by one manager changes what another manager is expected to
 * see.
 */
using System.Collections.Generic;
using System.Net;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.Instrument;
using Ctc.Palplus.Integration.Driver;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// Start-up, the router address, the link to the instrument and the status it brings.
    /// </summary>
    public class LinkTests : ManagerFixture
    {
        [Fact]
        public void StartupMakesTheServicesAndShutdownDropsThem()
        {
            TriPlusIIInstrumentManager manager = Started();
            Assert.NotNull(manager.DriverService);
            Assert.NotNull(manager.ConfigurationService);

            // Shutdown is expected to null both services, and a second Startup to rebuild them, so
            // a manager can be restarted after shutdown.
            manager.Shutdown();
            Assert.Null(manager.DriverService);
            Assert.Null(manager.ConfigurationService);

            manager.Startup();
            Assert.NotNull(manager.DriverService);
            Assert.NotNull(manager.ConfigurationService);
        }

        [Fact]
        public void RouterAddressIsTheInterfaceInTheClientsSubnet()
        {
            TriPlusIIInstrumentManager manager = new TriPlusIIInstrumentManager();

            Assert.Equal("127.0.0.1:63000", manager.GetRouterServiceAddress(new List<IPAddress> { IPAddress.Parse("127.0.0.9") }));
            Assert.Equal("", manager.GetRouterServiceAddress(new List<IPAddress> { IPAddress.Parse("203.0.113.7") }));
        }

        [Fact]
        public void ConnectLinksAndReadsTheVersions()
        {
            TriPlusIIInstrumentManager manager = Started();
            // Before Connect the manager is expected to report NotAvailable and Stop.
            Assert.Equal(VirInstStatus.NotAvailable, manager.GetStatus());
            Assert.Equal(VirInstStatus2.Stop, manager.GetStatus2());

            manager.Connect(InstrumentAddress, manager.RouterPort);

            Assert.True(manager.IsAlive);
            Assert.Equal("3.4.5", manager.TriPlusIIVirInstData.Version.FWVersion);
            Assert.Equal("2.1", manager.TriPlusIIVirInstData.Version.HWVersion);
            // No GCName is set in this test, so the link is expected to hold GC1 and not GC2.
            Assert.True(manager.IsSameModelConnected(InstrumentAddress, manager.RouterPort, "GC1"));
            Assert.False(manager.IsSameModelConnected(InstrumentAddress, manager.RouterPort, "GC2"));
            // The right role at another address is still expected to be unavailable.
            Assert.False(manager.CheckAvailability(IPAddress.Parse("127.0.0.2"), manager.RouterPort, "GC1"));

            TriPlusIIInstrumentManager second = Started();
            // The first manager still holds GC1, so only GC2 is expected to be free for the second
            // manager.
            Assert.False(second.CheckAvailability(InstrumentAddress, second.RouterPort, "GC1"));
            Assert.True(second.CheckAvailability(InstrumentAddress, second.RouterPort, "GC2"));
        }

        [Fact]
        public void AnotherRobotTypeDropsTheLink()
        {
            TriPlusIIInstrumentManager manager = Started();
            // With this TriPlusType, Connect is expected to drop the link and leave the version
            // strings empty.
            manager.TriPlusType = 0;

            manager.Connect(InstrumentAddress, manager.RouterPort);

            Assert.False(manager.IsConnected);
            Assert.False(manager.IsAlive);
            Assert.Equal("", manager.TriPlusIIVirInstData.Version.FWVersion);
            Assert.Equal("", manager.TriPlusIIVirInstData.Version.HWVersion);
            Assert.False(manager.IsSameModelConnected(InstrumentAddress, manager.RouterPort, "GC1"));
        }

        [Fact]
        public void DisconnectAndConnectAgain()
        {
            TriPlusIIInstrumentManager manager = Ready();
            IPalPlusSchedulerService firstDriver = manager.DriverService;

            manager.Disconnect();
            Assert.Equal(VirInstStatus.NotAvailable, manager.GetStatus());
            Assert.Equal("Disconnected", manager.TriPlusIIVirInstData.StatusMessage);
            Assert.False(manager.IsAlive);

            manager.Connect(InstrumentAddress, manager.RouterPort);
            Assert.True(manager.IsAlive);
            // Reconnecting is expected to build a new driver service, so references taken before
            // Disconnect are stale.
            Assert.NotSame(firstDriver, manager.DriverService);
        }

        [Fact]
        public void InitializeBringsReadyFromTheIdleDriver()
        {
            TriPlusIIInstrumentManager manager = Ready();

            // The order of the asserts matters: right after Initialize the stored status and
            // GetStatus2 give NotControlled. The GetStatus call then moves the status to Ready,
            // after which GetStatus2 gives DataStop.
            Assert.True(manager.Initialize());
            Assert.Equal(VirInstStatus.NotControlled, manager.TriPlusIIVirInstData.eStatus);
            Assert.Equal(VirInstStatus2.NotControlled, manager.GetStatus2());
            Assert.Equal(VirInstStatus.Ready, manager.GetStatus());
            Assert.Equal("Idle", manager.TriPlusIIVirInstData.StatusMessage);
            Assert.Equal(VirInstStatus2.DataStop, manager.GetStatus2());
        }

        [Fact]
        public void SequenceStatesStepAfterTheWait()
        {
            TriPlusIIInstrumentManager manager = Ready();

            // Polling GetStatus is expected to step through Preparing and then ExecutingRun. The
            // fixture shortens WaitBeforeContinue so that each step fits within WaitFor's limit.
            manager.SetVirInstStatus(VirInstStatus.NeedToStopData);
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Preparing));
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.ExecutingRun));

            manager.SetVirInstStatus(VirInstStatus.PostRun);
            Assert.True(WaitFor(() => manager.GetStatus() == VirInstStatus.Ready));
        }
    }
}
