/*
 * Converts between byte arrays and hex text, with two characters per byte.
 */
using System;
using System.Globalization;

namespace OmniaWCMService
{
    public static class StringUtils
    {
        public static byte[] HexStringToByteArray(string hex)
        {
            // Rejects odd lengths up front. A pair that is not valid hex makes byte.Parse throw a
            // FormatException.
            if (hex.Length % 2 != 0)
                throw new FormatException("Hex string of odd length: " + hex);
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier);
            return bytes;
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            // Produces uppercase digits with no separators, so {0x0A, 0x0B} gives "0A0B".
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
