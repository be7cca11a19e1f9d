/*
 * Base for components that render as a single div carrying the style and class attributes computed
 * by PlatformComponent, with their child content inside.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Platform.Components.Abstract {
    public abstract class PlatformPanelComponent : PlatformComponent {
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder) {
            // When Visible is false nothing is emitted, so neither the div nor the child content
            // is rendered.
            if (Visible)  {
                __builder.OpenElement(0, "div");
                __builder.AddMultipleAttributes(1, Attributes);
                if (ChildContent != null) {
                    __builder.AddContent(2, ChildContent);
                }

                __builder.CloseElement();
            }
        }
    }
}
