using System.Collections.Generic;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Utils.Crc16Ccitt;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    /// <summary>
    /// A LUT file: a 4-byte header, the uint16 length of the whole file at 0 and the uint16 CRC of
    /// every byte after the header at 2, then the table.
    /// </summary>
    public class MeterLutFile
    {
        private const int FileLengthIdx = 0;
        private const int FileCrcIdx = 2;
        private const int FileHeaderSize = 4;

        public string FileName { get; }
        public List<byte> BinData;
        public int SizeLutFile;
        public ushort FileCrc;
        public bool CrcError;

        public MeterLutFile(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Reads the header into SizeLutFile and FileCrc and checks the CRC; true only for a file
        /// with a header, the right CRC and the length it states.
        /// </summary>
        public bool ValidateLutFormat()
        {
            SizeLutFile = 0;
            FileCrc = 0;
            CrcError = false;
            if (BinData == null || BinData.Count < FileHeaderSize) return false;

            var data = BinData.ToArray();
            SizeLutFile = RegisterConverter.ByteArrayToValue<ushort>(data[FileLengthIdx..FileCrcIdx]);
            FileCrc = RegisterConverter.ByteArrayToValue<ushort>(data[FileCrcIdx..FileHeaderSize]);
            CrcError = FileCrc != Crc16Ccitt.CalculateReversedLsb8408(data[FileHeaderSize..]);
            return !CrcError && SizeLutFile == data.Length;
        }
    }
}
