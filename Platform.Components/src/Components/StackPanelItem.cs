/*
 * Sizes a child of a flex container with a flex shorthand built from Grow, Shrink and Length. The
 * defaults give flex: 1 1 auto, and Grow 0 with Length "200px" gives flex: 0 1 200px.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Platform.Components.Abstract;

namespace Platform.Components;

public class StackPanelItem : PlatformPanelComponent {
    [Parameter] public string Length { get; set; } = "auto";
    [Parameter] public int Shrink { get; set; } = 1;
    [Parameter] public int Grow { get; set; } = 1;


    protected override IEnumerable<string> GetStyles() {
        yield return $"flex: {Grow} {Shrink} {Length}";
        

        foreach (var o in base.GetStyles())
            yield return o;

    }

   
    }
