using System.Collections.Generic;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    /// <summary>
    /// The Genesis meter as the file classes use it. The caller hands it in; this library never
    /// creates one.
    /// </summary>
    public interface IGenesisMeter
    {
        ITransmitProtocol TransmitProtocol { get; }
        bool IsLoggedOn { get; }
        string PcbId { get; }
        List<MeterApplications> MeterAppListVersion { get; }
        byte MetrologyUpgradePermission { get; set; }

        /// <summary>
        /// The LUT CRC as last read by CheckRegionSizeLutCrc, "0x" and four upper-case hex digits.
        /// </summary>
        string LutCrc { get; }

        bool ReLogin();
        void Logout();

        /// <summary>
        /// Writes a value to a register; retries null means CommunicationConfig.RequestRetries.
        /// </summary>
        bool WriteRegister<T>(string register, T value, bool logErrors = true, bool checkAck = true, int? retries = null);

        /// <summary>
        /// Reads a register; length null takes the register's own answer, retries null means
        /// CommunicationConfig.RequestRetries.
        /// </summary>
        byte[] ReadRegister(string register, int? length = null, int? retries = null);

        void SetProcessState(DisplayCodes displayCode, bool logout = false);
        bool StoreAllConfigurations();

        /// <summary>
        /// Reads the LUT CRC register into LutCrc.
        /// </summary>
        void CheckRegionSizeLutCrc();

        void WriteLog(string message);
    }
}
