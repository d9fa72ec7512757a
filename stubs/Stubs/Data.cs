/*
 * Stand-in for TELTATRO.Data.Core (the maker's data library, not served by any registry): the
 * persistable entity base, the explicit-key marker, an entity repository kept in memory, and the
 * object-to-dictionary converter.
 */
using System.Collections.Concurrent;

namespace TELTATRO.Data.Core
{
	public abstract class PersistableEntity
	{
		public virtual Guid _id { get; set; }
		public virtual string FriendlyID => FriendlyIDFunc();
		protected virtual Func<string> FriendlyIDFunc => () => _id.ToString();
	}
}

namespace TELTATRO.Data.Core.DapperContrib
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ExplicitKeyAttribute : Attribute
	{
	}
}

namespace TELTATRO.Data.Core.Repositories
{
	public interface IEntityRepository<T, TKey>
	{
		Task Upsert(T entity);
		Task<T?> GetByID(TKey id);

		/// <summary>
		/// The entities whose property equals the given value and whose date property lies between the two dates.
		/// </summary>
		Task<IEnumerable<T>> GetBy(Tuple<string, object> propertyEquals, DateTime from, DateTime to, string dateProperty);
	}

	public class InMemoryEntityRepository<T> : IEntityRepository<T, Guid> where T : PersistableEntity
	{
		private readonly ConcurrentDictionary<Guid, T> _entities = new();

		public Task Upsert(T entity)
		{
			_entities[entity._id] = entity;
			return Task.CompletedTask;
		}

		public Task<T?> GetByID(Guid id) => Task.FromResult(_entities.TryGetValue(id, out var entity) ? entity : null);

		public Task<IEnumerable<T>> GetBy(Tuple<string, object> propertyEquals, DateTime from, DateTime to, string dateProperty)
		{
			var property = typeof(T).GetProperty(propertyEquals.Item1)!;
			var date = typeof(T).GetProperty(dateProperty)!;
			return Task.FromResult<IEnumerable<T>>(_entities.Values
				.Where(q => Equals(property.GetValue(q), propertyEquals.Item2))
				.Where(q => date.GetValue(q) is DateTime d && d >= from && d <= to)
				.ToList());
		}
	}
}

namespace TELTATRO.Data.Core.Dictionaries
{
	public static class ObjectToDictionaryConverters
	{
		/// <summary>
		/// The object's public readable properties by name; nulls are kept only when asked.
		/// </summary>
		public static Dictionary<string, object?> ToDictionary(object source, bool includeNulls)
			=> source.GetType().GetProperties()
				.Where(q => q.CanRead && q.GetIndexParameters().Length == 0)
				.Select(q => (q.Name, Value: q.GetValue(source)))
				.Where(q => includeNulls || q.Value != null)
				.ToDictionary(q => q.Name, q => q.Value);
	}
}
