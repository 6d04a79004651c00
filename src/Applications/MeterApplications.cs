using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications.Const;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications
{
    /// <summary>
    /// One app of the meter's app list, with what the comparison with its image decided.
    /// </summary>
    public class MeterApplications
    {
        public byte AppId { get; set; }
        public string AppName { get; set; }
        public bool IsInstalled { get; set; }
        public MeterAppState Status { get; set; }
        public bool Update { get; set; }
        public bool Erase { get; set; }
        public string StrVersion { get; set; }
        public uint Version { get; set; }
        public ushort Crc { get; set; }
    }
}
