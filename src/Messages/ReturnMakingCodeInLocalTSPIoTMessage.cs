/*
 * Requests a return of one marking code on the local TSPIoT device; the Cis string is stored
 * unchanged and cannot be reassigned.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class ReturnMakingCodeInLocalTSPIoTMessage : TinyMessageBase
    {
        public string Cis { get; }
        public ReturnMakingCodeInLocalTSPIoTMessage(object sender, string cis) : base(sender)
        {
            Cis = cis;
        }
    }
}
