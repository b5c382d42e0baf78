using System;

namespace Brarovo.Framework.Deployment.Install
{
    public static class HexStringHelper
    {
        /// <summary>
        /// The bytes of a hex string, two digits a byte, e.g. "0aFF" gives { 0x0A, 0xFF }.
        /// </summary>
        public static byte[] ToByteArray(string hex)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));
            if (hex.Length % 2 != 0)
                throw new FormatException("A hex string has two digits a byte.");

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
