/*
 * Names the window type to close; the property stays settable after construction.
 */
using System;

namespace ElriZa.Messages;

public class ViewCloseMessage : TinyMessenger.TinyMessageBase
{
    public Type WindowType { get; set; }
    public ViewCloseMessage(object sender, Type windowType) : base(sender)
    {
        WindowType = windowType;
    }
}
