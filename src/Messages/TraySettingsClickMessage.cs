/*
 * Carries only its sender; the message type stands for a click on the tray settings entry.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class TraySettingsClickMessage : TinyMessageBase
    {
        public TraySettingsClickMessage(object sender):base(sender)
        {
        }
    }
}
