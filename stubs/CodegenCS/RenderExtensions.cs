// Stand-in for the CodegenCS library (not served by NuGet), written from this project's callers:
// .Render() on a list of items, whose result is placed as a hole in an outer template.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodegenCS
{
    public static class RenderExtensions
    {
        public static RenderedItems Render(this IEnumerable<FormattableString> items, RenderEnumerableOptions? options = null)
            => new RenderedItems(items.Cast<object>().ToArray(), options ?? new RenderEnumerableOptions());

        public static RenderedItems Render(this IEnumerable<string> items, RenderEnumerableOptions? options = null)
            => new RenderedItems(items.Cast<object>().ToArray(), options ?? new RenderEnumerableOptions());
    }

    /// <summary>
    /// Items (FormattableString or string) waiting to be written by a CodegenTextWriter, at the
    /// indentation of the hole they are placed in.
    /// </summary>
    public sealed class RenderedItems
    {
        internal RenderedItems(object[] items, RenderEnumerableOptions options)
        {
            Items = items;
            Options = options;
        }

        internal object[] Items { get; }

        internal RenderEnumerableOptions Options { get; }
    }
}
