namespace Jaltelio.Common.Utils.Crc16Ccitt
{
    public static class Crc16Ccitt
    {
        /// <summary>
        /// Reflected CRC-16 with the polynomial 0x8408, initial value 0xFFFF and no final XOR
        /// ("123456789" gives 0x6F91).
        /// </summary>
        public static ushort CalculateReversedLsb8408(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var value in data)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
