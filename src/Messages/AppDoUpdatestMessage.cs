/*
 * Carries only its sender; the message type alone tells subscribers to carry out the update.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class AppDoUpdatestMessage : TinyMessageBase
    {
        public AppDoUpdatestMessage(object sender) : base(sender)
        {
        }
    }
}
