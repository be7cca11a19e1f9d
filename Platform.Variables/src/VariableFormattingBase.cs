/*
 * A pass-through base for formatters that change nothing unless overridden. The two static GUIDs
 * are context keys that the replacement service resets before each conversion or formatting round.
 * An override sets one of them to true to request another round.
 */
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;

namespace Platform.Variables
{
    [Singleton,ServiceAlias<IVariableFormattingService>]
    public abstract class VariableFormattingBase : IVariableFormattingService
    {
        public static Guid ValueConverted = Guid.NewGuid();
        public static Guid ValueFormatted = Guid.NewGuid();

        public virtual Task<object> FormatValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
            => Task.FromResult(value);
        public virtual Task<object> GetValueAsync(string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
            => Task.FromResult(value);
    }
}
