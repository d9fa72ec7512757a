/*
 * Holds a hub and the handler delegate registered on it. Unsubscribe removes that delegate from
 * the hub.
 */
using TELTATRO.DocumentApprover.Core.Services;
using System;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class PubSubSubscription : IPubSubSubscription
    {
        private readonly global::PubSub.Hub _hub;
        private readonly Delegate _handler;

        internal PubSubSubscription(global::PubSub.Hub hub, Delegate handler)
        {
            _hub = hub;
            _handler = handler;
        }

        public void Unsubscribe()
        {
            _hub.Unsubscribe(_handler);
        }
    }
}
