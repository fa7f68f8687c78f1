/*
 * Relays a receiver's reply as two plain strings, a result and an error description, both stored
 * unchanged. Nothing here checks either string for null or empty.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class SyririoKassaMarkingCodeReceiverResponseMessage : TinyMessageBase
    {
        public string Result { get; }

        public string ErrorDescription { get; }

        public SyririoKassaMarkingCodeReceiverResponseMessage(object sender, string result,string errorDescription) : base(sender)
        {
            Result = result;
            ErrorDescription = errorDescription;
        }
    }
}
