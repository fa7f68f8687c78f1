// Stand-in for the TinyMessenger library, which no package registry serves as a library: the
// message base class that every message of the program derives from.
namespace TinyMessenger
{
	/// <summary>
	/// Base class for messages that carry their sender.
	/// </summary>
	public abstract class TinyMessageBase : ITinyMessage
	{
		/// <summary>
		/// Initializes a new instance of the TinyMessageBase class.
		/// </summary>
		/// <param name="sender">Message sender (usually "this").</param>
		protected TinyMessageBase(object sender)
		{
			Sender = sender;
		}

		/// <summary>
		/// The sender of the message.
		/// </summary>
		public object Sender { get; }
	}
}
