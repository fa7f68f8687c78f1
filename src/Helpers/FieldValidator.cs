/*
 * Checks text as an IPv4 address or a port. PartialIpRegex and IsEachOctetValid accept an address
 * that is still being typed, IsFullValidIpv4 needs a complete address, and TryParsePort checks the
 * range 1–65535.
 */
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;

namespace ElriZa.Helpers
{
	public static class FieldValidator
	{
		private const int MinPortValue = 1;
		private const int MaxPortValue = 65535;

		/// <summary>
		/// Allows up to four groups of at most three digits, and any group may be empty, so
		/// "192.168." matches but "1.2.3.4.5" fails. Ranges are left to IsEachOctetValid.
		/// </summary>
		public static readonly Regex PartialIpRegex = new Regex(
			@"^(\d{0,3}\.){0,3}\d{0,3}$", RegexOptions.Compiled);

		public static readonly Regex FullIpRegex = new Regex(
			@"^(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$", RegexOptions.Compiled);

		public static bool IsEachOctetValid(string text)
		{
			foreach (var octet in text.Split('.'))
			{
				if (octet.Length == 0)
					continue; // только точка или пустое поле — синтаксически разрешено
				if (!int.TryParse(octet, out int val)) return false;
				if (val > 255) return false;
				// This keeps the same rule as FullIpRegex, which accepts "0" but rejects "01".
				if (octet.Length > 1 && octet[0] == '0') return false; // ведущий ноль: 001, 01
			}
			return true;
		}

		public static bool IsFullValidIpv4(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;
			// Проверка формата через FullIpRegex
			if (!FullIpRegex.IsMatch(text))
				return false;
			// Проверка через IPAddress.TryParse подтверждает, что адрес относится к IPv4-семейству.
			return IPAddress.TryParse(text, out var parsed)
				&& parsed.AddressFamily == AddressFamily.InterNetwork;
		}

		/// <summary>
		/// If the range check fails, port still holds the parsed number. For example, "70000"
		/// returns false with port set to 70000.
		/// </summary>
		public static bool TryParsePort(string text, out int port) =>
			int.TryParse(text, out port) && port >= MinPortValue && port <= MaxPortValue;
	}
}
