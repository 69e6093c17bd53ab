/*
 * Checks recipe handling without starting the RT: creating recipes and loading them into
 * chamber-specific unit types, empty and null input, pressure conversion, ratio settings JSON,
 * EFEM reply mapping, cooling timing and JSON reindenting.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Venus_Core;
using Xunit;

namespace Venus.Tests
{
    public class VenusCoreTests
    {
        [Fact]
        public void CreatedRecipeLoadsIntoTheTypedUnitsOfItsChamber()
        {
            string text = RecipeUnity.CreateRecipe(JetChamber.Kepler2200B, RecipeType.Process, "etch", "admin");

            Recipe recipe = Recipe.Load(text);

            Assert.Equal("etch", recipe.Header.Name);
            // A new process recipe for Kepler2200B has one step, and its units load as these five
            // types in this order.
            Assert.Equal(new[] { typeof(Kepler2200PressureByPressureModeUnit), typeof(Kepler2200GasControlUnit), typeof(HeaterUnit), typeof(RFBoxUnit), typeof(RFUnit) },
                recipe.Steps.Single().LstUnit.Select(u => (System.Type)u.GetType()).ToArray());
        }

        [Fact]
        public void LoadSelectsUnitTypesByChamberAndDropsUnknownUnits()
        {
            // Builds recipe JSON with the chamber as an integer and three units: TCPUnit with
            // RFPower 300, PressureModeUnit with StartValue 5, and an unknown name.
            string Units(JetChamber chamber) => "{\"Header\":{\"ChamberType\":" + (int)chamber + "},\"Steps\":[{\"LstUnit\":[" +
                "{\"UnitName\":\"TCPUnit\",\"RFPower\":300},{\"UnitName\":\"PressureModeUnit\",\"StartValue\":5},{\"UnitName\":\"Unknown\",\"X\":1}]}]}";

            var kepler = Recipe.Load(Units(JetChamber.Kepler2200A)).Steps[0].LstUnit;
            var venus = Recipe.Load(Units(JetChamber.VenusSE)).Steps[0].LstUnit;

            // For Kepler2200A, TCPUnit loads as RFUnit, PressureModeUnit loads as the Kepler2200
            // pressure unit and Unknown is dropped, leaving 2; VenusSE keeps TCPUnit and the plain
            // pressure unit.
            Assert.Equal(2, kepler.Count);
            Assert.Equal(300, ((RFUnit)kepler[0]).RFPower);
            Assert.IsType<Kepler2200PressureByPressureModeUnit>(kepler[1]);
            Assert.Equal(2, venus.Count);
            Assert.IsType<TCPUnit>(venus[0]);
            Assert.Equal(5, ((PressureByPressureModeUnit)venus[1]).StartValue);
        }

        [Fact]
        public void LoadOfEmptyOrNullTextGivesNoRecipe()
        {
            // Empty text and the JSON literal null both yield no recipe, while a null string
            // throws instead.
            Assert.Null(Recipe.Load(""));
            Assert.Null(Recipe.Load("null"));
            Assert.Throws<System.ArgumentNullException>(() => Recipe.Load(null));
        }

        [Fact]
        public void PressureConvertsBetweenMilliTorrAndPascal()
        {
            // 100 mTorr is expected as 13.33 Pa and 10 Pa as 75.006 mTorr, each compared after
            // rounding to three decimals.
            Assert.Equal(13.33f, ConvertPressureUnit.ConvertmTorrToPa(100f), 3);
            Assert.Equal(75.006f, ConvertPressureUnit.ConvertPaTomtorr(10f), 3);
        }

        [Fact]
        public void RatioValuesLoadFromTheirSettingsJson()
        {
            var values = JsonConvert.DeserializeObject<List<RatioValue>>("[{\"MinValue\":20,\"MaxValue\":100,\"Ratio\":0.5}]");

            Assert.Equal(20, values[0].MinValue);
            Assert.Equal(100, values[0].MaxValue);
            Assert.Equal(0.5f, values[0].Ratio);
        }

        [Fact]
        public void EfemReplyTextMapsBackToItsOperation()
        {
            Assert.Equal(EfemOperation.Clamp, EfemConstant.ToOperation("LOCK"));
            // Reply text matches case-sensitively, and an unmatched text gives UnKnow rather than
            // an exception.
            Assert.Equal(EfemOperation.UnKnow, EfemConstant.ToOperation("lock"));
        }

        [Fact]
        public void CoolingTimeCountsOnlyWhileCooling()
        {
            var cooling = new CoolingInfo();
            cooling.StartCooling();
            // StartCooling alone does not enter Cooling; WaitCooling must come first.
            Assert.NotEqual(CoolingStatu.Cooling, cooling.CurrentCoolingStatu);

            cooling.WaitCooling();
            cooling.StartCooling();
            System.Threading.Thread.Sleep(20);
            cooling.PauseCooling();
            // Elapsed time is taken at the pause, and after a further 20 ms sleep it must be
            // unchanged, so pausing stops the stopwatch.
            long paused = cooling.CoolingStopwatch.ElapsedMilliseconds;
            System.Threading.Thread.Sleep(20);

            Assert.Equal(CoolingStatu.Paused, cooling.CurrentCoolingStatu);
            Assert.True(paused >= 20);
            Assert.Equal(paused, cooling.CoolingStopwatch.ElapsedMilliseconds);
        }

        [Fact]
        public void JsonTextIsReindentedAndNullTextKept()
        {
            // The expected text uses four-space indentation and the platform newline, so the check
            // holds on any line ending.
            Assert.Equal("{\n    \"a\": 1\n}".Replace("\n", System.Environment.NewLine), RecipeUnity.ConvertJsonString("{\"a\":1}"));
            Assert.Equal("null", RecipeUnity.ConvertJsonString("null"));
        }
    }
}
