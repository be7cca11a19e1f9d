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
        WriteCustomSeparator = 4,
        WriteLineBreak = 8,
        EnsureFullLine = EnsureLineBreakBeforeNextItem,
        SingleLinePerItem = EnsureLineBreakBeforeNextItem,
        DoNotPlaceSeparatorAfterLastItem = EnsureLineBreakBeforeNextItem,
        PlaceDelimiterAndBreakLineBetweenItems = EnsureLineBreakBeforeNextItem,
        AppendSeparatorIfMultipleLines = EnsureLineBreakBeforeNextItem,
        SeparatorAndLastItem = EnsureLineBreakBeforeNextItem,
    }

    public class RenderEnumerableOptions
    {
        public ItemsSeparatorBehavior BetweenItemsBehavior { get; set; } = ItemsSeparatorBehavior.EnsureLineBreakBeforeNextItem;

        /// <summary>
        /// What follows the last item (WriteCustomSeparator, WriteLineBreak); nothing by default.
        /// </summary>
        public ItemsSeparatorBehavior AfterLastItemBehavior { get; set; }

        /// <summary>
        /// Written between items (and after the last) where WriteCustomSeparator is set.
        /// </summary>
        public string? CustomSeparator { get; set; }
    }
}
