/*
 * Reads and writes one fixed-layout binary file of power-correction data on a Genesis meter. The
 * file has 97 bytes: a 4-byte header with length and CRC, then production values, actual field
 * values and calculated charge values. Reading logs on, fetches the bytes through MeterFile into
 * _meterBinData, then turns them into "label: value" text in FileContent. Writing packs a
 * PowerCorrection into the same buffer, stamps length and CRC, refreshes FileContent from it, then
 * unlocks and writes the file. Both public methods log out afterwards only if the meter was not
 * logged on before, and they report failures by logging and returning false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Utils.Crc16Ccitt;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    /// <summary>
    /// Keeps the last read or built image in _meterBinData and its text form in FileContent; each
    /// read or write replaces both, so an instance holds one meter's latest state.
    /// </summary>
    public class MeterPowerCorrectionFile
    {
        /// <summary>
        /// Meter-side path used for both reading and writing; the doubled backslash is a C# escape,
        /// so the string holds a single backslash.
        /// </summary>
        public const string StrMeterPowCorrFileName = "1\\powcorr";

        /// <summary>
        /// Used for login state, logging and as the source of _meterFile; every method returns
        /// false without it.
        /// </summary>
        private readonly IGenesisMeter _currentGenesis;
        /// <summary>
        /// Built from the same meter in the constructor, so file access and login always go to one
        /// device.
        /// </summary>
        private readonly MeterFile _meterFile;

        // the header offsets and the data start as well as the file size (97 bytes)
        // contains also the size of the data items and items size
        private const int FileLengthIdx = 0; // uint16, size 2 bytes
        private const int FileLengthSize = 2;
        private const int FileCrcIdx = 2; // uint16, size 2 bytes
        private const int FileCrcSize = 2;
        /// <summary>
        /// Equals FileHeaderSize; the CRC is computed over every byte from this index to the end of
        /// the buffer.
        /// </summary>
        private const int FileDataIdx = 4; // PowCorrFile, size 93 bytes
        private const int FileHeaderSize = 4;
        private const int ChargeSize = 8;
        private const int TimeSize = 4;
        private const int FwVersionSize = 4;
        private const int RadioStateSize = 1;
        private const int PulseAdaptInstalledSize = 1;
        private const int PulseModeSize = 1;
        private const int PulseSequenceCtrSize = 1;
        private const int PulseEvenDistributionSize = 1;

        /// <summary>
        /// Starts right after the header; each later index is the previous index plus that field's
        /// size, so inserting or resizing a field shifts every later offset and FileSize.
        /// </summary>
        private const int ProdDateTimeIdx = 4; // uint32, type TmTimeStamp, size 4 bytes
        private const int ProdTimeIdx = ProdDateTimeIdx + TimeSize; // uint32, size 4 bytes
        private const int ProdChargeIdx = ProdTimeIdx + TimeSize; // uint64, size 8 bytes
        private const int ProdRadioStateIdx = ProdChargeIdx + ChargeSize; // uint8, enum, size 1 byte
        private const int ProdPulseAdaptInstalledIdx = ProdRadioStateIdx + RadioStateSize; // uint8, bool, size 1 byte
        private const int ProdPulseModeIdx = ProdPulseAdaptInstalledIdx + PulseAdaptInstalledSize; // uint8, enum, size 1 byte
        private const int ProdPulseSequenceCtrIdx = ProdPulseModeIdx + PulseModeSize; // uint8, size 1 byte
        private const int ProdPulseEvenDistributionIdx = ProdPulseSequenceCtrIdx + PulseSequenceCtrSize; // uint8, bool, size 1 byte
        /// <summary>
        /// Worked offset: the pulse even distribution flag sits at 24 and is 1 byte, so the initial
        /// battery load starts at 25.
        /// </summary>
        private const int InitialBatteryLoadIdx = ProdPulseEvenDistributionIdx + PulseEvenDistributionSize; // uint16, size 2 bytes
        private const int InitialBatteryLoadSize = 2;
        private const int BatteryQuantityIdx = InitialBatteryLoadIdx + InitialBatteryLoadSize; // uint8
        private const int BatteryQuantitySize = 1;
        /// <summary>
        /// Battery quantity sits at 27 with 1 byte, so the actual-values block starts at 28 with
        /// the firmware version.
        /// </summary>
        private const int FieldFwVersionIdx = BatteryQuantityIdx + BatteryQuantitySize; // uint32, type FwVersion, size 4 bytes
        private const int FieldDateTimeIdx = FieldFwVersionIdx + FwVersionSize; // uint32, type TmTimeStamp, size 4 bytes
        private const int FieldTimeIdx = FieldDateTimeIdx + TimeSize; // uint32, size 4 bytes
        private const int FieldChargeIdx = FieldTimeIdx + TimeSize; // uint64, size 8 bytes
        private const int FieldRadioStateIdx = FieldChargeIdx + ChargeSize; // uint8, enum, size 1 byte
        private const int FieldPulseAdaptInstalledIdx = FieldRadioStateIdx + RadioStateSize; // uint8, bool, size 1 byte
        private const int FieldPulseModeIdx = FieldPulseAdaptInstalledIdx + PulseAdaptInstalledSize; // uint8, enum, size 1 byte
        private const int FieldPulseSequenceCtrIdx = FieldPulseModeIdx + PulseModeSize; // uint8, size 1 byte
        private const int FieldPulseEvenDistributionIdx = FieldPulseSequenceCtrIdx + PulseSequenceCtrSize; // uint8, bool, size 1 byte
        /// <summary>
        /// Field even distribution flag sits at 52, so the required firmware version occupies bytes
        /// 53 to 56.
        /// </summary>
        private const int RequiredFwVersionIdx = FieldPulseEvenDistributionIdx + PulseEvenDistributionSize; // uint32 type FwVersion, size 4 bytes
        private const int CalcPulseReportLengthIdx = RequiredFwVersionIdx + FwVersionSize; // uint32, size 4
        private const int CalcPulseReportLengthSize = 4;
        private const int CalcPostProdTimeIdx = CalcPulseReportLengthIdx + CalcPulseReportLengthSize; // uint32, size 4
        private const int CalcOverestimatedChargeIdx = CalcPostProdTimeIdx + TimeSize; // uint64, size 8 bytes
        private const int CalcFixedEstimatedChargeIdx = CalcOverestimatedChargeIdx + ChargeSize; // uint64, size 8 bytes
        private const int CalcMinimumChargeIdx = CalcFixedEstimatedChargeIdx + ChargeSize; // uint64, size 8 bytes
        private const int CalcCorrectedChargeIdx = CalcMinimumChargeIdx + ChargeSize; // uint64, size 8 bytes

        /// <summary>
        /// Traced: the corrected charge starts at 89 and takes 8 bytes, giving 97; this value is
        /// also written into the header as the file length.
        /// </summary>
        private const int FileSize = CalcCorrectedChargeIdx + ChargeSize; // total file size, 97 bytes

        // the complete bytearray of meter file
        private byte[] _meterBinData = new byte[FileSize];

        // the content of the meter file showed as string items
        public readonly List<string> FileContent = new List<string>();

        // the constructor with the meter to access
        public MeterPowerCorrectionFile(IGenesisMeter currentGenesis)
        {
            _currentGenesis = currentGenesis;
            _meterFile = new MeterFile(_currentGenesis);
        }

        /// <summary>
        /// Returns true only when login, file read and text building all succeed; on success
        /// _meterBinData and FileContent describe the file on the meter.
        /// </summary>
        public bool ReadPowCorrMeterFile()
        {

            if (_currentGenesis == null || _meterFile == null) return false;

            try
            {
                // Remembered so the method can restore the meter's prior login state afterwards.
                bool wasLoggedOn = _currentGenesis.IsLoggedOn;
                var result = _currentGenesis.ReLogin();
                if(result)
                {
                    // Cleared before reading, so a failed read leaves no lines from an earlier
                    // call.
                    FileContent.Clear();
                    result = _meterFile.ReadMeterFile(StrMeterPowCorrFileName, out var meterData);
                    // The buffer is replaced before the read result is checked, and its length
                    // follows what was read, not FileSize.
                    _meterBinData = meterData.ToArray();

                    if(result)
                    {
                        // Text is built only from a successful read; otherwise FileContent stays
                        // empty.
                        result = BuildStringListOfPowCorrFileContent();
                    }
                }
                // Runs after success and failure alike, but an exception thrown earlier in the try
                // block skips it.
                if (!wasLoggedOn) _currentGenesis.Logout();

                return result;

            }
            catch (Exception e)
            {
                // Exceptions are logged through the meter and turned into a false result.
                _currentGenesis.WriteLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills FileContent with the image as text, one "label: value" item a field, in file order
        /// under its section items. Returns false when there is no image or no meter; an empty read
        /// counts as no image.
        /// </summary>
        private bool BuildStringListOfPowCorrFileContent()
        {
            // A zero-length buffer, such as one left by an empty read, is treated as no image.
            if (_meterBinData == null || _meterBinData.Length == 0 || _currentGenesis == null) return false;
            try
            {
                byte[] fileBytes = _meterBinData;
                // Slices size bytes at index and lets RegisterConverter build the value, so byte
                // order is whatever that converter uses.
                T Value<T>(int index, int size) =>
                    RegisterConverter.ByteArrayToValue<T>(fileBytes.Skip(index).Take(size).ToArray());
                // Reads seconds since 2000 through TimeT and formats them with the invariant
                // culture, so the text does not depend on the machine's locale.
                string Date(int index) => new TimeT { SecondsSince2000 = Value<uint>(index, TimeSize) }.DateTimeUtc
                    .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
                // Prints the version as hex padded to at least four digits, for example 18 becomes
                // "0x0012".
                string Version(int index) => $"0x{Value<uint>(index, FwVersionSize):X4}";
                // Uses the value's own text form, so booleans appear as "True" or "False".
                void Add(string label, object value) => FileContent.Add($"{label}: {value}");
                // the fields that the production and the field block share
                void AddBlock(int dateTimeIdx, int timeIdx, int chargeIdx, int radioStateIdx, int pulseAdaptInstalledIdx,
                    int pulseModeIdx, int pulseSequenceCtrIdx, int pulseEvenDistributionIdx)
                {
                    // The order of lines follows the byte order of the block, matching the offsets
                    // above.
                    Add(Resources.StrPowCorrDateTime, Date(dateTimeIdx));
                    Add(Resources.StrPowCorrTime_s, Value<uint>(timeIdx, TimeSize));
                    Add(Resources.StrPowCorrCharge_uAs, Value<ulong>(chargeIdx, ChargeSize));
                    Add(Resources.StrPowCorrRadioSystemState, Value<byte>(radioStateIdx, RadioStateSize));
                    Add(Resources.StrPowCorrPulseAdapterInstallationState,
                        Value<bool>(pulseAdaptInstalledIdx, PulseAdaptInstalledSize));
                    Add(Resources.StrPowCorrPulseMode, Value<byte>(pulseModeIdx, PulseModeSize));
                    Add(Resources.StrPowCorrPulseSequenceCounter, Value<byte>(pulseSequenceCtrIdx, PulseSequenceCtrSize));
                    Add(Resources.StrPowCorrPulseEvenDistribution,
                        Value<bool>(pulseEvenDistributionIdx, PulseEvenDistributionSize));
                }

                FileContent.Clear();
                // Shows the stored length and CRC as found in the buffer; neither is recomputed or
                // compared here.
                FileContent.Add($"{Resources.StrPowCorrFileInfo}: {Value<ushort>(FileLengthIdx, FileLengthSize)} bytes, " +
                                $"CRC 0x{Value<ushort>(FileCrcIdx, FileCrcSize):X4}");
                // Section headings are added bare, without a colon, to separate the groups of
                // items.
                FileContent.Add(Resources.StrPowCorrFactoryValues);
                AddBlock(ProdDateTimeIdx, ProdTimeIdx, ProdChargeIdx, ProdRadioStateIdx, ProdPulseAdaptInstalledIdx,
                    ProdPulseModeIdx, ProdPulseSequenceCtrIdx, ProdPulseEvenDistributionIdx);
                // The battery values sit in the bytes between the two blocks, so they appear under
                // the factory heading.
                Add(Resources.StrPowCorrInitialBatteryLoad_mAh, Value<ushort>(InitialBatteryLoadIdx, InitialBatteryLoadSize));
                Add(Resources.StrPowCorrBatteryQuantity, Value<byte>(BatteryQuantityIdx, BatteryQuantitySize));
                FileContent.Add(Resources.StrPowCorrActualValues);
                // The old firmware version comes first in the actual-values block (byte 28, before
                // the date at 32), so it is listed before the shared fields.
                Add(Resources.StrPowCorrOldFwVersion, Version(FieldFwVersionIdx));
                AddBlock(FieldDateTimeIdx, FieldTimeIdx, FieldChargeIdx, FieldRadioStateIdx, FieldPulseAdaptInstalledIdx,
                    FieldPulseModeIdx, FieldPulseSequenceCtrIdx, FieldPulseEvenDistributionIdx);
                Add(Resources.StrPowCorrNewFwVersion, Version(RequiredFwVersionIdx));
                // The calculation values are the last 40 bytes of the file, from index 57 to 96.
                FileContent.Add(Resources.StrPowCorrCalculation);
                Add(Resources.StrPowCorrPulseReportLength, Value<uint>(CalcPulseReportLengthIdx, CalcPulseReportLengthSize));
                Add(Resources.StrPowCorrPostProdTime_s, Value<uint>(CalcPostProdTimeIdx, TimeSize));
                Add(Resources.StrPowCorrOverestimate_uAs, Value<ulong>(CalcOverestimatedChargeIdx, ChargeSize));
                Add(Resources.StrPowCorrFixedEstimateCharge_uAs, Value<ulong>(CalcFixedEstimatedChargeIdx, ChargeSize));
                Add(Resources.StrPowCorrOverestimateLimit_uAs, Value<ulong>(CalcMinimumChargeIdx, ChargeSize));
                Add(Resources.StrPowCorrCorrectedCharge_uAs, Value<ulong>(CalcCorrectedChargeIdx, ChargeSize));
                return true;
            }
            catch (Exception e)
            {
                _currentGenesis.WriteLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies size bytes element by element and returns false before copying anything when
        /// either range would run past its array's end; for example size 8 at start 89 fits a
        /// 97-byte array, at start 90 it does not.
        /// </summary>
        private bool CopyByteArray(
            byte[] destination, byte[] source, int size, int destinationStartIndex = 0, int sourceStartIndex = 0)
        {
            // The meter is needed only for logging, yet without it nothing is copied.
            if (_currentGenesis == null) return false;
            if (destination.Length < size + destinationStartIndex || source.Length < size + sourceStartIndex)
                return false;
            try
            {
                for (int i = 0; i < size; i++)
                {
                    destination[destinationStartIndex + i] = source[sourceStartIndex + i];
                }
                return true;
            }
            catch (Exception e)
            {
                _currentGenesis.WriteLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills _meterBinData in place from the given values, then stamps length and CRC; the
        /// result is what WritePowCorrMeterFile sends to the meter.
        /// </summary>
        private bool BuildBinData(PowerCorrection powerCorrectionData)
        {
            if (powerCorrectionData == null || _currentGenesis == null) return false;
            try
            {
                // A buffer left by an earlier read is reused as is, so it keeps that read's
                // length; the CRC below covers every byte from index 4 to its end.
                if (_meterBinData == null) _meterBinData = new byte[FileSize];
                var pc = powerCorrectionData;
                // A fresh TimeT supplies the fallback date when the production date is null.
                var tempTime = new TimeT();
                var timeUtc = pc.ProductionDateTimeUtc ?? tempTime.DateTimeUtc;
                var dtSeconds2000 = tempTime.UtcAnyToSecondsSince2000(timeUtc);
                // CopyByteArray takes only the first size bytes of the converter's array, so the
                // size constant, not the property's type, fixes each field's width in the file.
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(dtSeconds2000), TimeSize,
                    ProdDateTimeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ProductionTotalUsedSeconds_s),
                    TimeSize, ProdTimeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ProductionTotalUsedCharge_uAs),
                    ChargeSize, ProdChargeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ProductionRadioSystemState),
                    RadioStateSize, ProdRadioStateIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ProductionPulseAdapterIsInstalled), PulseAdaptInstalledSize,
                    ProdPulseAdaptInstalledIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ProductionPulseMode),
                    PulseModeSize, ProdPulseModeIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ProductionPulseSequenceCounter), PulseSequenceCtrSize,
                    ProdPulseSequenceCtrIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ProductionPulseEvenDistribution),
                    PulseEvenDistributionSize, ProdPulseEvenDistributionIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.InitialBatteryLoad_mAh),
                    InitialBatteryLoadSize, InitialBatteryLoadIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.BatteryQuantity),
                    BatteryQuantitySize, BatteryQuantityIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ActualFwVersion),
                    FwVersionSize, FieldFwVersionIdx);
                // Reset so a null actual date falls back to the time TimeT gives for zero seconds.
                tempTime.SecondsSince2000 = 0;
                timeUtc = pc.ActualDateTimeUtc ?? tempTime.DateTimeUtc;
                dtSeconds2000 = tempTime.UtcAnyToSecondsSince2000(timeUtc);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(dtSeconds2000), TimeSize,
                    FieldDateTimeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ActualTotalUsedSeconds_s),
                    TimeSize, FieldTimeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ActualTotalUsedCharge_uAs),
                    ChargeSize, FieldChargeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ActualRadioSystemState),
                    RadioStateSize, FieldRadioStateIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ActualPulseAdapterIsInstalled), PulseAdaptInstalledSize,
                    FieldPulseAdaptInstalledIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.ActualPulseMode),
                    PulseModeSize, FieldPulseModeIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ActualPulseSequenceCounter), PulseSequenceCtrSize,
                    FieldPulseSequenceCtrIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.ActualPulseEvenDistribution),
                    PulseEvenDistributionSize, FieldPulseEvenDistributionIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.RequiredFwVersion),
                    FwVersionSize, RequiredFwVersionIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.PulseReportLength),
                    CalcPulseReportLengthSize, CalcPulseReportLengthIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.PostProductionTotalUsedSeconds_s),
                    TimeSize, CalcPostProdTimeIdx);
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(pc.OverestimatedTotalUsedCharge_uAs),
                    ChargeSize, CalcOverestimatedChargeIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.FixedEstimateTotalUsedCharge_uAs), ChargeSize,
                    CalcFixedEstimatedChargeIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.MinimumTotalUsedCharge_uAs), ChargeSize,
                    CalcMinimumChargeIdx);
                CopyByteArray(_meterBinData,
                    RegisterConverter.ValueToByteArray(pc.CorrectedTotalUsedCharge_uAs), ChargeSize,
                    CalcCorrectedChargeIdx);

                // set the length of complete file
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(FileSize), FileLengthSize,
                    FileLengthIdx);

                // The checksum covers the data after the header and is computed only after every
                // field is in place, so changing any byte after this line leaves the stored CRC stale.
                var crc = Crc16Ccitt.CalculateReversedLsb8408(_meterBinData.Skip(FileDataIdx).ToArray());
                // write the crc16 into the file header
                CopyByteArray(_meterBinData, RegisterConverter.ValueToByteArray(crc), FileCrcSize,
                    FileCrcIdx);

                // Reaching here means no exception occurred; individual copy results are not
                // combined into the return value.
                return true;
            }
            catch (Exception e)
            {
                _currentGenesis.WriteLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Order matters: the buffer is built first, the text is refreshed from it, then the meter
        /// is logged on and the file written.
        /// </summary>
        public bool WritePowCorrMeterFile(PowerCorrection powerCorrectionData)
        {
            if (_currentGenesis == null || _meterFile == null || powerCorrectionData == null) return false;
            try
            {
                // Returns before touching the meter when packing the data fails.
                if (!BuildBinData(powerCorrectionData)) return false;
                // Its result is ignored, so a failure while building text does not stop the write.
                BuildStringListOfPowCorrFileContent();

                bool wasLoggedOn = _currentGenesis.IsLoggedOn;
                var result = _currentGenesis.ReLogin();
                if(result)
                {
                    // Its return value is not checked; only the write result below decides the
                    // method's result.
                    _meterFile.UnlockEraseWriteMeterFile(StrMeterPowCorrFileName);

                    // ToArray hands the writer a copy, so the buffer itself is not passed to
                    // MeterFile.
                    result = _meterFile.WriteMeterFile(StrMeterPowCorrFileName, _meterBinData.ToArray());
                }

                // Restores the prior login state on both outcomes, but not when an exception is
                // thrown before it.
                if (!wasLoggedOn) _currentGenesis.Logout();
                return result;
            }
            catch (Exception e)
            {
                // Exceptions from building, login or writing all end here as a logged message and
                // false.
                _currentGenesis.WriteLog(e.Message);
                return false;
            }
        }
    }
}
