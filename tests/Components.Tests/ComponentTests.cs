/*
 * Renders the platform's layout components with bUnit and compares the markup they produce, fixing
 * how each parameter turns into inline CSS. Grid and StackPanel each get one child item. Two tests
 * render again with new parameters to check what is dropped.
 */
using Bunit;
using Platform.Components;

namespace Components.Tests;

public class ComponentTests : BunitContext
{
    [Fact]
    public void Grid_and_GridItem_render_a_css_grid_with_the_item_on_one_based_lines()
    {
        // Row and Column are zero-based, but CSS grid lines count from 1. So Row 0 becomes
        // grid-row-start:1, Column 1 becomes grid-column-start:2, and ColumnSpan 2 becomes span 2.
        var grid = Render<Grid>(p => p
            .Add(g => g.Rows, "auto 1fr")
            .Add(g => g.Columns, "1fr 2fr")
            .Add(g => g.RowGap, "4px")
            .Add(g => g.AutoGrow, "50px")
            .Add(g => g.AutoGrowHorizontal, true)
            .Add(g => g.HorizontalAlign, LayoutJustify.SpaceBetween)
            .Add(g => g.Class, "main")
            .AddChildContent<GridItem>(i => i
                .Add(g => g.Row, 0)
                .Add(g => g.Column, 1)
                .Add(g => g.ColumnSpan, 2)
                .AddChildContent("cell")));

        grid.MarkupMatches(
            "<div class=\"main\" style=\"display:grid; position:relative; overflow:hidden; box-sizing:border-box; " +
            "grid-template-rows:auto 1fr; grid-template-columns:1fr 2fr; grid-row-gap:4px; grid-auto-flow:column; " +
            "grid-auto-columns:50px; justify-content:space-between; width:100%; height:100%\">" +
            "<div style=\"display:block; position:relative; overflow:hidden; box-sizing:border-box; grid-row-start:1; " +
            "grid-column-start:2; grid-column-end:span 2; width:100%; height:100%\">cell</div></div>");
    }

    [Theory]
    [InlineData(LayoutJustify.Fill, LayoutJustify.Fill, "", "; width:100%; height:100%")]
    [InlineData(LayoutJustify.Center, LayoutJustify.End, "; justify-content:center; align-items:end", "")]
    public void Panel_renders_an_outer_flex_div_and_a_content_div_stretched_only_along_fill_axes(
        LayoutJustify horizontal, LayoutJustify vertical, string outer, string content)
    {
        // Horizontal alignment maps to justify-content and vertical alignment to align-items. Fill
        // on both axes emits neither and instead stretches the absolute content div to 100% width
        // and height.
        var panel = Render<Panel>(p => p
            .Add(c => c.HorizontalAlign, horizontal)
            .Add(c => c.VerticalAlign, vertical)
            .Add(c => c.Padding, "2px")
            .AddChildContent("body"));

        panel.MarkupMatches(
            $"<div style=\"display:flex; position:relative; overflow:hidden; box-sizing:border-box{outer}; padding:2px; width:100%; height:100%\">" +
            $"<div style=\"display:block; position:absolute; overflow:hidden; box-sizing:border-box{content}\">body</div></div>");
    }

    [Theory]
    [InlineData(LayoutOrientation.Horizontal, false, Wrap.None, "row", "nowrap")]
    [InlineData(LayoutOrientation.Vertical, true, Wrap.Reverse, "column-reverse", "wrap-reverse")]
    public void StackPanel_and_its_items_render_flex_boxes(LayoutOrientation orientation, bool reverse, Wrap wrap, string direction, string flexWrap)
    {
        // Orientation and ReverseOrientation choose flex-direction, and Wrap chooses flex-wrap.
        // Horizontal gives row, Vertical reversed gives column-reverse, and Wrap.Reverse gives
        // wrap-reverse.
        var stack = Render<StackPanel>(p => p
            .Add(s => s.Orientation, orientation)
            .Add(s => s.ReverseOrientation, reverse)
            .Add(s => s.Wrap, wrap)
            .Add(s => s.Gap, "8px")
            .AddChildContent<StackPanelItem>(i => i.Add(s => s.Grow, 0).Add(s => s.Length, "120px").AddChildContent("item")));

        // The item's Grow 0 and Length 120px become the flex shorthand 0 1 120px, meaning grow,
        // shrink and basis.
        stack.MarkupMatches(
            $"<div style=\"display:flex; flex-direction:{direction}; flex-wrap:{flexWrap}; gap:8px\">" +
            "<div style=\"flex: 0 1 120px\">item</div></div>");
    }

    [Fact]
    public void Screen_overlays_its_parent_and_renders_nothing_when_not_visible()
    {
        // A null Left leaves the left property out, while top, bottom and right stay at 0.
        var screen = Render<Screen>(p => p.Add(s => s.Left, null).Add(s => s.ZIndex, 3).AddChildContent("over"));
        screen.MarkupMatches("<div style=\"display:block; position:absolute; top:0; bottom:0; right:0; z-index:3\">over</div>");

        // Only Visible is passed this time; false removes the whole element.
        screen.Render(p => p.Add(s => s.Visible, false));
        screen.MarkupMatches("");
    }

    [Fact]
    public void A_new_parameter_set_drops_the_class_and_style_it_no_longer_gives()
    {
        var item = Render<StackPanelItem>(p => p.Add(s => s.Class, "wide").Add(s => s.Margin, "1px"));
        item.MarkupMatches("<div class=\"wide\" style=\"flex: 1 1 auto; margin:1px\"></div>");

        // Passing null for Class and Margin must remove the class attribute and the margin
        // declaration rather than keep the earlier values. The default flex 1 1 auto stays.
        item.Render(p => p.Add(s => s.Class, null).Add(s => s.Margin, null));
        item.MarkupMatches("<div style=\"flex: 1 1 auto\"></div>");
    }
}
