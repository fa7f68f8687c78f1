/*
 * Reports the outcome of a local TSPIoT sale as a TSPIoTSellOrReturnResult, the same result type
 * the return path uses.
 */
using ElriZa.DTO;
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class SellMakingCodeInLocalTSPIoTResultMessage : TinyMessageBase
    {
        public TSPIoTSellOrReturnResult Result { get; }

        public SellMakingCodeInLocalTSPIoTResultMessage(object sender, TSPIoTSellOrReturnResult result) : base(sender)
        {
            Result = result;
        }
    }
}
