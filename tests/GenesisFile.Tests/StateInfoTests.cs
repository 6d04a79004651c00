/*
 * Checks that every public static string in Resources has non-empty text. For the firmware update,
 * LUT update and PSU reset state enums, it checks that state → text → state round-trips, that
 * states without text give null, and that unknown text falls back to Idle.
 */
using System;
using System.Linq;
using System.Reflection;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Properties;
using Xunit;

namespace GenesisFile.Tests
{
    public class StateInfoTests
    {
        [Fact]
        public void EveryResourceHasAText()
        {
            // Static properties are read with GetValue(null), and only string-typed ones are
            // checked.
            var missing = typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string) && string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => p.Name);
            Assert.Empty(missing);
        }

        [Fact]
        public void FwUpdateStateTextsMapBothWays()
        {
            // The list delimiter is left out of the round trip because it has no text; it is
            // checked for null below.
            foreach (var state in Enum.GetValues<FwUpdateState>().Where(s => s != FwUpdateState.FwUpdateStateListDelimiter))
            {
                var text = FwUpdateStateInfo.GetTextFromState(state);
                Assert.False(string.IsNullOrEmpty(text));
                Assert.Equal(state, FwUpdateStateInfo.GetStateFromText(text));
            }
            Assert.Null(FwUpdateStateInfo.GetTextFromState(FwUpdateState.FwUpdateStateListDelimiter));
            // An unmatched text maps to Idle instead of throwing.
            Assert.Equal(FwUpdateState.Idle, FwUpdateStateInfo.GetStateFromText("no such state"));
        }

        [Fact]
        public void LutUpdateStateTextsMapBothWays()
        {
            foreach (var state in Enum.GetValues<LutUpdateState>().Where(s => s != LutUpdateState.LutUpdateStateListDelimiter))
            {
                Assert.Equal(state, LutUpdateStateInfo.GetStateFromText(LutUpdateStateInfo.GetTextFromState(state)));
            }
            // This pins the exact text of one state, not just the round trip.
            Assert.Equal("LUT Update Failed", LutUpdateStateInfo.GetTextFromState(LutUpdateState.UpdateFailed));
            Assert.Null(LutUpdateStateInfo.GetTextFromState(LutUpdateState.LutUpdateStateListDelimiter));
            Assert.Equal(LutUpdateState.Idle, LutUpdateStateInfo.GetStateFromText("no such state"));
        }

        [Fact]
        public void MeterResetPsuStateTextsMapBothWays()
        {
            // For the PSU reset, WaitReboot lacks text as well as the delimiter, so both are kept
            // out of the round trip and both must give null.
            var withoutText = new[] { MeterResetPsuState.WaitReboot, MeterResetPsuState.ResetStateListDelimiter };
            foreach (var state in Enum.GetValues<MeterResetPsuState>().Where(s => !withoutText.Contains(s)))
            {
                Assert.Equal(state, MeterResetPsuStateInfo.GetStateFromText(MeterResetPsuStateInfo.GetTextFromState(state)));
            }
            Assert.All(withoutText, s => Assert.Null(MeterResetPsuStateInfo.GetTextFromState(s)));
            Assert.Equal(MeterResetPsuState.Idle, MeterResetPsuStateInfo.GetStateFromText("no such state"));
        }
    }
}
