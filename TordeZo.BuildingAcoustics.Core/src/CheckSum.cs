using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TordeZo.BuildingAcoustics.Core
{
    /// <summary>
    /// The checksum of a sound insulation report: SHA-256 over the device serial number and the
    /// report bytes, written as hexadecimal text.
    /// </summary>
    internal static class CheckSum
    {
        public static bool Check(string deviceSerialNumber, byte[] bytes, string expected)
        {
            if (expected == null)
            {
                return false;
            }

            var serialNumber = Encoding.ASCII.GetBytes(deviceSerialNumber ?? string.Empty);
            var hash = SHA256.HashData(serialNumber.Concat(bytes).ToArray());
            return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
