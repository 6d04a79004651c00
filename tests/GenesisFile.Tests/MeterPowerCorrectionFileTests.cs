/*
 * Writes a power correction record to a simulated meter and checks three things: a second write
 * gives the same bytes, the bytes carry a length and CRC header, and the record reads back as
 * labelled text lines. A second test checks that reading when the meter has no such file fails and
 * yields no lines. Writer and reader are separate MeterPowerCorrectionFile instances over one
 * meter, so the stored file image in meter.Files is the only state they share.
 */
using System;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Properties;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Utils.Crc16Ccitt;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterPowerCorrectionFileTests
    {
        [Fact]
        public void WrittenFileReadsBackAsText()
        {
            // Every field gets its own value, so a swapped or misplaced field shows up in the
            // text. The charges, such as 5000000001, exceed 4294967295, the largest 32-bit
            // unsigned value, so they only read back intact if stored in 64 bits.
            var meter = TestData.Meter();
            var data = new PowerCorrection
            {
                ProductionDateTimeUtc = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc),
                ProductionTotalUsedSeconds_s = 3600, ProductionTotalUsedCharge_uAs = 5000000001,
                ProductionRadioSystemState = 2, ProductionPulseAdapterIsInstalled = true, ProductionPulseMode = 3,
                ProductionPulseSequenceCounter = 4, ProductionPulseEvenDistribution = false,
                InitialBatteryLoad_mAh = 19000, BatteryQuantity = 2, ActualFwVersion = 0x0105,
                ActualDateTimeUtc = new DateTime(2025, 11, 12, 13, 14, 15, DateTimeKind.Utc),
                ActualTotalUsedSeconds_s = 86400, ActualTotalUsedCharge_uAs = 7000000002, ActualRadioSystemState = 5,
                ActualPulseAdapterIsInstalled = false, ActualPulseMode = 6, ActualPulseSequenceCounter = 7,
                ActualPulseEvenDistribution = true, RequiredFwVersion = 0x0210, PulseReportLength = 11,
                PostProductionTotalUsedSeconds_s = 82800, OverestimatedTotalUsedCharge_uAs = 3000000003,
                FixedEstimateTotalUsedCharge_uAs = 4000000004, MinimumTotalUsedCharge_uAs = 6000000006,
                CorrectedTotalUsedCharge_uAs = 8000000008
            };
            var writeFile = new MeterPowerCorrectionFile(meter);
            Assert.True(writeFile.WritePowCorrMeterFile(data));
            // ToArray copies the image before the second write, so the comparison below checks
            // that writing the same data twice yields identical bytes.
            var firstImage = meter.Files[MeterPowerCorrectionFile.StrMeterPowCorrFileName].ToArray();
            Assert.True(writeFile.WritePowCorrMeterFile(data));

            var image = meter.Files[MeterPowerCorrectionFile.StrMeterPowCorrFileName].ToArray();
            Assert.Equal(firstImage, image);
            // The length stored in the first two bytes is 97, the size of the whole file including
            // its own 4-byte header.
            Assert.Equal(97, image.Length);
            Assert.Equal(97, BitConverter.ToUInt16(image, 0));
            var crc = BitConverter.ToUInt16(image, 2);
            // The CRC stored at bytes 2-3 covers only the bytes from offset 4 on, here 97 - 4 = 93
            // bytes.
            Assert.Equal(Crc16Ccitt.CalculateReversedLsb8408(image[4..]), crc);

            // A fresh instance makes the text come from the image stored on the meter rather than
            // from anything the writer kept.
            var readFile = new MeterPowerCorrectionFile(meter);
            Assert.True(readFile.ReadPowCorrMeterFile());
            // Expected layout: a size and CRC line with the CRC as four hex digits, then the
            // factory, actual and calculation headings, each followed by its fields. Dates appear
            // as yyyy-MM-dd HH:mm:ss UTC, firmware versions as 0x plus four hex digits, and flags
            // as True or False.
            var expected = new[]
            {
                $"{Resources.StrPowCorrFileInfo}: 97 bytes, CRC 0x{crc:X4}", Resources.StrPowCorrFactoryValues,
                $"{Resources.StrPowCorrDateTime}: 2021-03-04 05:06:07 UTC", $"{Resources.StrPowCorrTime_s}: 3600",
                $"{Resources.StrPowCorrCharge_uAs}: 5000000001", $"{Resources.StrPowCorrRadioSystemState}: 2",
                $"{Resources.StrPowCorrPulseAdapterInstallationState}: True", $"{Resources.StrPowCorrPulseMode}: 3",
                $"{Resources.StrPowCorrPulseSequenceCounter}: 4", $"{Resources.StrPowCorrPulseEvenDistribution}: False",
                $"{Resources.StrPowCorrInitialBatteryLoad_mAh}: 19000", $"{Resources.StrPowCorrBatteryQuantity}: 2",
                Resources.StrPowCorrActualValues, $"{Resources.StrPowCorrOldFwVersion}: 0x0105",
                $"{Resources.StrPowCorrDateTime}: 2025-11-12 13:14:15 UTC", $"{Resources.StrPowCorrTime_s}: 86400",
                $"{Resources.StrPowCorrCharge_uAs}: 7000000002", $"{Resources.StrPowCorrRadioSystemState}: 5",
                $"{Resources.StrPowCorrPulseAdapterInstallationState}: False", $"{Resources.StrPowCorrPulseMode}: 6",
                $"{Resources.StrPowCorrPulseSequenceCounter}: 7", $"{Resources.StrPowCorrPulseEvenDistribution}: True",
                $"{Resources.StrPowCorrNewFwVersion}: 0x0210", Resources.StrPowCorrCalculation,
                $"{Resources.StrPowCorrPulseReportLength}: 11", $"{Resources.StrPowCorrPostProdTime_s}: 82800",
                $"{Resources.StrPowCorrOverestimate_uAs}: 3000000003",
                $"{Resources.StrPowCorrFixedEstimateCharge_uAs}: 4000000004",
                $"{Resources.StrPowCorrOverestimateLimit_uAs}: 6000000006",
                $"{Resources.StrPowCorrCorrectedCharge_uAs}: 8000000008"
            };
            Assert.Equal(expected, readFile.FileContent);
            // Writing and reading must not leave the meter logged on.
            Assert.False(meter.IsLoggedOn);
        }

        [Fact]
        public void ReadWithoutAFileOnTheMeterIsFalse()
        {
            var readFile = new MeterPowerCorrectionFile(TestData.Meter());

            // A fresh meter has no power correction file, so reading returns false and FileContent
            // is an empty list rather than null.
            Assert.False(readFile.ReadPowCorrMeterFile());
            Assert.Empty(readFile.FileContent);
        }
    }
}
