/*
 * Adapts the PubSub library's Hub to the IPubSub interface. Publish calls are forwarded to the hub
 * taken from Hub.Default. Each Subscribe call returns a PubSubSubscription that holds the same
 * handler delegate, so it can later remove that handler.
 */
using TELTATRO.DocumentApprover.Core.Services;
using System;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class PubSub : IPubSub
    {
        private readonly Lazy<global::PubSub.Hub> _hub = new Lazy<global::PubSub.Hub>(global::PubSub.Hub.Default);
        private global::PubSub.Hub Hub => _hub.Value;

        public void Publish<T>(T data = default)
            => Hub.Publish(data);

        public async Task PublishAsync<T>(T data = default)
            => await Hub.PublishAsync(data);

        public IPubSubSubscription Subscribe<T>(Func<T, Task> handler)
        {
            Hub.Subscribe(handler);
            // The handle keeps the exact delegate instance that was subscribed, because the hub's
            // Unsubscribe needs that same delegate to find the handler.
            return new PubSubSubscription(Hub, handler);
        }

        public IPubSubSubscription Subscribe<T>(Action<T> handler)
        {
            Hub.Subscribe(handler);
            return new PubSubSubscription(Hub, handler);
        }
    }
}
