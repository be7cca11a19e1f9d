/*
 * Fill, the zero default, maps to no CSS keyword, so no alignment is written for it.
 */
namespace Platform.Components;

public enum LayoutJustify {
    Fill,
    Start,
    Center,
    End,
    SpaceEvenly,
    SpaceAround,
    SpaceBetween
}
