/*
 * Asks for a marking code return without verification, carrying the code as one string.
 */
using ElriZa.Helpers;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class ReturnMakingCodeWithoutVerification : TinyMessageBase
    {
        public string MarkingCodeBase64 { get; }

        public ReturnMakingCodeWithoutVerification(object sender, string markingCodeBase64, bool isMarkingCodeDataMatrix = true) : base(sender)
        {
            // With the default isMarkingCodeDataMatrix of true, the input goes through
            // Base64Converter.Convert; with false it is kept exactly as given.
            MarkingCodeBase64 = isMarkingCodeDataMatrix ?
                Base64Converter.Convert(markingCodeBase64)
                : markingCodeBase64;
        }
    }
}
