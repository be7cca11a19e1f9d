/*
 * Turns a LayoutJustify into a CSS alignment keyword; Fill and any undefined value give null,
 * which callers test with IsNullOrEmpty to leave the property out.
 */
using Microsoft.AspNetCore.Components;

namespace Platform.Components;

internal static class CssExtensions {
    public static string ToCssString(this LayoutJustify justify) =>
        justify switch {
            LayoutJustify.Start => "start",
            LayoutJustify.Center => "center",
            LayoutJustify.End => "end",
            LayoutJustify.SpaceAround => "space-around",
            LayoutJustify.SpaceBetween => "space-between",
            LayoutJustify.SpaceEvenly => "space-evenly",
            _ => default,
        };
}
