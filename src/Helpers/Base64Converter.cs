using System;
using System.Text;

namespace ElriZa.Helpers
{
    public static class Base64Converter
    {
        /// <summary>
        /// Base64 от байтов UTF-8 текста
        /// </summary>
        public static string Convert(string text)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
