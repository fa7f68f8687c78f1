/*
 * Carries only its sender; subscribing to this type lets listeners react to a logout.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class LogoutMessage : TinyMessageBase
    {
        public LogoutMessage(object sender) : base(sender)
        {
        }
    }
}
