/*
 * Tests MeterLutUpdate. Loading a LUT file from disk or from a byte list checks its stated CRC and
 * length. An update writes the file to two meter slots and sets the CRC and calibration registers,
 * leaving the start register values unchanged and the meter logged off. A RefusingMeter fails
 * chosen register writes to show that a slot step retries on its own. Other tests cover the
 * separate erase and verify steps and ResetAll.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterLutUpdateTests
    {
        [Fact]
        public void LoadLutFileChecksCrcAndLength()
        {
            var folder = TestData.NewFolder();
            var valid = Path.Combine(folder, "valid.lut");
            File.WriteAllBytes(valid, TestData.LutFile(TestData.Table(300)).ToArray());
            var update = new MeterLutUpdate(null);

            Assert.True(update.LoadLutFile(valid));
            // A 300-byte table gives a size of 304, four bytes beyond the table.
            Assert.Equal(304, update.LutFile.SizeLutFile);
            // A missing path returns false instead of throwing.
            Assert.False(update.LoadLutFile(Path.Combine(folder, "missing.lut")));
        }

        [Fact]
        public void LoadLutFromStreamRefusesAWrongCrcOrLength()
        {
            var update = new MeterLutUpdate(null);
            // "123456789" has the CRC 0x6F91
            Assert.True(update.LoadLutFromStream("check", TestData.LutFile(Encoding.ASCII.GetBytes("123456789"), statedCrc: 0x6F91)));

            // A stated CRC that does not match the table is refused with its own message.
            Assert.False(update.LoadLutFromStream("crc", TestData.LutFile(TestData.Table(100), statedCrc: 0x1234)));
            Assert.Equal("CRC mismatch!", update.ErrorMessage);

            // Stating only the bare table length of 100 is refused with the size message.
            Assert.False(update.LoadLutFromStream("length", TestData.LutFile(TestData.Table(100), statedLength: 100)));
            Assert.Equal("File size mismatch!", update.ErrorMessage);
        }
    
        /// <summary>
        /// The update fills both of these slots with the same LUT bytes.
        /// </summary>
        private const string Slot = @"1\mettbl";
        private const string SlotB = @"1\mettbl_b";

        /// <summary>
        /// The register values the meter starts with; after an update each must read back
        /// unchanged.
        /// </summary>
        private static readonly Dictionary<string, byte[]> StartValues = new Dictionary<string, byte[]>
        {
            { Register.Genesisflow.LedMode, new byte[] { 2 } },
            { Register.Genesisflow.SampleRate, new byte[] { 8 } },
            { Register.Metrologyasst.PulseMode, new byte[] { 1 } },
            { Register.Sensusradio.WakeupInterval, new byte[] { 60 } },
        };

        private static List<MeterApplications> Apps()
        {
            // Ids 1 to 3 follow the order of the names.
            return new[] { "GENESISFLOW", "METROLOGYASST", "SENSUSRADIO" }
                .Select((name, i) => TestData.App((byte)(i + 1), name, true)).ToList();
        }

        private static SimulatedGenesisMeter Meter()
        {
            return new SimulatedGenesisMeter("PCB-0002", Apps(), StartValues);
        }

        /// <summary>
        /// Loads from bytes and asserts the load, so each test starts with a checked LUT.
        /// </summary>
        private static MeterLutUpdate LoadedUpdate(SimulatedGenesisMeter meter, List<byte> lutFile)
        {
            var update = new MeterLutUpdate(meter);
            Assert.True(update.LoadLutFromStream("lut", lutFile));
            return update;
        }

        [Fact]
        public void UpdateWritesBothSlotsAndSetsTheCrc()
        {
            var meter = Meter();
            var lutFile = TestData.LutFile(TestData.Table(500));
            var path = Path.Combine(TestData.NewFolder(), "meter.lut");
            File.WriteAllBytes(path, lutFile.ToArray());
            var update = new MeterLutUpdate(meter);
            Assert.True(update.LoadLutFile(path));

            Assert.True(update.UpdateMeterLut());

            // Both slots hold the exact LUT bytes.
            Assert.Equal(lutFile, meter.Files[Slot]);
            Assert.Equal(lutFile, meter.Files[SlotB]);
            // The CRC register holds FileCrc as a ushort, the meter reports it as 0x followed by
            // four hex digits, and StoreCalibration is set to 1.
            Assert.Equal(update.LutFile.FileCrc,
                RegisterConverter.ByteArrayToValue<ushort>(meter.Registers[Register.Genesisflow.LookupFileCrc]));
            Assert.Equal($"0x{update.LutFile.FileCrc:X4}", meter.LutCrc);
            Assert.Equal(1, RegisterConverter.ByteArrayToValue<int>(meter.Registers[Register.Genesisflow.StoreCalibration]));
            Assert.All(StartValues, register => Assert.Equal(register.Value, meter.Registers[register.Key]));
            // The update ends with the meter logged off and the state back at Idle.
            Assert.False(meter.IsLoggedOn);
            Assert.Equal(LutUpdateStateInfo.GetTextFromState(LutUpdateState.Idle), update.GetLutUpdateStateOperation());
        }

        [Theory]
        [InlineData(Register.Configexchange.FileWrite, 1, 1)] // the first slot's first write
        [InlineData(Register.Configexchange.FileOpen, 3, 5)] // each try to open the first slot for its first verify
        public void AFailedSlotIsRetriedWithinItsStep(string register, int first, int last)
        {
            // Only the writes of the given register numbered first to last are refused, so any
            // later try succeeds.
            var meter = new RefusingMeter((r, n) => r == register && n >= first && n <= last, Apps(), StartValues);
            var lutFile = TestData.LutFile(TestData.Table(200));
            var update = LoadedUpdate(meter, lutFile);
            var messages = new List<string>();
            update.OnProcessUpdate += (sender, e) => messages.Add(e.Operation);

            Assert.True(update.UpdateMeterLut());

            Assert.Equal(lutFile, meter.Files[Slot]);
            // the step's own retry succeeds, so the whole update is not repeated
            Assert.Single(messages, $"{Slot} successfully written");
        }

        [Fact]
        public void UpdateWithoutALutFileFails()
        {
            var meter = Meter();

            // Without a loaded LUT the update fails and writes no slot.
            Assert.False(new MeterLutUpdate(meter).UpdateMeterLut());
            Assert.False(meter.Files.ContainsKey(Slot));
        }

        [Fact]
        public void EraseRemovesTheSlotsThatAreThere()
        {
            var meter = Meter();
            var update = LoadedUpdate(meter, TestData.LutFile(TestData.Table(50)));
            // Both slots and an unrelated file exist before the erase.
            meter.Files[Slot] = TestData.Table(10).ToList();
            meter.Files[SlotB] = TestData.Table(10).ToList();
            meter.Files[@"1\logdata"] = TestData.Table(10).ToList();

            // Preparation, erase and exit are called in this order.
            Assert.True(update.UpdatePreparation());
            Assert.True(update.EraseLutFiles());
            Assert.True(update.ExitPreparation(true));
            // Only the slot files are removed; logdata stays.
            Assert.Equal(new[] { @"1\logdata" }, meter.Files.Keys);

            // With only the second slot present, the erase still succeeds.
            meter.Files[SlotB] = TestData.Table(10).ToList();
            Assert.True(update.UpdatePreparation());
            Assert.True(update.EraseLutFiles());
            Assert.True(update.ExitPreparation(true));
            Assert.False(meter.Files.ContainsKey(SlotB));
        }

        [Fact]
        public void VerifyLutFileNeedsAMeter()
        {
            var lutFile = TestData.LutFile(TestData.Table(50));

            Assert.True(LoadedUpdate(Meter(), lutFile).VerifyLutFile());
            // With no meter, the verify fails.
            Assert.False(LoadedUpdate(null, lutFile).VerifyLutFile());
        }

        [Fact]
        public void ResetAllAfterAnUpdateClearsTheLutFile()
        {
            var meter = Meter();
            var update = LoadedUpdate(meter, TestData.LutFile(TestData.Table(50)));
            Assert.True(update.UpdateMeterLut());

            // ResetAll drops the loaded LUT, returns to Idle and logs the meter off.
            update.ResetAll();

            Assert.Null(update.LutFile);
            Assert.Equal(LutUpdateStateInfo.GetTextFromState(LutUpdateState.Idle), update.GetLutUpdateStateOperation());
            Assert.False(meter.IsLoggedOn);
        }
    }
}
