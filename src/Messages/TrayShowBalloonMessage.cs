/*
 * Carries the text for a tray balloon notification in a public field that receivers can reassign.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class TrayShowBalloonMessage : TinyMessageBase
    {
        public string BalloonMessage;

        public TrayShowBalloonMessage(object sender, string message) : base(sender)
        {
            BalloonMessage = message;
        }
    }
}
