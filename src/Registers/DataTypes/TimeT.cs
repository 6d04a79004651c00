using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes
{
    /// <summary>
    /// The meter's time stamp: seconds since 2000-01-01 00:00:00 UTC. A new TimeT holds the
    /// current time.
    /// </summary>
    public class TimeT
    {
        private static readonly DateTime Epoch2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public uint SecondsSince2000 { get; set; }

        public DateTime DateTimeUtc => Epoch2000.AddSeconds(SecondsSince2000);

        public TimeT()
        {
            UtcAnyToSecondsSince2000(DateTime.UtcNow);
        }

        /// <summary>
        /// Takes a time of any kind to UTC, stores it as seconds since 2000 and returns them.
        /// </summary>
        public uint UtcAnyToSecondsSince2000(DateTime time)
        {
            SecondsSince2000 = (uint)(time.ToUniversalTime() - Epoch2000).TotalSeconds;
            return SecondsSince2000;
        }
    }
}
