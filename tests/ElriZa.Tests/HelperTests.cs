/*
 * Table-driven checks of static helpers: recognizing a DataMatrix marking code and taking its
 * sign, validating a whole IPv4 address, validating octets as they are typed, and parsing a port
 * number.
 */
using ElriZa.Helpers;
using Xunit;

namespace ElriZa.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// In the first case the sign is all the text before the first GS character. A 13-digit
        /// plain barcode is no marking code and yields an empty sign.
        /// </summary>
        [Theory]
        [InlineData("010460043993125621JgXJ5.T\u001d91EE10\u001d92Tmb3aEYjUwMjQ=", "010460043993125621JgXJ5.T")]
        [InlineData("4600439931256", "")]
        public void MarkingCode_HasItsSignAndAnyOtherBarcodeNone(string code, string sign)
        {
            Assert.Equal(sign != "", MakingCodeHelper.IsDataMatrixMarkingCode(code));
            Assert.Equal(sign, MakingCodeHelper.GetControlIdentificationSignFromMakingCode(code));
        }

        [Theory]
        [InlineData("192.168.0.255", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("", false)]
        public void FullIpv4_IsFourDecimalOctetsUpTo255(string text, bool valid)
        {
            Assert.Equal(valid, FieldValidator.IsFullValidIpv4(text));
        }

        /// <summary>
        /// Partial input passes as long as every typed octet is valid. A trailing dot is accepted,
        /// while 256, a leading zero as in 01, and a letter fail.
        /// </summary>
        [Theory]
        [InlineData("192.168.", true)]
        [InlineData("0.255", true)]
        [InlineData("192.256", false)]
        [InlineData("192.01", false)]
        [InlineData("19a", false)]
        public void TypedOctets_AreEachUpTo255WithoutLeadingZero(string text, bool valid)
        {
            Assert.Equal(valid, FieldValidator.IsEachOctetValid(text));
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("65535", true)]
        [InlineData("0", false)]
        [InlineData("65536", false)]
        [InlineData("80a", false)]
        public void Port_IsFrom1To65535(string text, bool valid)
        {
            // The parsed port is checked only on success; 0 and 65536 fall just outside the
            // accepted range.
            Assert.Equal(valid, FieldValidator.TryParsePort(text, out var port));
            if (valid)
            {
                Assert.Equal(int.Parse(text), port);
            }
        }
    }
}
