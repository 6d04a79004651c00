namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications.Const
{
    /// <summary>
    /// State of a meter app compared with its firmware image.
    /// </summary>
    public enum MeterAppState
    {
        Unavailable,
        Ok,
        WrongVersion,
        UnknownCrc,
        InvalidFw,
        NeedsPush,
        GhostApp,
        ActiveAction,
        OkAfterPush,
        FwUpgradeInitialized,
        FwUpgradeInitializationFailed,
    }
}
