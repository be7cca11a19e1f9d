/*
 * Renders an outer flex div that aligns its content through justify-content and align-items.
 * Inside it sits an absolutely positioned div that holds the child content. OnParametersSet first
 * lets the base fill Attributes from GetStyles, then fills ContentAttributes from
 * GetContentStyles, and BuildRenderTree spreads both onto the two divs.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Platform.Components;

public class Panel : PlatformComponent {

    public Panel() {
        Width  = "100%";
        Height = "100%";
    }

    protected Dictionary<string, object> ContentAttributes = new Dictionary<string, object>();
    [Parameter] public LayoutJustify HorizontalAlign { get; set; }
    [Parameter] public LayoutJustify VerticalAlign { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }


    protected override void OnParametersSet() {
        base.OnParametersSet();
        // GetContentStyles as written here always yields its four fixed declarations, so the style
        // is never empty and is always written.
        var style = string.Join("; ", GetContentStyles());
        ContentAttributes.Clear();

        if (!string.IsNullOrEmpty(style))
            ContentAttributes["style"] = style;
        else
            ContentAttributes.Remove("style");
    }

    protected override IEnumerable<string> GetStyles() {
        yield return "display:flex";
        yield return "position:relative";
        yield return "overflow:hidden";
        yield return "box-sizing:border-box";

        var justify = HorizontalAlign.ToCssString();
        if (!string.IsNullOrEmpty(justify))
            yield return "justify-content:" + justify;

        var alignItems = VerticalAlign.ToCssString();
        if (!string.IsNullOrEmpty(alignItems))
            yield return "align-items:" + alignItems;

        foreach (var o in base.GetStyles())
            yield return o;
    }


    protected virtual IEnumerable<string> GetContentStyles() {
        yield return "display:block";
        yield return "position:absolute";
        yield return "overflow:hidden";
        yield return "box-sizing:border-box";


        // Fill is the zero default. With Fill horizontally the inner div gets width:100%, and with
        // Fill vertically it gets height:100%, so it stretches across the outer relatively
        // positioned div. Any other alignment leaves that size to the content.
        if (HorizontalAlign == default)
            yield return "width:100%";
        if (VerticalAlign == default)
            yield return "height:100%";
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, Attributes);
        __builder.OpenElement(2, "div");
        __builder.AddMultipleAttributes(3, ContentAttributes);
        if (ChildContent != null) {
            __builder.AddContent(4, ChildContent);
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    }
