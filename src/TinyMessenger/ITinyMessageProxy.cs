namespace TinyMessenger
{
	/// <summary>
	/// Tiny Messenger message proxy.
	/// </summary>
	public interface ITinyMessageProxy
	{
		/// <summary>
		/// Deliver message to the specified subscription.
		/// </summary>
		/// <param name="message">Message to deliver.</param>
		/// <param name="subscription">Message subscription.</param>
		void Deliver(ITinyMessage message, ITinyMessageSubscription subscription);
	}
}
