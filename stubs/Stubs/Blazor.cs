/*
 * Stand-ins for three libraries no registry here serves: Blazored.SessionStorage (over the
 * browser's sessionStorage, values as JSON), the maker's TELTATRO.EventSourcing.UI.Components
 * (an aggregate's event timeline) and TELTATRO.Blicks.Contracts (what a plug-in hands its shell).
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;

namespace Blazored.SessionStorage
{
	/// <summary>
	/// Only three members are declared here, while Blazored.SessionStorage's interface also has
	/// removal, clearing, key and length lookups and the Changing and Changed events.
	/// </summary>
	public interface ISessionStorageService
	{
		ValueTask<bool> ContainKeyAsync(string key, CancellationToken cancellationToken = default);
		ValueTask<T?> GetItemAsync<T>(string key, CancellationToken cancellationToken = default);
		ValueTask SetItemAsync<T>(string key, T data, CancellationToken cancellationToken = default);
	}

	public sealed class SessionStorageService : ISessionStorageService
	{
		private readonly IJSRuntime _js;

		public SessionStorageService(IJSRuntime js)
		{
			_js = js;
		}

		public async ValueTask<bool> ContainKeyAsync(string key, CancellationToken cancellationToken = default)
			=> await _js.InvokeAsync<string?>("sessionStorage.getItem", cancellationToken, key) != null;

		public async ValueTask<T?> GetItemAsync<T>(string key, CancellationToken cancellationToken = default)
		{
			var json = await _js.InvokeAsync<string?>("sessionStorage.getItem", cancellationToken, key);
			// Stored text that is not valid JSON throws here, whereas Blazored returns that text
			// unchanged when T is string.
			return json == null ? default : JsonSerializer.Deserialize<T>(json);
		}

		/// <summary>
		/// No change events are raised and the key is not checked, whereas Blazored raises Changing
		/// and Changed and rejects a null or empty key.
		/// </summary>
		public async ValueTask SetItemAsync<T>(string key, T data, CancellationToken cancellationToken = default)
			=> await _js.InvokeVoidAsync("sessionStorage.setItem", cancellationToken, key, JsonSerializer.Serialize(data));
	}
}

namespace TELTATRO.EventSourcing.UI.Components.EventViews
{
	/// <summary>
	/// Lists the aggregate's events of the given types: time, type and who made it, with the event
	/// as JSON in debug mode.
	/// </summary>
	public class DomainEventsTimeline<TAggregate> : ComponentBase where TAggregate : Aggregate
	{
		private IReadOnlyList<DomainEvent> _events = Array.Empty<DomainEvent>();

		[Parameter] public bool IsDebugMode { get; set; }
		[Parameter] public string? TenantCode { get; set; }
		[Parameter] public Guid AggregateID { get; set; }
		[Parameter] public bool CanDeleteEvents { get; set; }
		[Parameter] public Type[]? OnlyTheseEventTypes { get; set; }
		[Parameter] public IEventStore EventStore { get; set; } = null!;

		protected override Task OnParametersSetAsync() => RefreshEvents();

		public async Task RefreshEvents(CancellationToken cancellationToken = default)
		{
			var events = await EventStore.GetEvents(AggregateID, TenantCode, cancellationToken);
			_events = events.Where(q => OnlyTheseEventTypes == null || OnlyTheseEventTypes.Contains(q.GetType())).ToList();
			await InvokeAsync(StateHasChanged);
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "ul");
			builder.AddAttribute(1, "class", "list-group domain-events-timeline");
			foreach (var e in _events)
			{
				builder.OpenElement(2, "li");
				builder.AddAttribute(3, "class", "list-group-item");
				builder.AddContent(4, $"{e.Created:yyyy-MM-dd HH:mm:ss} UTC — {e.GetType().Name} — {e.CreatedBy}");
				if (IsDebugMode)
				{
					builder.OpenElement(5, "pre");
					builder.AddContent(6, JsonSerializer.Serialize(e, e.GetType()));
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			if (_events.Count == 0)
			{
				builder.AddMarkupContent(7, "<li class=\"list-group-item\">No events.</li>");
			}
			builder.CloseElement();
		}
	}
}

namespace TELTATRO.Blicks.Contracts
{
	public interface IBlick
	{
		string Name { get; }
		string Version { get; }
		string Group { get; }
		void ConfigureServices(IServiceCollection services);
		IEnumerable<BlickNavItem> GetNavItems();
		IEnumerable<BlickWidget> GetWidgets();
	}

	public sealed record BlickNavItem(string Title, string? Path, string Icon, IEnumerable<BlickNavItem>? Children = null);

	public sealed record BlickWidget(string Title, Type ComponentType);
}
