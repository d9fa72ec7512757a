/*
 * Stand-in for TELTATRO.CQRS.Core (the maker's event-sourcing library, not served by any registry):
 * domain events and commands, aggregates hydrated from an event stream, a message dispatcher that
 * runs command handlers and hands each event on to subscribers, and an in-memory event store.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.ReadModel;

namespace TELTATRO.CQRS.Core.Base
{
	public abstract class DomainEvent
	{
		public Guid ID { get; set; }
		public Guid AggregateID { get; set; }
		public DateTime Created { get; set; }
		public string? CreatedBy { get; set; }
	}

	public abstract class DomainCommand
	{
		public Guid ID { get; set; }
		public Guid AggregateID { get; set; }
		public string? CreatedBy { get; set; }
	}

	public abstract class Aggregate
	{
		public Guid AggregateID { get; set; }
	}

	public static class AggregateFactory
	{
		public static async Task<T> GetHydratedAggregate<T>(Guid id, string? tenantCode, IEventStore eventStore, IServiceProvider? serviceProvider, CancellationToken cancellationToken = default)
			where T : Aggregate, new()
			=> (await GetHydratedAggregateWithLastEvent<T>(id, tenantCode, eventStore, serviceProvider, cancellationToken)).aggregate;

		public static async Task<(T aggregate, DomainEvent? lastEvent)> GetHydratedAggregateWithLastEvent<T>(Guid id, string? tenantCode, IEventStore eventStore, IServiceProvider? serviceProvider, CancellationToken cancellationToken = default)
			where T : Aggregate, new()
		{
			var aggregate = new T();
			return (aggregate, await Hydrate(aggregate, id, tenantCode, eventStore, cancellationToken));
		}

		/// <summary>
		/// Replays the stream onto the aggregate and gives back its last event.
		/// </summary>
		internal static async Task<DomainEvent?> Hydrate(Aggregate aggregate, Guid id, string? tenantCode, IEventStore eventStore, CancellationToken cancellationToken)
		{
			DomainEvent? lastEvent = null;
			foreach (var e in await eventStore.GetEvents(id, tenantCode, cancellationToken))
			{
				ApplyEvent(aggregate, e);
				lastEvent = e;
			}
			return lastEvent;
		}

		/// <summary>
		/// Calls the aggregate's IApplyEvent of the event's runtime type; an event with no Apply is skipped.
		/// </summary>
		internal static void ApplyEvent(Aggregate aggregate, DomainEvent e)
		{
			aggregate.AggregateID = e.AggregateID;
			var applier = typeof(IApplyEvent<>).MakeGenericType(e.GetType());
			if (applier.IsInstanceOfType(aggregate))
			{
				Invoke(applier.GetMethod(nameof(IApplyEvent<DomainEvent>.Apply))!, aggregate, e);
			}
		}

		internal static object? Invoke(MethodInfo method, object target, params object?[] args)
		{
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}
	}
}

namespace TELTATRO.CQRS.Core.CQRS
{
	using TELTATRO.CQRS.Core.Base;

	public interface IHandleCommand<in T> where T : DomainCommand
	{
		IEnumerable<DomainEvent> Handle(T c);
	}

	public interface IApplyEvent<in T> where T : DomainEvent
	{
		void Apply(T e);
	}

	public interface IMessageDispatcher
	{
		void ScanInstanceForCommandHandlers(object instance);
		Task SendCommand(DomainCommand command, string? tenantCode, CancellationToken cancellationToken = default);
	}

	public class MessageDispatcher : IMessageDispatcher
	{
		private readonly IEventStore _eventStore;
		private readonly ConcurrentDictionary<Type, Type> _aggregateTypesByCommand = new();
		private readonly ConcurrentBag<(Type eventType, Type handlerType, IServiceProvider provider)> _eventHandlers = new();

		public MessageDispatcher(IEventStore eventStore)
		{
			_eventStore = eventStore;
		}

		public void ScanInstanceForCommandHandlers(object instance)
		{
			foreach (var handler in instance.GetType().GetInterfaces().Where(q => q.IsGenericType && q.GetGenericTypeDefinition() == typeof(IHandleCommand<>)))
			{
				_aggregateTypesByCommand[handler.GetGenericArguments()[0]] = instance.GetType();
			}
		}

		public void ScanAssemblyForEventHandlers(Assembly assembly, IServiceProvider serviceProvider)
		{
			foreach (var type in assembly.GetTypes().Where(q => q.IsClass && !q.IsAbstract))
			{
				foreach (var subscriber in type.GetInterfaces().Where(q => q.IsGenericType && q.GetGenericTypeDefinition() == typeof(ISubscribeToAsync<>)))
				{
					_eventHandlers.Add((subscriber.GetGenericArguments()[0], type, serviceProvider));
				}
			}
		}

		public async Task SendCommand(DomainCommand command, string? tenantCode, CancellationToken cancellationToken = default)
		{
			if (!_aggregateTypesByCommand.TryGetValue(command.GetType(), out var aggregateType))
			{
				throw new InvalidOperationException($"No handler was scanned for {command.GetType().Name}.");
			}

			var hydrated = (Aggregate)Activator.CreateInstance(aggregateType)!;
			await AggregateFactory.Hydrate(hydrated, command.AggregateID, tenantCode, _eventStore, cancellationToken);
			if (hydrated.AggregateID == Guid.Empty)
			{
				hydrated.AggregateID = command.AggregateID;
			}

			var handle = typeof(IHandleCommand<>).MakeGenericType(command.GetType()).GetMethod("Handle")!;
			var events = (IEnumerable<DomainEvent>)AggregateFactory.Invoke(handle, hydrated, command)!;
			foreach (var e in events)
			{
				await _eventStore.AppendEvent(e, tenantCode, cancellationToken);
				AggregateFactory.ApplyEvent(hydrated, e);
				foreach (var (eventType, handlerType, provider) in _eventHandlers.Where(q => q.eventType.IsInstanceOfType(e)))
				{
					var handler = ActivatorUtilities.CreateInstance(provider, handlerType);
					var apply = typeof(ISubscribeToAsync<>).MakeGenericType(eventType).GetMethod("Apply")!;
					await (Task)AggregateFactory.Invoke(apply, handler, e, tenantCode)!;
				}
			}
		}
	}
}

namespace TELTATRO.CQRS.Core.ReadModel
{
	public interface ISubscribeToAsync<in T>
	{
		Task Apply(T e, string? tenantCode);
	}
}

namespace TELTATRO.CQRS.Core.EventStore
{
	using TELTATRO.CQRS.Core.Base;

	public interface IEventStore
	{
		Task<bool> AggregateStreamExists<T>(Guid aggregateID, string? tenantCode, CancellationToken cancellationToken = default) where T : Aggregate;
		Task AppendEvent(DomainEvent e, string? tenantCode, CancellationToken cancellationToken = default);
		Task<IReadOnlyList<DomainEvent>> GetEvents(Guid aggregateID, string? tenantCode, CancellationToken cancellationToken = default);
	}

	/// <summary>
	/// Keeps every stream in memory, per tenant code and aggregate ID, in the order appended.
	/// </summary>
	public class InMemoryEventStore : IEventStore
	{
		private readonly ConcurrentDictionary<(string, Guid), List<DomainEvent>> _streams = new();

		private List<DomainEvent> Stream(Guid aggregateID, string? tenantCode) => _streams.GetOrAdd((tenantCode ?? "", aggregateID), _ => new List<DomainEvent>());

		public Task<bool> AggregateStreamExists<T>(Guid aggregateID, string? tenantCode, CancellationToken cancellationToken = default) where T : Aggregate
			=> Task.FromResult(_streams.TryGetValue((tenantCode ?? "", aggregateID), out var stream) && stream.Count > 0);

		public Task AppendEvent(DomainEvent e, string? tenantCode, CancellationToken cancellationToken = default)
		{
			var stream = Stream(e.AggregateID, tenantCode);
			lock (stream)
			{
				stream.Add(e);
			}
			return Task.CompletedTask;
		}

		public Task<IReadOnlyList<DomainEvent>> GetEvents(Guid aggregateID, string? tenantCode, CancellationToken cancellationToken = default)
		{
			var stream = Stream(aggregateID, tenantCode);
			lock (stream)
			{
				return Task.FromResult<IReadOnlyList<DomainEvent>>(stream.ToList());
			}
		}
	}
}

namespace TELTATRO.CQRS.Core.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class FileAttachmentAttribute : Attribute
	{
		public FileAttachmentAttribute(string nameProperty, string urlProperty, string contentTypeProperty)
		{
		}
	}
}
