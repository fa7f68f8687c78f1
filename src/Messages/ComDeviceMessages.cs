/*
 * Defines three messages for the serial device: received text, an error text and an availability
 * flag. Each value is set once in its constructor and read by subscribers of that type.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class ComDeviceRecievedMessage : TinyMessageBase
    {
        /// <summary>
        /// Holds the received text exactly as passed, without trimming or parsing.
        /// </summary>
        public string Recieved { get; }
        public ComDeviceRecievedMessage(object sender, string recived) : base(sender)
        {
            Recieved = recived;
        }
    }

    internal class ComDeviceErrorMessage : TinyMessageBase
    {
        public string Error { get; }
        public ComDeviceErrorMessage(object sender, string error) : base(sender)
        {
            Error = error;
        }
    }

    internal class ComDeviceAvaliabilityMessage : TinyMessageBase
    {
        public bool IsAvaliable { get; }
        public ComDeviceAvaliabilityMessage(object sender, bool isAvaliable) : base(sender)
        {
            IsAvaliable = isAvaliable;
        }
    }
}
