/*
 * Carries one marking code string as MarkingCodeBase64, stored exactly as passed. Unlike the
 * return-without-verification message, no conversion happens here.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class ReturnMarkingCodeBase64 : TinyMessageBase
    {
        public string MarkingCodeBase64 { get; }
        public ReturnMarkingCodeBase64(object sender, string base64MarkCode) : base(sender)
        {
            MarkingCodeBase64 = base64MarkCode;
        }
    }
}
