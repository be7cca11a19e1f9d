/*
 * Horizontal is the zero default, so StackPanel lays out a row unless this is set.
 */
namespace Platform.Components;

public enum LayoutOrientation {
    Horizontal, Vertical
}
