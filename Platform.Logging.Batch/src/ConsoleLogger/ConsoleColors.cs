/*
 * Immutable pair of optional foreground and background console colors, both fixed by the
 * constructor.
 */
using System;

namespace Platform.Logging.ConsoleLogger;

internal class ConsoleColors
{
    public ConsoleColors(ConsoleColor? foreground, ConsoleColor? background)
    {
        Foreground = foreground;
        Background = background;
    }

    public ConsoleColor? Foreground { get; }

    public ConsoleColor? Background { get; }
}
