/*
 * Carries the power correction values as settable properties in three groups: values of the
 * production block, the same kinds of values for the field block (prefixed Actual, plus the
 * firmware version), and values derived from them. The class has no logic. It does not read the
 * file, compute the derived values or check them, so each property holds just what was last
 * assigned.
 */
using System;

namespace Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore
{
    /// <summary>
    /// The values of the meter's power correction file: the production block, the field block and
    /// the calculated values.
    /// </summary>
    public class PowerCorrection
    {
        /// <summary>
        /// Nullable, so an unset time is null rather than DateTime.MinValue; the setter accepts any
        /// DateTimeKind, so the Utc in the name is not enforced.
        /// </summary>
        public DateTime? ProductionDateTimeUtc { get; set; }
        public uint ProductionTotalUsedSeconds_s { get; set; }
        public ulong ProductionTotalUsedCharge_uAs { get; set; }
        public byte ProductionRadioSystemState { get; set; }
        public bool ProductionPulseAdapterIsInstalled { get; set; }
        public byte ProductionPulseMode { get; set; }
        public byte ProductionPulseSequenceCounter { get; set; }
        public bool ProductionPulseEvenDistribution { get; set; }
        public ushort InitialBatteryLoad_mAh { get; set; }
        public byte BatteryQuantity { get; set; }

        public uint ActualFwVersion { get; set; }
        public DateTime? ActualDateTimeUtc { get; set; }
        public uint ActualTotalUsedSeconds_s { get; set; }
        public ulong ActualTotalUsedCharge_uAs { get; set; }
        public byte ActualRadioSystemState { get; set; }
        public bool ActualPulseAdapterIsInstalled { get; set; }
        public byte ActualPulseMode { get; set; }
        public byte ActualPulseSequenceCounter { get; set; }
        public bool ActualPulseEvenDistribution { get; set; }

        public uint RequiredFwVersion { get; set; }
        public uint PulseReportLength { get; set; }
        public uint PostProductionTotalUsedSeconds_s { get; set; }
        public ulong OverestimatedTotalUsedCharge_uAs { get; set; }
        public ulong FixedEstimateTotalUsedCharge_uAs { get; set; }
        public ulong MinimumTotalUsedCharge_uAs { get; set; }
        public ulong CorrectedTotalUsedCharge_uAs { get; set; }
    }
}
