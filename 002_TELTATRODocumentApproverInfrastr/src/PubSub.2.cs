/*
 * Wraps the PubSub library's hub behind IPubSub so callers can publish typed messages and
 * subscribe handlers. Each subscription returns an object that can later remove its handler. Every
 * instance draws its hub from the library's default hub.
 */
using TELTATRO.DocumentApprover.Core.Services;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class PubSub : IPubSub
    {
        private readonly Lazy<global::PubSub.Hub> _hub = new Lazy<global::PubSub.Hub>(global::PubSub.Hub.Default);
        private global::PubSub.Hub Hub => _hub.Value;

        public void Publish<T>(T data = default)
        {
            Hub.Publish(data);
        }

        public async Task PublishAsync<T>(T data = default)
        {
            await Hub.PublishAsync(data);
        }

        public IPubSubSubscription Subscribe<T>(Func<T, Task> handler)
        {
            Hub.Subscribe(handler);
            // The subscription keeps this hub and the same handler delegate, so Unsubscribe
            // removes exactly the handler registered here.
            return new PubSubSubscription(Hub, handler);
        }

        public IPubSubSubscription Subscribe<T>(Action<T> handler)
        {
            Hub.Subscribe(handler);
            return new PubSubSubscription(Hub, handler);
        }
    }

    internal sealed class PubSubSubscription : IPubSubSubscription
    {
        private readonly global::PubSub.Hub? _hub;
        private readonly Delegate _handler;

        internal PubSubSubscription(global::PubSub.Hub? hub, Delegate handler)
        {
            this._hub = hub;
            this._handler = handler;
        }
        /// <summary>
        /// Removes only the handler stored at subscribe time; other handlers on the hub stay
        /// registered.
        /// </summary>
        public void Unsubscribe()
        {
            _hub.Unsubscribe(_handler);
        }
    }
}
