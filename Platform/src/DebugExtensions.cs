/*
 * WriteLine takes a format and its arguments and does nothing with them.
 */
namespace Platform;

public static class DebugExtensions {
    public static void WriteLine(string format, params object[] args) {
    }
}
