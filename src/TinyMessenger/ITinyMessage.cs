namespace TinyMessenger
{
	/// <summary>
	/// Tiny Messenger Message.
	/// </summary>
	public interface ITinyMessage
	{
		/// <summary>
		/// Gets or sets the sender.
		/// </summary>
		/// <value>
		/// The sender of the message, or null if not supported by the message implementation.
		/// </value>
		object Sender { get; }
	}
}
