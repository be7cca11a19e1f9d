/*
 * Flattens an exception and its InnerException chain, outermost first, into text lines. Message
 * lines are formatted with the exception's 1-based position, and stack-trace lines with a space
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform;

public static class ExceptionExtensions
{
    public static IEnumerable<Exception> GetList(this Exception ex) {
        while(ex != null) {
            yield return ex;
            ex = ex.InnerException;
        }
    }

    public static IEnumerable<string> GetText(this Exception ex) {
        return ex.GetList().SelectMany((e, i) => e.Message.SplitLines(true).FormatList("{0:00}. ", i + 1).Concat(e.StackTrace.SplitLines(true).FormatList(" ")));
    }

    public static string ToText(this Exception ex) {
        // ToText and Dump give identical output: lines joined by CRLF, each indented four spaces.
        return "\r\n    " + string.Join("\r\n    ", ex.GetText());
    }

    public static string Dump(this Exception ex) {
        return "\r\n    " + string.Join("\r\n    ", ex.GetText());
    }
}
