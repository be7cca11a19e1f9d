/*
 * Holds the diagnostic descriptors shared by the analyzers, which report them, and by the code
 * fixers, which match on their ids and reuse their titles as action names.
 */
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Descriptors
{
    public static class DiagnosticDescriptors
    {
        /// <summary>
        /// {0} in the message is filled with the class name passed to Diagnostic.Create, and Error
        /// severity makes the build fail.
        /// </summary>
        public static readonly DiagnosticDescriptor SourceGeneratingClassMustBePartial = new DiagnosticDescriptor(
            "PLAT001",
            "Class must be partial",
            "Class '{0}' must be partial",
            "PlatformDependencyInjection",
            DiagnosticSeverity.Error,
            isEnabledByDefault: true);

        public static readonly DiagnosticDescriptor SourceGeneratingClassMustHaveAddDisposableMethod = new DiagnosticDescriptor(
            "PLAT002",
            "Class must have AddDisposable method",
            "Class '{0}' must have an void AddDisposable(IDisposable) method (inherit from DisposableBase or add GenerateDisposable Attribute)",
            "PlatformDependencyInjection",
            DiagnosticSeverity.Error,
            isEnabledByDefault: true);

        /// <summary>
        /// Its message takes two arguments: the class name and the attribute name.
        /// </summary>
        public static readonly DiagnosticDescriptor GeneratorClassMustBePartial = new DiagnosticDescriptor(
            "PDI001",
            "Class must be partial",
            "Class '{0}' must be partial for source generating attribute '{1}'",
            "PlatformDependencyInjection",
            DiagnosticSeverity.Error,
            isEnabledByDefault: true);
    }
}
