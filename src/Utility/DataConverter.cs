using System;
using System.Text;

namespace Gardavex.Utility
{
    public static class DataConverter
    {
        /// <summary>
        /// Upper-case hex, two digits a byte, with the separator between bytes: { 0x0A, 0xFF }
        /// gives "0AFF", or "0A FF" with " ".
        /// </summary>
        public static string byteArrayToHexString(byte[] data, string separator = "")
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(separator);
                }
                builder.Append(data[i].ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Two hex digits a byte, in either case; an odd length or a non-hex digit throws.
        /// </summary>
        public static byte[] hexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
