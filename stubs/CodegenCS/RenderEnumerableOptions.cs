// Stand-in for the CodegenCS library (not served by NuGet), written from this project's callers:
// options for rendering a list of items into a template hole.
using System;

namespace CodegenCS
{
    /// <summary>
    /// What goes between two rendered items. Every item ends its line; EnsureFullEmptyLine also
    /// leaves one empty line between items.
    /// </summary>
    [Flags]
    public enum ItemsSeparatorBehavior
    {
        None = 0,
        EnsureLineBreakBeforeNextItem = 1,
        EnsureFullEmptyLine = 2,
        SingleLinePerItem = EnsureLineBreakBeforeNextItem,
        DoNotPlaceSeparatorAfterLastItem = EnsureLineBreakBeforeNextItem,
        PlaceDelimiterAndBreakLineBetweenItems = EnsureLineBreakBeforeNextItem,
        AppendSeparatorIfMultipleLines = EnsureLineBreakBeforeNextItem,
        SeparatorAndLastItem = EnsureLineBreakBeforeNextItem,
    }

    public class RenderEnumerableOptions
    {
        public ItemsSeparatorBehavior BetweenItemsBehavior { get; set; } = ItemsSeparatorBehavior.EnsureLineBreakBeforeNextItem;
    }
}
