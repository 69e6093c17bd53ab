// Stand-in for the maker's framework: MECF.Framework.Common.Utilities.ModbusUtility, Modbus ASCII helpers (LRC, hex text to bytes).
using System;
using System.Globalization;

namespace MECF.Framework.Common.Utilities
{
    public static class ModbusUtility
    {
        /// <summary>Modbus ASCII check byte: the two's complement of the byte sum, e.g. 01 03 00 00 00 0B gives F1.</summary>
        public static byte CalculateLrc(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            byte sum = 0;
            foreach (byte b in data)
                sum = unchecked((byte)(sum + b));
            return unchecked((byte)(-(sbyte)sum));
        }

        /// <summary>"01030000000B" to { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0B }; the text must have an even length.</summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));
            if (hex.Length % 2 != 0)
                throw new FormatException($"Hex text must have an even length: {hex}");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }
    }
}
