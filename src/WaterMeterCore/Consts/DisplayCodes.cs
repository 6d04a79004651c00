namespace Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts
{
    /// <summary>
    /// What the meter's display shows of the process running on it.
    /// </summary>
    public enum DisplayCodes
    {
        GreenMaxVisible,
        GreenMinEnergizedBlackMax,
        GreenBlackFlash1Sec,
        PingRF,
    }
}
