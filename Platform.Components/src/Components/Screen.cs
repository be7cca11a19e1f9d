/*
 * Renders an absolutely positioned block whose Top, Bottom, Left and Right offsets default to 0,
 * so it covers its nearest positioned ancestor. An empty or null offset drops that declaration,
 * and the base styles follow these.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Platform.Components.Abstract;

namespace Platform.Components;

public class Screen : PlatformPanelComponent {
    [Parameter] public string Top { get; set; } = "0";
    [Parameter] public string Bottom { get; set; } = "0";
    [Parameter] public string Left { get; set; } = "0";
    [Parameter] public string Right { get; set; } = "0";


    protected override IEnumerable<string> GetStyles() {
        yield return "display:block";
        yield return "position:absolute";

        if (!string.IsNullOrEmpty(Top))
            yield return "top:" + Top;
        if (!string.IsNullOrEmpty(Bottom))
            yield return "bottom:" + Bottom;
        if (!string.IsNullOrEmpty(Left))
            yield return "left:" + Left;
        if (!string.IsNullOrEmpty(Right))
            yield return "right:" + Right;


        // The base declarations come later, so they override any offset property they repeat.
        foreach (var o in base.GetStyles())
            yield return o;


    }

    }
