// Stand-in for the TinyMessenger library: the token that names one subscription.
namespace TinyMessenger
{
	/// <summary>
	/// Represents an active subscription to a message; pass it to Unsubscribe to end it.
	/// </summary>
	public sealed class TinyMessageSubscriptionToken
	{
	}
}
