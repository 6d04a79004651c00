namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    /// <summary>
    /// The meter's transmit protocol, as far as the file classes set its response timeout.
    /// </summary>
    public interface ITransmitProtocol
    {
        void SetResponseTimeout(int timeoutMs);
        void SetDefaultResponseTimeout();
    }
}
