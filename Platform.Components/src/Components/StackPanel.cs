/*
 * Renders a flexbox div whose direction, wrapping and gap come from the layout enums and a gap
 * string, followed by the base styles. Orientation and Wrap default to their zero members, so an
 * unset StackPanel emits flex-direction:row and flex-wrap:nowrap.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Platform.Components.Abstract;

namespace Platform.Components;

public class StackPanel : PlatformPanelComponent {
    [Parameter] public LayoutOrientation Orientation { get; set; }
    [Parameter] public bool ReverseOrientation { get; set; }
    [Parameter] public Wrap Wrap { get; set; }
    [Parameter] public string Gap { get; set; }

    protected override IEnumerable<string> GetStyles() {
        yield return "display:flex";

        var flexDirection = GetFlexDirection();
        if (!string.IsNullOrEmpty(flexDirection))
            yield return "flex-direction:" + flexDirection;

        var flexWrap = GetFlexWrap();
        if (!string.IsNullOrEmpty(flexWrap))
            yield return "flex-wrap:" + flexWrap;


        if (!string.IsNullOrEmpty(Gap))
            yield return "gap:" + Gap;

        foreach (var o in base.GetStyles())
            yield return o;


    }

   

    /// <summary>
    /// Orientation and ReverseOrientation together pick one of four directions; for example,
    /// Vertical with ReverseOrientation gives column-reverse. An undefined Orientation gives null,
    /// so no declaration is written.
    /// </summary>
    private string GetFlexDirection() =>
        Orientation switch {
            LayoutOrientation.Horizontal when !ReverseOrientation => "row",
            LayoutOrientation.Horizontal when ReverseOrientation => "row-reverse",
            LayoutOrientation.Vertical when !ReverseOrientation => "column",
            LayoutOrientation.Vertical when ReverseOrientation => "column-reverse",
            _ => null
        };


    /// <summary>
    /// An undefined Wrap value yields null, so flex-wrap is left out.
    /// </summary>
    private string GetFlexWrap() =>
        Wrap  switch {
            Wrap.None => "nowrap",
            Wrap.Forward => "wrap",
            Wrap.Reverse => "wrap-reverse",
            _ => null
        };
}
