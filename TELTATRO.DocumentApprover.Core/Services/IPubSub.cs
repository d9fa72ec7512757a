/*
 * Typed publish/subscribe: sync or async handlers subscribe per message type, and each
 * subscription can later be unsubscribed.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IPubSub
{
    IPubSubSubscription Subscribe<T>(Func<T, Task> handler);
    IPubSubSubscription Subscribe<T>(Action<T> handler);
    void Publish<T>(T data = default!);
    Task PublishAsync<T>(T data = default!);
}

public interface IPubSubSubscription
{
    void Unsubscribe();
}
