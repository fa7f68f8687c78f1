/*
 * Wraps the outcome of one marking code check. A success carries either a MarkingCheckResult or a
 * TSPIoTCheckResult and copies their shared fields into flat properties, so receivers need not
 * match on the union. A failure carries only the exception. Both kinds keep the checked code, and
 * IsSuccess tells which constructor ran.
 */
using System;
using System.Runtime.CompilerServices;
using TinyMessenger;
using ElriZa.DTO;
using ElriZa.Core;
using OneOf;

namespace ElriZa.Messages
{
    internal class SyririoKassaMarkingCheckApiResponseMessage : TinyMessageBase
    {
        public bool IsSuccess { get; }
        public OneOf.OneOf<MarkingCheckResult, TSPIoTCheckResult> Result { get; }
        public Exception Error { get; }
        public string MarkingCodeBase64 { get; }

        public bool IsValid { get; }
        public bool IsCanBeSold { get; }
        public string Reason { get; }
        public string ReqId { get; }
        public long? ReqTimestamp { get; }
        public string Version { get; }
        public string Inst { get; }

        /// <summary>
        /// Each Match call runs only the lambda for the type the union actually holds, so a
        /// MarkingCheckResult fills every flat property from its own fields.
        /// </summary>
        public SyririoKassaMarkingCheckApiResponseMessage(object sender, OneOf.OneOf<MarkingCheckResult, TSPIoTCheckResult> result, string markingCode) : base(sender)
        {
            IsSuccess = true;
            Result = result;
            MarkingCodeBase64 = markingCode;
            IsValid = result.Match(
                markingCheckResult => markingCheckResult.IsValid,
                tspIoTCheckResult => tspIoTCheckResult.IsValid);
            IsCanBeSold = result.Match(
                markingCheckResult => markingCheckResult.IsCanBeSold,
                tspIoTCheckResult => tspIoTCheckResult.IsCanBeSold);
            Reason = result.Match(
                markingCheckResult => markingCheckResult.Reason,
                tspIoTCheckResult => tspIoTCheckResult.Reason);
            // For a TSPIoTCheckResult, the request details come only from the first CodesResponse
            // entry and any further entries are ignored. An empty CodesResponse makes this
            // constructor throw.
            ReqId = result.Match(
                markingCheckResult => markingCheckResult.ReqId,
                tspIoTCheckResult => tspIoTCheckResult.CodesResponse[0].ReqId);
            ReqTimestamp = result.Match(
                markingCheckResult => markingCheckResult.ReqTimestamp,
                tspIoTCheckResult => tspIoTCheckResult.CodesResponse[0].ReqTimestamp);
            Version = result.Match(
                markingCheckResult => markingCheckResult.Version,
                tspIoTCheckResult => tspIoTCheckResult.CodesResponse[0].Version);
            Inst = result.Match(
                markingCheckResult => markingCheckResult.Inst,
                tspIoTCheckResult => tspIoTCheckResult.CodesResponse[0].Inst);

        }

        /// <summary>
        /// On the failure path, Result keeps its default value, IsValid and IsCanBeSold stay false,
        /// and the string and timestamp properties stay null. Check IsSuccess before reading them.
        /// </summary>
        public SyririoKassaMarkingCheckApiResponseMessage(object sender, Exception exception, string markingCode) : base(sender)
        {
            IsSuccess = false;
            Error = exception;
            MarkingCodeBase64 = markingCode;
        }
    }
}
