/*
 * Reports the outcome of a local TSPIoT return as a TSPIoTSellOrReturnResult. No request id
 * travels with it, only the sender and this one result.
 */
using ElriZa.DTO;
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class ReturnMakingCodeInLocalTSPIoTResultMessage : TinyMessageBase
    {
        public TSPIoTSellOrReturnResult Result { get; }

        public ReturnMakingCodeInLocalTSPIoTResultMessage(object sender, TSPIoTSellOrReturnResult result) : base(sender)
        {
            Result = result;
        }
    }
}
