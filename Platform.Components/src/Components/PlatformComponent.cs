/*
 * Base for the layout components: each time parameters are set, it rebuilds the style and class
 * attributes in the Attributes dictionary, which subclasses spread onto their root element.
 * Subclasses override GetStyles and GetClasses and usually append the base sequence after their
 * own declarations, so the base declarations come last.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace Platform.Components;

public abstract class PlatformComponent : ComponentBase
{
    protected Dictionary<string, object> Attributes = new Dictionary<string, object>();
    [Parameter] public string Class { get; set; }
    [Parameter] public string Style { get; set; }
    [Parameter] public string Margin { get; set; }
    [Parameter] public string Padding { get; set; }
    [Parameter] public string Width { get; set; }
    [Parameter] public string Height { get; set; }
    [Parameter] public int? ZIndex { get; set; }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // An empty result removes the key instead of leaving a stale value from an earlier render,
        // so the element renders without the attribute.
        var style = GetElementStyle();
        if (!string.IsNullOrEmpty(style))
            Attributes["style"] = style;
        else
            Attributes.Remove("style");

        var cls = GetElementClass();
        if (!string.IsNullOrEmpty(cls))
            Attributes["class"] = cls;
        else
            Attributes.Remove("class");
    }

    protected virtual IEnumerable<string> GetStyles()
    {
        if (!string.IsNullOrEmpty(Style))
            yield return Style;
        if (!string.IsNullOrEmpty(Margin))
            yield return "margin:"+Margin;
        if (!string.IsNullOrEmpty(Padding))
            yield return "padding:"+Padding;
        if (!string.IsNullOrEmpty(Width))
            yield return "width:" + Width;
        if (!string.IsNullOrEmpty(Height))
            yield return "height:" + Height;
        if (ZIndex.HasValue)
            yield return $"z-index:{ZIndex}";
    }

    protected virtual IEnumerable<string> GetClasses()
    {
        if (!String.IsNullOrEmpty(Class))
            yield return Class;
    }

    /// <summary>
    /// Declarations are joined with "; " and then spaces and semicolons are trimmed from both ends
    /// only. For example, Margin "4px" and ZIndex 2 give margin:4px; z-index:2.
    /// </summary>
    protected string GetElementStyle() => string.Join("; ", GetStyles()).Trim(' ', ';');

    protected string GetElementClass() => string.Join(" ", GetClasses()).Trim(' ');
}
