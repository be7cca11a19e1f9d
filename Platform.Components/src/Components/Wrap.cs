/*
 * None is the zero default, so StackPanel emits flex-wrap:nowrap unless this is set.
 */
namespace Platform.Components;

public enum Wrap {
    None, Forward, Reverse
}
