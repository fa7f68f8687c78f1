/*
 * Carries only its sender; the message type stands for a tray request to show the main view.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class TrayShowMainClickMessage : TinyMessageBase
    {
        public TrayShowMainClickMessage(object sender):base(sender)
        {
        }
    }
}
