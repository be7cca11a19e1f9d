// Stand-in for the CodegenCS library (not served by NuGet), written from this project's callers:
// a text writer that expands interpolated templates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CodegenCS
{
    /// <summary>
    /// Writes FormattableString templates. Holes holding templates, strings or rendered lists are
    /// expanded recursively, and every further line of a multi-line value is indented like the line
    /// the hole stands on. IF/ELSE/ENDIF holes drop the text of the branch not taken.
    /// </summary>
    public class CodegenTextWriter : IDisposable
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly Stack<string> _indents = new Stack<string>();
        private bool _atLineStart = true;

        private string Indent => _indents.Count == 0 ? "" : _indents.Peek();

        /// <summary>
        /// Only FormattableString templates can be written here, whereas the CodegenCS writer is a
        /// TextWriter and so also takes plain strings, characters and other values.
        /// </summary>
        public void Write(FormattableString value) => WriteTemplate(value);

        public string GetContents() => _text.ToString();

        public void Dispose()
        {
        }

        private void WriteTemplate(FormattableString template)
        {
            var format = template.Format;
            var arguments = template.GetArguments();
            // One entry per open IF: whether the text around it is written, and its condition.
            var blocks = new Stack<(bool Outer, bool Condition)>();
            var active = true;

            for (var i = 0; i < format.Length; i++)
            {
                var c = format[i];
                if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c)
                {
                    if (active)
                        WriteText(c.ToString());
                    i++;
                    continue;
                }

                if (c != '{')
                {
                    if (active)
                        WriteText(c.ToString());
                    continue;
                }

                var end = format.IndexOf('}', i);
                var hole = format.Substring(i + 1, end - i - 1);
                i = end;

                var colon = hole.IndexOf(':');
                var itemFormat = colon == -1 ? null : hole.Substring(colon + 1);
                var index = colon == -1 ? hole : hole.Substring(0, colon);
                var comma = index.IndexOf(',');
                if (comma != -1)
                    index = index.Substring(0, comma);
                var argument = arguments[int.Parse(index.Trim(), CultureInfo.InvariantCulture)];

                switch (argument)
                {
                    case IfSymbol ifSymbol:
                        blocks.Push((active, ifSymbol.Condition));
                        active = active && ifSymbol.Condition;
                        break;
                    case ElseSymbol:
                        active = blocks.Peek().Outer && !blocks.Peek().Condition;
                        break;
                    case EndIfSymbol:
                        active = blocks.Pop().Outer;
                        break;
                    default:
                        if (active)
                            WriteValue(argument, itemFormat);
                        break;
                }
            }
        }

        private void WriteValue(object? value, string? itemFormat)
        {
            if (value is null)
                return;

            // The hole's indentation is that of the line it stands on.
            _indents.Push(_atLineStart ? Indent : LeadingWhitespaceOfLastLine());
            try
            {
                switch (value)
                {
                    case FormattableString template:
                        WriteTemplate(template);
                        break;
                    case RenderedItems rendered:
                        WriteItems(rendered);
                        break;
                    case IFormattable formattable:
                        WriteText(formattable.ToString(itemFormat, CultureInfo.InvariantCulture));
                        break;
                    default:
                        WriteText(value.ToString());
                        break;
                }
            }
            finally
            {
                _indents.Pop();
            }
        }

        private void WriteItems(RenderedItems rendered)
        {
            var emptyLine = (rendered.Options.BetweenItemsBehavior & ItemsSeparatorBehavior.EnsureFullEmptyLine) != 0;
            var first = true;
            foreach (var item in rendered.Items)
            {
                if (!first)
                {
                    if ((rendered.Options.BetweenItemsBehavior & ItemsSeparatorBehavior.WriteCustomSeparator) != 0)
                        WriteText(rendered.Options.CustomSeparator);
                    EnsureLineBreaks(emptyLine ? 2 : 1);
                }
                first = false;

                if (item is FormattableString template)
                    WriteTemplate(template);
                else
                    WriteText(item?.ToString());
            }

            if (first)
                return;
            if ((rendered.Options.AfterLastItemBehavior & ItemsSeparatorBehavior.WriteCustomSeparator) != 0)
                WriteText(rendered.Options.CustomSeparator);
            if ((rendered.Options.AfterLastItemBehavior & ItemsSeparatorBehavior.WriteLineBreak) != 0)
                EnsureLineBreaks(1);
        }

        /// <summary>
        /// Ends the current line, then adds empty lines until the text ends with the given number
        /// of line breaks.
        /// </summary>
        private void EnsureLineBreaks(int count)
        {
            var trailing = 0;
            for (var i = _text.Length - 1; i >= 0 && (_text[i] == '\n' || _text[i] == '\r'); i--)
            {
                if (_text[i] == '\n')
                    trailing++;
            }

            if (!_atLineStart)
                trailing = 0;

            for (; trailing < count; trailing++)
                WriteText("\n");
        }

        private void WriteText(string? text)
        {
            if (text is null)
                return;

            foreach (var c in text)
            {
                if (c == '\n' || c == '\r')
                {
                    _text.Append(c);
                    _atLineStart = c == '\n';
                    continue;
                }

                if (_atLineStart)
                {
                    _text.Append(Indent);
                    _atLineStart = false;
                }

                _text.Append(c);
            }
        }

        private string LeadingWhitespaceOfLastLine()
        {
            var start = _text.Length;
            while (start > 0 && _text[start - 1] != '\n')
                start--;

            var end = start;
            while (end < _text.Length && (_text[end] == ' ' || _text[end] == '\t'))
                end++;

            return _text.ToString(start, end - start);
        }
    }
}
