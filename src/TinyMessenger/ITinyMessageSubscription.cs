namespace TinyMessenger
{
	/// <summary>
	/// Tiny Messenger Message subscription.
	/// </summary>
	public interface ITinyMessageSubscription
	{
		/// <summary>
		/// Gets the subscription token.
		/// </summary>
		/// <value>
		/// Unique Token.
		/// </value>
		TinyMessageSubscriptionToken SubscriptionToken { get; }

		/// <summary>
		/// Determines whether or not this subscription should attempt delivery for the specified message.
		/// </summary>
		/// <param name="message">
		/// Message to potentially deliver.
		/// </param>
		/// <returns>
		/// True if Deliver should be called; False otherwise.
		/// </returns>
		bool ShouldAttemptDelivery(ITinyMessage message);

		/// <summary>
		/// Deliver the specified message to this subscriber.
		/// </summary>
		/// <param name="message">Message to deliver.</param>
		void Deliver(ITinyMessage message);
	}
}
