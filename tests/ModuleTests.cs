/*
 * Checks the module inventory the manager reports for a connected instrument, covering syringes,
 * injectors, wash stations, racks, trays, vials and the barcode reader. It also checks what the
 * same calls answer when the manager is only started and not connected. Ready() gives a connected
 * manager and Started() an unconnected one, so the paired tests show the empty and fallback
 * answers. Vial numbers run across the trays in order, 10 in Tray1 and then 6 in Tray2, and the
 * vial mapping asserts rely on that layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Instrument;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// The module inventory, trays and vials of stubs/PalSystem.xml, through the manager.
    /// </summary>
    public class ModuleTests : ManagerFixture
    {
        [Fact]
        public void GetModulesListsEveryCategory()
        {
            TriPlusIIInstrumentManager manager = Ready();

            TriPlusIIInstrumentData data = manager.GetModules();

            // Syringes come in inventory order, and each one carries its type, volume, length and
            // module address.
            Assert.Equal(new[] { "LiquidSyringe", "GasSyringe", "SpmeTool", "SpmeArrowTool", "ItexTool" }, data.Syringes.Select(s => s.ID));
            Assert.Equal(new[] { eSyringeType.LiquidSyringe, eSyringeType.GasSyringe, eSyringeType.SPME, eSyringeType.SPMEArrow, eSyringeType.ITEX }, data.Syringes.Select(s => s.Type));
            Assert.Equal(10.0, data.Syringes[0].Volume, 9);
            Assert.Equal(57.0, data.Syringes[0].Length, 9);
            Assert.Equal(ModuleAddress("LiquidSyringe"), data.Syringes[0].Address);
            Assert.Equal(new[] { eInjectorType.Standard, eInjectorType.OC, eInjectorType.SPMEArrow }, data.Injectors.Select(i => i.Type));
            Assert.Equal(new[] { eModuleWashStationType.Standard, eModuleWashStationType.LargeVolume, eModuleWashStationType.Fast }, data.WashStations.Select(w => w.Type));
            Assert.Equal("Agitator1", data.Agitators.Single().ID);
            Assert.Equal("Holder1", data.CooledTrays.Single().ID);
            Assert.Equal("FiberConditioning1", data.ConditioningStations.Single().ID);
            Assert.Equal("ArrowConditioning1", data.ArrowConditioningStations.Single().ID);
            Assert.Equal("HeatexStirrer1", data.HeatexStirrers.Single().ID);
            Assert.Equal("BarcodeReader1", data.BarcodeReaders.Single().ID);
            Assert.Equal("MheAdapter1", data.Adapters.Single().ID);

            // The single rack reports its description, its tray count and its tray type, and the
            // trays themselves hold 10 and 6 positions.
            RackModule rack = data.Racks.Single();
            Assert.Equal(new object[] { "Rack of 3 trays", 3, "VT15" }, new object[] { rack.Description, rack.Count, rack.TrayType });
            Assert.Equal(new[] { "Tray1", "Tray2" }, data.Trays.Select(t => t.ID));
            Assert.Equal(new[] { 10, 6 }, data.Trays.Select(t => t.Count));

            // Water removal stations mix a wash station's waste position with a waste vial and a
            // fixed item position. For the wash station, " - Waste" is appended to the ID and
            // "/Waste" to the address.
            Assert.Equal(new[] { "Wash1 - Waste", "WasteVial", "ItemPosition1" }, data.WaterRemovalStations.Select(w => w.ID));
            Assert.Equal(ModuleAddress("Wash1") + "/Waste", data.WaterRemovalStations[0].Address);
            Assert.Equal(new[] { eModuleWaterRemovalStationType.WashStation, eModuleWaterRemovalStationType.WashStation, eModuleWaterRemovalStationType.FixedPosition },
                         data.WaterRemovalStations.Select(w => w.Type));
        }

        [Fact]
        public void NotConnectedAnswersNoModules()
        {
            // Started() leaves the manager unconnected, so the lists are empty, the client
            // configuration is null and no agitator or barcode reader is found.
            TriPlusIIInstrumentManager manager = Started();

            TriPlusIIInstrumentData data = manager.GetModules();

            Assert.Empty(data.Syringes);
            Assert.Empty(data.Trays);
            Assert.Null(data.ClientConfiguration);
            Assert.Null(manager.GetAgitatorModule());
            Assert.False(manager.IsBarcodeModuleAvailable());
        }

        [Fact]
        public void BarcodeNeedsTheReaderAndTheSwitch()
        {
            TriPlusIIInstrumentManager manager = Ready();

            // The reader is present, but reading stays off until IsReadBarcode is set.
            // IsBarcodeAvailable needs both, and IsBarcodeDisable answers the opposite here.
            Assert.True(manager.IsBarcodeModuleAvailable());
            Assert.False(manager.IsBarcodeAvailable());
            Assert.True(manager.IsBarcodeDisable());

            manager.IsReadBarcode = true;
            Assert.True(manager.IsBarcodeAvailable());
            Assert.False(manager.IsBarcodeDisable());
        }

        [Fact]
        public void AgitatorAndClientConfigurationComeFromTheDriver()
        {
            TriPlusIIInstrumentManager manager = Ready();

            Assert.Equal("Agitator1", manager.GetAgitatorModule().Name);
            // The client configuration can arrive after the connection, so the test polls with
            // WaitFor before reading it. GetModules then hands back the same bytes.
            Assert.True(WaitFor(() => manager.GetClientConfiguration() != null));
            string configuration = Encoding.UTF8.GetString(manager.GetClientConfiguration());
            Assert.Contains("LiquidSyringe", configuration);
            Assert.Equal(manager.GetClientConfiguration(), manager.GetModules().ClientConfiguration);
        }

        [Fact]
        public void VialsMapOntoTrayPositions()
        {
            TriPlusIIInstrumentManager manager = Ready();
            int min = 0;
            int max = 0;

            // 16 vials is 10 in Tray1 plus 6 in Tray2, numbered from 1 to 16.
            Assert.Equal(16, manager.GetVialRange().Count());
            manager.GetMinMaxVial(ref min, ref max);
            Assert.Equal(new[] { 1, 16 }, new[] { min, max });
            Assert.Equal(new[] { "Holder1" }, manager.GetTrayContainerNames());
            Assert.Equal(new[] { "Tray1", "Tray2" }, manager.GetTraysForContainerName("Holder1").Select(t => t.Name));

            List<string> vials = null;
            // Vials 3 to 5 all fall in Tray1 and are named in "tray:position" form.
            manager.GetVialStrings(3, 5, ref vials, null);
            Assert.Equal(new[] { "Tray1:3", "Tray1:4", "Tray1:5" }, vials);
            // CacheVialStrings fills m_strVials with the same list GetVialRange returns. Passing
            // that list to GetVialStrings maps 11 and 12 to Tray2 positions 1 and 2 (11 − 10 and
            // 12 − 10).
            manager.CacheVialStrings();
            Assert.Equal(manager.GetVialRange(), manager.m_strVials);
            manager.GetVialStrings(11, 12, ref vials, manager.m_strVials);
            Assert.Equal(new[] { "Tray2:1", "Tray2:2" }, vials);
            // A range that starts below 1, ends past 16 or runs backwards gives an empty list
            // rather than a partial one.
            foreach (int[] range in new[] { new[] { 0, 2 }, new[] { 15, 17 }, new[] { 5, 3 } })
            {
                manager.GetVialStrings(range[0], range[1], ref vials, null);
                Assert.Empty(vials);
            }

            // A bare number is mapped to its tray position, and a value already in tray:position
            // form is returned as it is. A number past the last vial gives an empty string.
            Assert.Equal("Tray1:4", manager.GetVialString("4", null));
            Assert.Equal("Tray2:3", manager.GetVialString("Tray2:3", null));
            Assert.Equal("", manager.GetVialString("17", null));
        }

        [Fact]
        public void NotConnectedVialRangeIsTheLargestTray()
        {
            TriPlusIIInstrumentManager manager = Started();
            int min = 0;
            int max = 0;

            manager.GetMinMaxVial(ref min, ref max);

            // Without a connection the minimum and maximum fall back to 1 and 2304, while the vial
            // list stays empty.
            Assert.Equal(new[] { 1, 2304 }, new[] { min, max });
            Assert.Empty(manager.GetVialRange());
        }
    }
}
