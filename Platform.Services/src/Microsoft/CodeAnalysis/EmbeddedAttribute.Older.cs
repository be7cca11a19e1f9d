namespace Microsoft.CodeAnalysis {
    /// <summary>Specifies a type is embedded into the current assembly (Friend means internal in CS):</summary>
    [System.AttributeUsage(validOn: System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Enum | System.AttributeTargets.Delegate, Inherited = false)]
    internal sealed class EmbeddedAttribute : System.Attribute {}
}
