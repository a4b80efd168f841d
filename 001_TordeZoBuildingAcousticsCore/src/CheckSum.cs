using System;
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
        internal static string Compute(string deviceSerialNumber, byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var serialNumber = Encoding.ASCII.GetBytes(deviceSerialNumber ?? string.Empty);
                sha.TransformBlock(serialNumber, 0, serialNumber.Length, null, 0);
                sha.TransformFinalBlock(bytes, 0, bytes.Length);
                return Convert.ToHexString(sha.Hash);
            }
        }

        public static bool Check(string deviceSerialNumber, byte[] bytes, string expected)
        {
            return expected != null && string.Equals(Compute(deviceSerialNumber, bytes), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
