/*
 * Carries only its sender; subscribers react to the message type itself, which stands for an
 * application exit request.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class AppExitMessage : TinyMessageBase
    {
        public AppExitMessage(object sender) : base(sender)
        {
        }
    }
}
