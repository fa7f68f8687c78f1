/*
 * Carries only its sender; the changed user itself does not travel with the message.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class UserChangeMessage : TinyMessageBase
    {
        public UserChangeMessage(object sender) : base(sender)
        {
        }
    }
}
