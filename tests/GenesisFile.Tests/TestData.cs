using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications.Const;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;
using Jaltelio.Common.Utils.Crc16Ccitt;

namespace GenesisFile.Tests
{
    /// <summary>
    /// Data the tests make: app images, LUT files, folders and meters.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// An app image: "APP>", the CRC at 4-5, the version at 6-7 (minor, major), the app id at 40.
        /// </summary>
        public static byte[] AppImage(byte appId, ushort crc, byte major, byte minor, int size = 64, string start = "APP>")
        {
            var image = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + appId)).ToArray();
            Encoding.ASCII.GetBytes(start).CopyTo(image, 0);
            image[4] = (byte)crc;
            image[5] = (byte)(crc >> 8);
            image[6] = minor;
            image[7] = major;
            image[40] = appId;
            return image;
        }

        /// <summary>
        /// A LUT file: the length of the whole file at 0, the CRC of the table at 2, then the table.
        /// </summary>
        public static List<byte> LutFile(byte[] table, int? statedLength = null, ushort? statedCrc = null)
        {
            var length = statedLength ?? table.Length + 4;
            var crc = statedCrc ?? Crc16Ccitt.CalculateReversedLsb8408(table);
            var file = new List<byte> { (byte)length, (byte)(length >> 8), (byte)crc, (byte)(crc >> 8) };
            file.AddRange(table);
            return file;
        }

        public static byte[] Table(int size)
        {
            return Enumerable.Range(0, size).Select(i => (byte)(i * 13 + 5)).ToArray();
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "genesisfile-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static MeterApplications App(byte id, string name, bool installed, string strVersion = "", uint version = 0,
            ushort crc = 0)
        {
            return new MeterApplications
            {
                AppId = id, AppName = name, IsInstalled = installed, StrVersion = strVersion, Version = version,
                Crc = crc, Status = MeterAppState.Unavailable
            };
        }

        public static SimulatedGenesisMeter Meter(params MeterApplications[] apps)
        {
            return new SimulatedGenesisMeter("PCB-0001", apps.ToList());
        }
    }

    /// <summary>
    /// A meter that refuses the writes its rule names: the rule gets the register and which write
    /// to that register it is (1, 2, ...). Written keeps every register written, in order.
    /// </summary>
    internal class RefusingMeter : SimulatedGenesisMeter
    {
        private readonly Func<string, int, bool> _refuse;
        public List<string> Written { get; } = new List<string>();

        public RefusingMeter(Func<string, int, bool> refuse, List<MeterApplications> apps,
            Dictionary<string, byte[]> registers = null) : base("PCB-0003", apps, registers)
        {
            _refuse = refuse;
        }

        public override bool WriteRegister<T>(string register, T value, bool logErrors = true, bool checkAck = true,
            int? retries = null)
        {
            Written.Add(register);
            return !_refuse(register, Written.Count(r => r == register)) &&
                   base.WriteRegister(register, value, logErrors, checkAck, retries);
        }
    }
}
