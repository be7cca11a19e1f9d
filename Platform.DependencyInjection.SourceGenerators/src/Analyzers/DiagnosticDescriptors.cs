/*
 * Defines the error reported when a class carrying a source-generating attribute is not partial;
 * its message takes the class name and the attribute name.
 */
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Analyzers
{
	public static class DiagnosticDescriptors
	{
		public static readonly DiagnosticDescriptor SourceGeneratingClassMustBePartial =
			new DiagnosticDescriptor(
				"PDI001",
				"Class must be partial",
				"Class '{0}' must be partial for source generating attribute '{1}'",
				category : "PlatformDependencyInjection",
				DiagnosticSeverity.Error,
				isEnabledByDefault : true);
	}
}
