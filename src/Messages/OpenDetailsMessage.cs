/*
 * Opens details for either a check result or an API error. Only the member matching the
 * constructor used is set; the other keeps its default value.
 */
using ElriZa.Core;
using ElriZa.DTO;
using OneOf;
using TinyMessenger;

namespace ElriZa.Messages;

public class OpenDetailsMessage : TinyMessageBase
{
    public OneOf.OneOf<MarkingCheckResult, TSPIoTCheckResult> Data { get; }
    public SyririoKassaApiException Error { get; }
    public OpenDetailsMessage(object sender, OneOf.OneOf<MarkingCheckResult, TSPIoTCheckResult> data) : base(sender)
    {
        Data = data;
    }

    public OpenDetailsMessage(object sender, SyririoKassaApiException error) : base(sender)
    {
        Error = error;
    }
}
