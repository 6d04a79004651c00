/*
 * Holds the register names as string constants, grouped by the part of the meter they belong to;
 * these names are the keys passed to WriteRegister and ReadRegister. SimulatedGenesisMeter
 * switches on the Configexchange names to emulate file access and keeps the bytes of any other
 * name as a plain register.
 */
namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    /// <summary>
    /// Names of the meter registers that the file classes use, "group.name" in lower case.
    /// </summary>
    public static class Register
    {
        public static class Configexchange
        {
            public const string FileOpen = "configexchange.fileopen";
            public const string FileClose = "configexchange.fileclose";
            public const string FileRead = "configexchange.fileread";
            public const string FileWrite = "configexchange.filewrite";
            public const string FileRemove = "configexchange.fileremove";
            /// <summary>
            /// In SimulatedGenesisMeter a write here carries three little-endian ints (handle,
            /// offset and whence), and a later read answers 0 for a done seek or 1 for a refused
            /// one.
            /// </summary>
            public const string SetFilePointerOffset = "configexchange.setfilepointeroffset";
            public const string GetFilePointerOffset = "configexchange.getfilepointeroffset";
            public const string Catalogue = "configexchange.catalogue";
        }

        public static class Genesisflow
        {
            public const string LedMode = "genesisflow.ledmode";
            public const string SampleRate = "genesisflow.samplerate";
            /// <summary>
            /// CheckRegionSizeLutCrc reads this register as a ushort and keeps it as text, so the
            /// bytes 0x34 0x12 become "0x1234".
            /// </summary>
            public const string LookupFileCrc = "genesisflow.lookupfilecrc";
            public const string StoreCalibration = "genesisflow.storecalibration";
        }

        public static class Metrologyasst
        {
            public const string PulseMode = "metrologyasst.pulsemode";
        }

        public static class Sensusradio
        {
            public const string WakeupInterval = "sensusradio.wakeupinterval";
        }

        public static class System
        {
            public const string MetrologyUpgradePermission = "system.metrologyupgradepermission";
            public const string TriggerFwUpgrade = "system.triggerfwupgrade";
        }
    }
}
