using System.Text.RegularExpressions;

namespace ElriZa.Helpers
{
    /// <summary>
    /// Разбор кода маркировки (GS1 DataMatrix): 01 + GTIN из 14 цифр, 21 + серийный номер,
    /// затем криптохвост (91, 92, ...) после разделителей групп GS (\u001d)
    /// </summary>
    public static class MakingCodeHelper
    {
        private static readonly Regex MarkingCodeRegex = new Regex(
            "^(?<cis>01\\d{14}21[^\\u001d]+)(\\u001d9\\d[^\\u001d]*)+$", RegexOptions.Compiled);

        public static bool IsDataMatrixMarkingCode(string code)
        {
            return MarkingCodeRegex.IsMatch(code);
        }

        /// <summary>
        /// Контрольный идентификационный знак (КИЗ): 01 + GTIN + 21 + серийный номер; для другого штрихкода пустая строка
        /// </summary>
        public static string GetControlIdentificationSignFromMakingCode(string code)
        {
            var match = MarkingCodeRegex.Match(code);

            return match.Success ? match.Groups["cis"].Value : string.Empty;
        }
    }
}
