/*
 * Stand-in for Syncfusion.Blazor (a paid package the registry here does not serve): the service
 * registration and the components this project renders, as plain HTML. The dialog is a modal panel,
 * the confirm dialog is the browser's own confirm, and the PDF viewer shows the document in the
 * browser's own PDF viewer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Syncfusion.Blazor
{
	public static class SyncfusionBlazorServiceCollectionExtensions
	{
		/// <summary>
		/// In this stub AddSyncfusionBlazor registers nothing and returns the collection as given,
		/// whereas Syncfusion's own extension adds the library's services to the container.
		/// </summary>
		public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
	}
}

namespace Syncfusion.Blazor.Popups
{
	public sealed class DialogButtonOptions
	{
		public string? Content { get; set; }
	}

	public sealed class DialogOptions
	{
		public DialogButtonOptions? PrimaryButtonOptions { get; set; }
		public DialogButtonOptions? CancelButtonOptions { get; set; }
	}

	public class SfDialogService
	{
		private readonly IJSRuntime _js;

		public SfDialogService(IJSRuntime js)
		{
			_js = js;
		}

		/// <summary>
		/// Asks through the browser's confirm box: OK is the primary button, Cancel the other.
		/// </summary>
		public async Task<bool> ConfirmAsync(string content, string title, DialogOptions? dialogOptions = null)
			=> await _js.InvokeAsync<bool>("confirm", $"{title}\n\n{content}");
	}

	public sealed class BeforeOpenEventArgs
	{
		public string? MaxHeight { get; set; }
	}

	public class SfDialog : ComponentBase
	{
		private bool? _lastVisibleParameter;
		private bool _visible;
		private string? _maxHeight;

		[Parameter] public bool IsModal { get; set; }
		[Parameter] public bool Visible { get; set; }
		[Parameter] public bool ShowCloseIcon { get; set; }
		[Parameter] public string? Width { get; set; }
		[Parameter] public string? Header { get; set; }
		[Parameter] public RenderFragment? ChildContent { get; set; }

		internal EventCallback<BeforeOpenEventArgs> OnOpen { get; set; }

		/// <summary>
		/// Visible acts only when its value changes, so a parent's re-render leaves an open dialog open.
		/// </summary>
		protected override void OnParametersSet()
		{
			if (_lastVisibleParameter != Visible)
			{
				_lastVisibleParameter = Visible;
				_visible = Visible;
			}
		}

		public async Task ShowAsync()
		{
			var args = new BeforeOpenEventArgs();
			await OnOpen.InvokeAsync(args);
			_maxHeight = args.MaxHeight;
			_visible = true;
			await InvokeAsync(StateHasChanged);
		}

		public async Task HideAsync()
		{
			_visible = false;
			await InvokeAsync(StateHasChanged);
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "e-dialog-container");
			builder.AddAttribute(2, "style", _visible
				? $"display:block;position:fixed;inset:0;z-index:1050;{(IsModal ? "background:rgba(0,0,0,.4);" : "")}"
				: "display:none");
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "e-dialog bg-white border rounded p-2");
			builder.AddAttribute(5, "role", "dialog");
			builder.AddAttribute(6, "style", $"margin:10vh auto;overflow:auto;width:{Width}px;max-width:95vw;max-height:{_maxHeight ?? "90vh"}");
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "e-dlg-header d-flex justify-content-between");
			builder.AddContent(9, Header);
			if (ShowCloseIcon)
			{
				builder.OpenElement(10, "button");
				builder.AddAttribute(11, "type", "button");
				builder.AddAttribute(12, "class", "btn-close");
				builder.AddAttribute(13, "aria-label", "Close");
				builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.OpenComponent<CascadingValue<SfDialog>>(15);
			builder.AddComponentParameter(16, "Value", this);
			builder.AddComponentParameter(17, "IsFixed", true);
			builder.AddComponentParameter(18, "ChildContent", ChildContent);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
		}
	}

	public class DialogEvents : ComponentBase
	{
		[CascadingParameter] public SfDialog? Dialog { get; set; }
		[Parameter] public EventCallback<BeforeOpenEventArgs> OnOpen { get; set; }

		protected override void OnParametersSet()
		{
			if (Dialog != null)
			{
				Dialog.OnOpen = OnOpen;
			}
		}
	}

	public class DialogTemplates : ComponentBase
	{
		[Parameter] public RenderFragment? Content { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, Content);
	}
}

namespace Syncfusion.Blazor.Spinner
{
	public class SfSpinner : ComponentBase
	{
		[Parameter] public string? Size { get; set; }
		[Parameter] public bool Visible { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (Visible)
			{
				builder.OpenElement(0, "span");
				builder.AddAttribute(1, "class", "spinner-border");
				builder.AddAttribute(2, "role", "status");
				builder.AddAttribute(3, "style", $"width:{Size}px;height:{Size}px");
				builder.CloseElement();
			}
		}
	}
}

namespace Syncfusion.Blazor.Buttons
{
	public class SfCheckBox<TChecked> : ComponentBase
	{
		[Parameter] public TChecked Checked { get; set; } = default!;
		[Parameter] public EventCallback<TChecked> CheckedChanged { get; set; }
		[Parameter] public System.Linq.Expressions.Expression<Func<TChecked>>? CheckedExpression { get; set; }
		[Parameter] public RenderFragment? ChildContent { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "label");
			builder.AddAttribute(1, "class", "e-checkbox-wrapper");
			builder.OpenElement(2, "input");
			builder.AddAttribute(3, "type", "checkbox");
			builder.AddAttribute(4, "class", "form-check-input me-2");
			builder.AddAttribute(5, "checked", Equals(Checked, true));
			builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
				e => CheckedChanged.InvokeAsync((TChecked)(object)(e.Value is true || e.Value as string == "true" || e.Value as string == "on"))));
			builder.CloseElement();
			builder.AddContent(7, ChildContent);
			builder.CloseElement();
		}
	}
}

namespace Syncfusion.Blazor.Navigations
{
	public enum ItemAlign
	{
		Left,
		Center,
		Right
	}

	public class ClickEventArgs : EventArgs
	{
	}

	public class SfToolbar : ComponentBase
	{
		[Parameter] public RenderFragment? ChildContent { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "e-toolbar d-flex justify-content-end gap-2 my-1");
			builder.AddAttribute(2, "role", "toolbar");
			builder.AddContent(3, ChildContent);
			builder.CloseElement();
		}
	}

	public class ToolbarItems : ComponentBase
	{
		[Parameter] public RenderFragment? ChildContent { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
	}

	public class ToolbarItem : ComponentBase
	{
		[Parameter] public string? PrefixIcon { get; set; }
		[Parameter] public string? Text { get; set; }
		[Parameter] public string? TooltipText { get; set; }
		[Parameter] public string? Id { get; set; }
		[Parameter] public ItemAlign Align { get; set; }
		[Parameter] public EventCallback<ClickEventArgs> OnClick { get; set; }
		[Parameter] public RenderFragment? Template { get; set; }

		/// <summary>
		/// PrefixIcon and Align are not rendered in this stub; Syncfusion's toolbar shows the
		/// prefix icon and places the item left, centre or right according to Align.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "button");
			builder.AddAttribute(1, "type", "button");
			builder.AddAttribute(2, "id", Id);
			builder.AddAttribute(3, "title", TooltipText);
			builder.AddAttribute(4, "class", "btn btn-outline-secondary btn-sm");
			builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClick.InvokeAsync(new ClickEventArgs())));
			if (Template != null)
			{
				builder.AddContent(6, Template);
			}
			else
			{
				builder.AddContent(7, Text);
			}
			builder.CloseElement();
		}
	}
}

namespace Syncfusion.Blazor.SfPdfViewer
{
	/// <summary>
	/// The Enable parameters are ignored in this stub, which shows DocumentPath in an iframe;
	/// Syncfusion's viewer draws its own toolbar, navigation, annotation and bookmark panels and
	/// switches them with these parameters.
	/// </summary>
	public class SfPdfViewer2 : ComponentBase
	{
		[Inject] private IJSRuntime JS { get; set; } = null!;

		[Parameter] public string? Height { get; set; }
		[Parameter] public string? Width { get; set; }
		[Parameter] public bool EnableToolbar { get; set; }
		[Parameter] public bool EnableAnnotation { get; set; }
		[Parameter] public bool EnableBookmarkPanel { get; set; }
		[Parameter] public bool EnableAnnotationToolbar { get; set; }
		[Parameter] public bool EnableNavigationToolbar { get; set; }
		[Parameter] public string? DocumentPath { get; set; }

		/// <summary>
		/// Opens the browser's print dialog.
		/// </summary>
		public async Task PrintAsync() => await JS.InvokeVoidAsync("print");

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "iframe");
			builder.AddAttribute(1, "class", "e-pdfviewer");
			builder.AddAttribute(2, "title", "PDF document");
			builder.AddAttribute(3, "src", DocumentPath);
			builder.AddAttribute(4, "style", $"height:{Height};width:{Width};border:1px solid #ccc");
			builder.CloseElement();
		}
	}
}
