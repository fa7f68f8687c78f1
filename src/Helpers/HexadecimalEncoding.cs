/*
 * Converts text to uppercase hex of its UTF-8 bytes and back, returning an empty string for null
 * or empty input in both directions.
 */
using System;
using System.Text;

namespace ElriZa.Helpers
{
    /// <summary>
    /// Запись текста в шестнадцатеричном виде (байты UTF-8) и обратно
    /// </summary>
    public static class HexadecimalEncoding
    {
        public static string ToHexString(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // For example, "AB" gives bytes 0x41 and 0x42, so the result is "4142".
            return BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", string.Empty);
        }

        public static string FromHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return string.Empty;

            // An odd length drops the last digit; for example, "414" reads one byte only. A
            // non-hex pair makes Convert.ToByte throw FormatException.
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return Encoding.UTF8.GetString(bytes);
        }
    }
}
