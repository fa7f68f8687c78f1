/*
 * Names the window type to close, wrapped in a TypeDelegator; the property stays settable after
 * construction.
 */
using System.Reflection;

namespace ElriZa.Messages;

public class ViewCloseMessage : TinyMessenger.TinyMessageBase
{
    public TypeDelegator WindowType { get; set; }
    public ViewCloseMessage(object sender, TypeDelegator windowType) : base(sender)
    {
        WindowType = windowType;
    }
}
