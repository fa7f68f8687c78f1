/*
 * Requests a sale of one marking code on the local TSPIoT device, carrying the code as the Cis
 * string, stored unchanged.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class SellMakingCodeInLocalTSPIoTMessage : TinyMessageBase
    {
        public string Cis { get; }
        public SellMakingCodeInLocalTSPIoTMessage(object sender, string cis) : base(sender)
        {
            Cis = cis;
        }
    }
}
