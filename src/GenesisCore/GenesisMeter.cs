using System.Globalization;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    /// <summary>
    /// Builds the version texts of the meter's apps.
    /// </summary>
    public static class GenesisMeter
    {
        /// <summary>
        /// Version major.minor as a number (major in the high byte) and as text, for example 1, 5
        /// gives 0x0105 and "1.05".
        /// </summary>
        public static string BuildFwVersion(out uint version, byte major, byte minor)
        {
            version = (uint)(major << 8 | minor);
            return $"{major:X}.{minor:X2}";
        }

        /// <summary>
        /// The Flexnet app's version, from the bytes when strVersion is null, else from the text
        /// "HH.LL" read as hex. Text it cannot read gives "" and version 0.
        /// </summary>
        public static string BuildFlexnetFwVersion(out uint version, string strVersion, byte major = 0, byte minor = 0)
        {
            version = 0;
            if (strVersion != null)
            {
                var parts = strVersion.Trim().Split('.');
                if (parts.Length != 2
                    || !byte.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out major)
                    || !byte.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out minor))
                {
                    return "";
                }
            }
            version = (uint)(major << 8 | minor);
            return $"{major:X2}.{minor:X2}";
        }
    }
}
