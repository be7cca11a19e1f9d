/*
 * Renders a CSS grid container div, turning its string parameters into grid-template, gap and
 * auto-placement declarations. Its own declarations come first and the base ones (Style, margin,
 * padding, width, height, z-index) follow. In an inline style a later declaration of the same
 * property takes precedence, so the base ones win any conflict. The constructor sets Width and
 * Height to 100%, and these stay unless the parameters supply other values.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Platform.Components.Abstract;

namespace Platform.Components;

public class Grid : PlatformPanelComponent
{

    public Grid()
    {
        Width = "100%";
        Height = "100%";
    }

    [Parameter] public string Rows { get; set; }
    [Parameter] public string Columns { get; set; }
    [Parameter] public string ColumnGap { get; set; }
    [Parameter] public string RowGap { get; set; }
    [Parameter] public string AutoGrow { get; set; }
    [Parameter] public bool AutoGrowHorizontal { get; set; }
    [Parameter] public LayoutJustify HorizontalAlign { get; set; }
    [Parameter] public LayoutJustify VerticalAlign { get; set; }

    protected override IEnumerable<string> GetStyles()
    {
        yield return "display:grid";
        yield return "position:relative";
        yield return "overflow:hidden";
        yield return "box-sizing:border-box";


        if (!string.IsNullOrEmpty(Rows))
            yield return "grid-template-rows:" + Rows;
        if (!string.IsNullOrEmpty(Columns))
            yield return "grid-template-columns:" + Columns;
        if (!string.IsNullOrEmpty(RowGap))
            yield return "grid-row-gap:" + RowGap;
        if (!string.IsNullOrEmpty(ColumnGap))
            yield return "grid-column-gap:" + ColumnGap;
        // With AutoGrowHorizontal set, extra items flow into new columns sized by AutoGrow;
        // otherwise AutoGrow sizes implicit rows. Example: AutoGrowHorizontal true and AutoGrow
        // "100px" give grid-auto-flow:column; grid-auto-columns:100px.
        if (AutoGrowHorizontal)
        {
            yield return "grid-auto-flow:column";
            if (!string.IsNullOrEmpty(AutoGrow))
                yield return "grid-auto-columns:" + AutoGrow;
        }
        else if (!string.IsNullOrEmpty(AutoGrow))
            yield return "grid-auto-rows:" + AutoGrow;

        // Fill maps to null, so no justify-content or align-items is written and the browser
        // defaults apply.
        var justify = HorizontalAlign.ToCssString();
        if (!string.IsNullOrEmpty(justify))
            yield return "justify-content:"+justify;

        var alignItems = VerticalAlign.ToCssString();
        if (!string.IsNullOrEmpty(alignItems))
            yield return "align-items:" + alignItems;


        foreach (var o in base.GetStyles())
            yield return o;

    }

}
