// Stand-in for the real marking-code registry's judgement: checks only the GS1 structure of a code
// ("01" + GTIN-14 + "21" + serial, then crypto parts 91/92/93... each after a GS char).
using System.Text;

namespace ElriZa.Stubs.Server;

public sealed record MarkingInfo(string Text, string Cis, bool IsValid, string? Problem);

public static class MarkingCode
{
    public const char GroupSeparator = '\u001d';

    /// <summary>
    /// Decodes a Base64 (UTF-8) code; null if it is not Base64.
    /// </summary>
    public static string? DecodeBase64(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }
        try
        {
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(base64.Trim()));
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Judges the structure of a Base64 code; the problem text is Russian and user-facing.
    /// </summary>
    public static MarkingInfo FromBase64(string? base64)
    {
        var text = DecodeBase64(base64);
        if (text is null)
        {
            return new MarkingInfo(base64 ?? "", base64 ?? "", false, "Код не является корректной строкой Base64");
        }
        return Parse(text);
    }

    public static MarkingInfo Parse(string text)
    {
        var parts = text.Split(GroupSeparator);
        var head = parts[0];
        string? problem = null;

        if (head.Length < 16 || !head.StartsWith("01") || !head.Substring(2, 14).All(char.IsAsciiDigit))
        {
            problem = "не начинается с 01 и 14-значного GTIN";
        }
        else if (head.Length < 19 || head.Substring(16, 2) != "21")
        {
            problem = "после GTIN нет серийного номера (21)";
        }
        else if (head.Length - 18 > 20)
        {
            problem = "серийный номер длиннее 20 символов или за ним нет символа GS";
        }
        else if (parts.Length < 2)
        {
            problem = "нет криптохвоста после символа GS (91, 92, 93...)";
        }
        else if (parts.Skip(1).Any(p => p.Length < 3 || p[0] != '9' || !char.IsAsciiDigit(p[1])))
        {
            problem = "часть после символа GS не начинается с 9 и цифры или пуста";
        }

        return problem is null
            ? new MarkingInfo(text, head, true, null)
            : new MarkingInfo(text, text, false, "Код не является кодом маркировки: " + problem);
    }
}
