/*
 * Places a child inside a Grid by writing grid row and column start and span declarations from
 * zero-based indices, ahead of the base styles.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Platform.Components;
using Platform.Components.Abstract;

namespace Platform.Components;

   public class GridItem : PlatformPanelComponent {

    public GridItem() {
        Width  = "100%";
        Height = "100%";
    }

    [Parameter] public int? Row { get; set; }
    [Parameter] public int? RowSpan { get; set; }
    [Parameter] public int? Column { get; set; }
    [Parameter] public int? ColumnSpan { get; set; }

    protected override IEnumerable<string> GetStyles() {
        yield return "display:block";
        yield return "position:relative";
        yield return "overflow:hidden";
        yield return "box-sizing:border-box";

        // CSS grid lines are numbered from 1, so the zero-based Row is shifted: Row 0 gives
        // grid-row-start:1 and Row 2 gives grid-row-start:3.
        if (Row.HasValue)
            yield return $"grid-row-start:{Row+1}";

        if (Column.HasValue)
            yield return $"grid-column-start:{Column+1}";

        // A span counts tracks, so it is not shifted: RowSpan 2 gives grid-row-End:span 2.
        if (RowSpan.HasValue)
            yield return $"grid-row-End:span {RowSpan}";

        if (ColumnSpan.HasValue)
            yield return $"grid-column-end:span {ColumnSpan}";


        foreach (var o in base.GetStyles())
            yield return o;
    }

    }
