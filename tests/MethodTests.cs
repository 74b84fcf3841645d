/*
 * Exercises the manager's method handling: scripts are registered under a name, validated against
 * their parameter limits, converted into a parameter collection, downloaded and read back as
 * definitions. Each test starts from a manager returned by Ready() and gets its script text from
 * Script or ScriptFile. The contents of those scripts decide the expected descriptions, limits,
 * units and parameter order. AddMethodScript and ValidateMethod answer an empty string on success.
 * For a name with no script they answer a fixed "not supported" message, and the boolean calls
 * answer false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Instrument;
using Ctc.Palplus.Integration.Driver;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// Loading, validating and downloading method scripts, and reading their definitions.
    /// </summary>
    public class MethodTests : ManagerFixture
    {
        [Fact]
        public void AddMethodScriptLoadsReplacesAndKeeps()
        {
            TriPlusIIInstrumentManager manager = Ready();

            // An empty string means the script was accepted, and the definition's Description is
            // then taken from the loaded script.
            Assert.Equal("", manager.AddMethodScript("Liquid", Script("Liquid")));
            Assert.True(manager.IsContainScript("Liquid"));
            Assert.Equal("Liquid injection", manager.DriverService.GetMethodDefinition("Liquid").Description);

            // Adding again under the same name replaces the definition, so the description
            // switches to the Cleaning script's.
            Assert.Equal("", manager.AddMethodScript("Liquid", Script("Cleaning")));
            Assert.Equal("Cleans the syringe", manager.DriverService.GetMethodDefinition("Liquid").Description);

            // An empty script for a name already held succeeds and keeps the stored script. For a
            // name that has no script the message below comes back and nothing is stored.
            Assert.Equal("", manager.AddMethodScript("Liquid", ""));
            Assert.True(manager.IsContainScript("Liquid"));
            Assert.Equal("The method is not supported yet: ScriptName = Never", manager.AddMethodScript("Never", ""));
            Assert.False(manager.IsContainScript("Never"));
        }

        [Fact]
        public void ValidateMethodReportsValuesOutsideTheLimits()
        {
            TriPlusIIInstrumentManager manager = Ready();
            Dictionary<string, DataValue> parameters = LiquidParameters(manager);

            Assert.Equal("", manager.ValidateMethod("Liquid", parameters, Script("Liquid")));

            // 0.02 mL is 20 µL, outside the script's 0.1 to 10 µL range, so the message names the
            // parameter, the converted value and both limits. The empty script argument makes
            // validation use the script loaded just before.
            parameters["sampleVolume"] = Value(0.02, "mL");
            string message = manager.ValidateMethod("Liquid", parameters, "");
            Assert.Contains("sampleVolume", message);
            Assert.Contains("20", message);
            Assert.Contains("0.1", message);
            Assert.Contains("10", message);

            // 0.005 mL is 5 µL, inside the range, so validation passes again.
            parameters["sampleVolume"] = Value(0.005, "mL");
            Assert.Equal("", manager.ValidateMethod("Liquid", parameters, ""));
            Assert.Equal("The method is not supported yet: ScriptName = Never", manager.ValidateMethod("Never", parameters, ""));
        }

        [Fact]
        public void DownloadMethodHandsTheConvertedParameters()
        {
            TriPlusIIInstrumentManager manager = Ready();
            Dictionary<string, DataValue> parameters = LiquidParameters(manager);
            // A reference with an empty value checks how an unset reference converts.
            parameters["emptyReference"] = Reference("");

            // GetParameterCollection turns reference values into a Uri and an empty reference into
            // null. Quantities stay quantities that can be read in another unit, and plain strings
            // pass through unchanged.
            ParameterCollection collection = manager.GetParameterCollection(parameters);
            Assert.Equal(new Uri(parameters["syringe"].Value.ToString()), collection.GetValue("syringe"));
            Assert.Null(collection.GetValue("emptyReference"));
            Assert.True(collection.IsQuantity("sampleVolume"));
            Assert.Equal(0.005, collection.GetValue("sampleVolume", "mL"), 9);
            Assert.Equal("fast", collection.GetValue("mode"));

            // Downloading succeeds for a script given with its text and answers false for an
            // unknown name with no script.
            Assert.True(manager.DownloadMethod("Liquid", LiquidParameters(manager), Script("Liquid")));
            Assert.False(manager.DownloadMethod("Never", parameters, ""));
        }

        [Fact]
        public void MethodFactsFollowTheScript()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.AddMethodScript("Liquid", Script("Liquid"));
            manager.AddMethodScript("Overlapped", Script("Overlapped"));

            // Whether a method is overlapped comes from the loaded script, and a name never loaded
            // answers false.
            Assert.True(manager.IsOverlappedMethod("Overlapped"));
            Assert.False(manager.IsOverlappedMethod("Liquid"));
            Assert.False(manager.IsOverlappedMethod("Unknown"));
            // With an empty script argument the stored script is checked. Passed script text is
            // used instead, and the Cleaning script has no sample index parameter.
            Assert.True(manager.IsHasSampleIndexParameter("Liquid", ""));
            Assert.False(manager.IsHasSampleIndexParameter("Cleaning", Script("Cleaning")));
            Assert.False(manager.IsHasSampleIndexParameter("Never", ""));
        }

        [Fact]
        public void ReadMethodScriptListsTheParameters()
        {
            TriPlusIIInstrumentManager manager = Ready();
            manager.AddMethodScript("Liquid", Script("Liquid"));
            string cycleName = "";
            string description = "";

            // The empty script argument makes the stored Liquid script be read. The cycle name and
            // description come back through the ref arguments, with a version line joined to the
            // description by Environment.NewLine.
            IDictionary<string, TriPlusIIParameterDefinition> loaded = manager.ReadMethodScript("Liquid", "", ref cycleName, ref description);
            Assert.Equal("LiquidCycle", cycleName);
            Assert.Equal("Version: 2.3" + Environment.NewLine + "Liquid injection", description);
            // Keys keep the order in which the script declares its parameters.
            Assert.Equal(new[] { "syringe", "sampleVolume", "mode" }, loaded.Keys.ToArray());

            TriPlusIIParameterDefinition syringe = loaded["syringe"];
            Assert.True(syringe.IsReferenceType);
            Assert.Equal("Syringe", syringe.DisplayName);
            Assert.Equal("The syringe to use", syringe.Description);
            // A reference parameter lists every module it may point to, each with its address in
            // the module inventory.
            Assert.Equal(new[] { "LiquidSyringe", "GasSyringe", "SpmeTool", "SpmeArrowTool", "ItexTool", "Gripper" }, syringe.Modules.Select(m => m.ID));
            Assert.Equal(ModuleAddress("LiquidSyringe"), syringe.Modules[0].Address);

            TriPlusIIParameterDefinition volume = loaded["sampleVolume"];
            Assert.False(volume.IsReferenceType);
            // The default and the limits are in the script's own unit, µL, while validation above
            // was fed values in mL.
            Assert.Equal("µL", volume.UnitSymbol);
            Assert.Equal(typeof(double).ToString(), volume.ValueType);
            Assert.Equal(1.0, Convert.ToDouble(volume.DefaultValue));
            Assert.Equal(0.1, Convert.ToDouble(volume.MinValue));
            Assert.Equal(10.0, Convert.ToDouble(volume.MaxValue));

            Assert.Equal(new[] { "Fast", "Slow" }, loaded["mode"].Options);
            Assert.Equal(new[] { "fast", "slow" }, loaded["mode"].OptionValues);

            // cycleName is reset so the value asserted below is the one read from the file. For
            // TwoVial it equals the script name.
            cycleName = "";
            IDictionary<string, TriPlusIIParameterDefinition> fromFile = manager.ReadMethodScript("TwoVial", ScriptFile("TwoVial"), ref cycleName, ref description);
            Assert.Equal("TwoVial", cycleName);
            Assert.Equal(new[] { "syringe", "sampleDelta" }, fromFile.Keys.ToArray());
            Assert.Equal(1, fromFile["sampleDelta"].DefaultValue);
        }

        [Fact]
        public void ReadMethodEditorDataAnswersTheCyclesPacket()
        {
            TriPlusIIInstrumentManager manager = Ready();
            string cycleName = "";
            string description = "";

            // Reading editor data registers the script under its cycle name, LiquidCycle, and
            // returns a UTF-8 packet that names the parameters.
            byte[] packet = manager.ReadMethodEditorData("Liquid", Script("Liquid"), ref cycleName, ref description);

            Assert.Equal("LiquidCycle", cycleName);
            Assert.True(manager.IsContainScript("LiquidCycle"));
            Assert.Contains("sampleVolume", Encoding.UTF8.GetString(packet));
            // The script was stored under LiquidCycle, not Liquid, so asking for Liquid with no
            // script text returns an empty array.
            Assert.Empty(manager.ReadMethodEditorData("Liquid", "", ref cycleName, ref description));
        }
    }
}
