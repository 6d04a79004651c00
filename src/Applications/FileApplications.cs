using System.Collections.Generic;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications
{
    /// <summary>
    /// One app image, or one part of it, with the meter file it goes to.
    /// </summary>
    public class FileApplications
    {
        // Fields, not properties: they are passed by ref and out.
        public byte AppId;
        public ushort Crc;
        public uint Version;
        public string StrVersion;

        public string FileName { get; }
        public List<byte> BinData { get; set; } = new List<byte>();
        public bool IsValid { get; set; }
        public string AppName { get; set; }
        public string MeterFilename { get; set; }
        public int MeterFileOffset { get; set; }
        public int Part { get; set; }
        public int Parts { get; set; }

        public FileApplications(string fileName)
        {
            FileName = fileName;
        }
    }
}
