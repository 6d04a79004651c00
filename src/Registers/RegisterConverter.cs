/*
 * Turns the bytes of a register answer into a value of the requested type, and a value into the
 * bytes to write. The supported types are string, byte[], byte, bool, ushort, int, uint and ulong;
 * any other type throws NotSupportedException. Numbers go through two private helpers that read
 * and write little-endian, one byte per step.
 */
using System;
using System.Text;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    /// <summary>
    /// Converts register values to and from their bytes: numbers little-endian, bool as one byte,
    /// string as ASCII with every '\0' kept, byte[] as it is.
    /// </summary>
    public static class RegisterConverter
    {
        public static T ByteArrayToValue<T>(byte[] data)
        {
            var type = typeof(T);
            // Null reads as no bytes, so a number read from null is 0 and a string read from null
            // is empty.
            data = data ?? new byte[0];
            if (type == typeof(string)) return (T)(object)Encoding.ASCII.GetString(data);
            if (type == typeof(byte[])) return (T)(object)data;

            // A short answer reads as if it were padded with zeros.
            var padded = new byte[Math.Max(data.Length, sizeof(ulong))];
            // Only the low bytes a type needs are read and extra bytes are ignored, so an int read
            // from six bytes uses the first four.
            Array.Copy(data, padded, data.Length);
            if (type == typeof(byte)) return (T)(object)padded[0];
            if (type == typeof(bool)) return (T)(object)(padded[0] != 0);
            if (type == typeof(ushort)) return (T)(object)(ushort)(padded[0] | padded[1] << 8);
            // The uint result is cast to int, so FF FF FF FF reads as -1.
            if (type == typeof(int)) return (T)(object)(int)ReadLittleEndian(padded, sizeof(int));
            if (type == typeof(uint)) return (T)(object)(uint)ReadLittleEndian(padded, sizeof(uint));
            if (type == typeof(ulong)) return (T)(object)ReadLittleEndian(padded, sizeof(ulong));
            throw new NotSupportedException($"No register conversion for {type.Name}");
        }

        public static byte[] ValueToByteArray<T>(T value)
        {
            // A null value matches no type pattern and falls to default, so it throws rather than
            // giving an empty array.
            switch (value)
            {
                case string text:
                    return Encoding.ASCII.GetBytes(text);
                case byte[] bytes:
                    // The array itself is returned, not a copy.
                    return bytes;
                case byte number:
                    return new[] { number };
                case bool flag:
                    return new[] { flag ? (byte)1 : (byte)0 };
                case ushort number:
                    return WriteLittleEndian(number, sizeof(ushort));
                case int number:
                    // A negative int keeps its two's-complement bytes: -2 becomes FE FF FF FF.
                    return WriteLittleEndian((uint)number, sizeof(int));
                case uint number:
                    return WriteLittleEndian(number, sizeof(uint));
                case ulong number:
                    return WriteLittleEndian(number, sizeof(ulong));
                default:
                    throw new NotSupportedException($"No register conversion for {typeof(T).Name}");
            }
        }

        private static ulong ReadLittleEndian(byte[] data, int size)
        {
            ulong value = 0;
            // Walks from the highest byte down, shifting the bytes already read up by one byte
            // each step: 34 12 with size 2 gives 0x12, then 0x1234.
            for (var i = size - 1; i >= 0; i--)
            {
                value = value << 8 | data[i];
            }
            return value;
        }

        private static byte[] WriteLittleEndian(ulong value, int size)
        {
            var bytes = new byte[size];
            for (var i = 0; i < size; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }
            return bytes;
        }
    }
}
