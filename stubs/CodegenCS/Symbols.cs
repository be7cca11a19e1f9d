// Stand-in for the CodegenCS library (not served by NuGet), written from this project's callers:
// the IF/ELSE/ENDIF markers that generator templates place as holes in interpolated strings.
namespace CodegenCS
{
    /// <summary>
    /// Markers for conditional blocks: {IF(condition)}text{ELSE}other{ENDIF}, nestable. The writer
    /// drops the text of the branch that is not taken.
    /// </summary>
    public static class Symbols
    {
        public static IfSymbol IF(bool condition) => new IfSymbol(condition);

        public static readonly ElseSymbol ELSE = new ElseSymbol();

        public static readonly EndIfSymbol ENDIF = new EndIfSymbol();
    }

    public sealed class IfSymbol
    {
        public IfSymbol(bool condition) => Condition = condition;

        public bool Condition { get; }
    }

    public sealed class ElseSymbol
    {
    }

    public sealed class EndIfSymbol
    {
    }
}
