/*
 * Stand-in for the PubSub package's Hub (not served by the registry here): in-process publish and
 * subscribe. A handler gets every published object whose runtime type fits its type argument.
 */
namespace PubSub;

public class Hub
{
	private static readonly Hub _default = new();
	private readonly List<(Type Type, Delegate Handler)> _handlers = new();

	public static Hub Default() => _default;

	public void Subscribe<T>(Action<T> handler) => Add(typeof(T), handler);

	public void Subscribe<T>(Func<T, Task> handler) => Add(typeof(T), handler);

	public void Unsubscribe(Delegate handler)
	{
		lock (_handlers)
		{
			_handlers.RemoveAll(q => q.Handler == handler);
		}
	}

	/// <summary>
	/// Runs synchronous handlers in place and starts asynchronous ones without waiting for them.
	/// </summary>
	public void Publish<T>(T data)
	{
		foreach (var task in Invoke(data))
		{
			_ = task;
		}
	}

	public Task PublishAsync<T>(T data) => Task.WhenAll(Invoke(data));

	private void Add(Type type, Delegate handler)
	{
		lock (_handlers)
		{
			_handlers.Add((type, handler));
		}
	}

	private List<Task> Invoke(object? data)
	{
		List<Delegate> handlers;
		lock (_handlers)
		{
			handlers = _handlers.Where(q => q.Type.IsInstanceOfType(data)).Select(q => q.Handler).ToList();
		}
		return handlers.Select(q => q.DynamicInvoke(data) as Task ?? Task.CompletedTask).ToList();
	}
}
