// Stand-in for the TinyMessenger library: the hub that delivers each published message at once, on
// the publisher's thread, to every subscription for the message's type.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TinyMessenger
{
	/// <summary>
	/// Messenger hub. Subscriptions are held by strong reference; subscribing, unsubscribing and
	/// publishing may happen on any thread. An exception thrown by one subscriber is not passed on
	/// to the publisher and does not stop delivery to the others.
	/// </summary>
	public sealed class TinyMessengerHub
	{
		private readonly object subscriptionsLock = new object();
		private readonly List<ITinyMessageSubscription> subscriptions = new List<ITinyMessageSubscription>();
		private readonly ITinyMessageProxy proxy = new DefaultTinyMessageProxy();

		/// <summary>
		/// Subscribe to a message type; the action runs for every message of that type.
		/// </summary>
		/// <typeparam name="TMessage">Type of message</typeparam>
		/// <param name="deliveryAction">Action to invoke when a message is delivered</param>
		/// <returns>Token for unsubscribing</returns>
		public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
		{
			if (deliveryAction == null)
				throw new ArgumentNullException(nameof(deliveryAction));

			var subscription = new TinyMessageSubscription<TMessage>(new TinyMessageSubscriptionToken(), deliveryAction);

			lock (subscriptionsLock)
			{
				subscriptions.Add(subscription);
			}

			return subscription.SubscriptionToken;
		}

		/// <summary>
		/// Unsubscribe from a message type; a token that is null or already removed is ignored.
		/// </summary>
		/// <typeparam name="TMessage">Type of message</typeparam>
		/// <param name="subscriptionToken">Token returned by Subscribe</param>
		public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage
		{
			lock (subscriptionsLock)
			{
				subscriptions.RemoveAll(subscription => subscription is TinyMessageSubscription<TMessage> && subscription.SubscriptionToken == subscriptionToken);
			}
		}

		/// <summary>
		/// Publish a message to every subscriber of its type.
		/// </summary>
		/// <typeparam name="TMessage">Type of message</typeparam>
		/// <param name="message">Message to deliver</param>
		public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			List<ITinyMessageSubscription> receivers;
			lock (subscriptionsLock)
			{
				receivers = subscriptions.Where(subscription => subscription.ShouldAttemptDelivery(message)).ToList();
			}

			foreach (var subscription in receivers)
			{
				try
				{
					proxy.Deliver(message, subscription);
				}
				catch (Exception ex)
				{
					Trace.TraceError("TinyMessenger: subscriber of {0} failed: {1}", message.GetType().Name, ex);
				}
			}
		}

		/// <summary>
		/// Subscription to one message type with a strong reference to its action.
		/// </summary>
		private sealed class TinyMessageSubscription<TMessage> : ITinyMessageSubscription where TMessage : class, ITinyMessage
		{
			private readonly Action<TMessage> deliveryAction;

			public TinyMessageSubscription(TinyMessageSubscriptionToken subscriptionToken, Action<TMessage> deliveryAction)
			{
				SubscriptionToken = subscriptionToken;
				this.deliveryAction = deliveryAction;
			}

			public TinyMessageSubscriptionToken SubscriptionToken { get; }

			public bool ShouldAttemptDelivery(ITinyMessage message)
			{
				return message is TMessage;
			}

			public void Deliver(ITinyMessage message)
			{
				deliveryAction((TMessage)message);
			}
		}

		/// <summary>
		/// Proxy that delivers straight to the subscription.
		/// </summary>
		private sealed class DefaultTinyMessageProxy : ITinyMessageProxy
		{
			public void Deliver(ITinyMessage message, ITinyMessageSubscription subscription)
			{
				subscription.Deliver(message);
			}
		}
	}
}
