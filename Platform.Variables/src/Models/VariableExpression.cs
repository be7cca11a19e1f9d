using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Platform.Variables.Models
{
    /// <summary>
    /// The text between the braces of a placeholder: "name", "name@options" or "name(options)".
    /// Options are "key" or "key=value", split by ';'; a value may be quoted ("..." with '\'
    /// escapes), e.g. {items@join=", ";U}.
    /// </summary>
    internal class VariableExpression
    {
        private VariableExpression(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Dictionary<string, string> Options { get; } = new(StringComparer.InvariantCultureIgnoreCase);

        public static VariableExpression Compile(string expression)
        {
            var start = expression.IndexOfAny(new[] { '@', '(' });
            if (start == -1)
                return new VariableExpression(expression.Trim());

            var result = new VariableExpression(expression[..start].Trim());
            var text = expression[(start + 1)..].TrimEnd();
            if (expression[start] == '(' && text.EndsWith(')'))
                text = text[..^1];

            var key = new StringBuilder();
            StringBuilder? value = null;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == ';')
                {
                    // A key without '=' is a flag and gets an empty value.
                    if (key.ToString().Trim() is { Length: > 0 } name)
                        result.Options[name] = value?.ToString() ?? "";
                    key.Clear();
                    value = null;
                }
                else if (text[i] == '=' && value is null)
                    value = new StringBuilder();
                else if (text[i] == '"')
                {
                    for (i++; i < text.Length && text[i] != '"'; i++)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length) i++;
                        (value ?? key).Append(text[i]);
                    }
                }
                else
                    (value ?? key).Append(text[i]);
            }
            return result;
        }

        /// <summary>
        /// With an "extract" option (a regular expression), each named group it matches in the
        /// value's text is added to the context as an extraction variable, so later placeholders
        /// can read or join it. Example: {csv@extract="(?&lt;item&gt;[^,]+)"} then {item@join=" + "}.
        /// </summary>
        public void ProcessExtractions(object value, VariablesContext variables)
        {
            if (!Options.TryGetValue("extract", out var pattern) || pattern.Length == 0)
                return;

            var regex = new Regex(pattern);
            foreach (var groupName in regex.GetGroupNames())
            {
                if (int.TryParse(groupName, out _))
                    continue;

                var variable = new ExtractionVariable(groupName);
                foreach (Match match in regex.Matches(value.ToString() ?? ""))
                    foreach (Capture capture in match.Groups[groupName].Captures)
                    {
                        variable.Captures.Add(capture.Value);
                        variable.Values.Add(capture.Value);
                        variable.Results.Add(capture.Value);
                    }
                variables.Captures.Add(variable);
            }
        }
    }
}
