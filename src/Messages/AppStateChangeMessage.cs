/*
 * Broadcasts a new marking-code check state, a CheckMarkingCodeStateEnum value fixed at
 * construction, so subscribers can react to the change.
 */
using ElriZa.Core.Enum;
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class AppStateChangeMessage : TinyMessageBase
    {
        public CheckMarkingCodeStateEnum State { get; }
        public AppStateChangeMessage(object sender, CheckMarkingCodeStateEnum state) : base(sender)
        {
            State = state;
        }
    }
}
