/*
 * Generates, for each enum marked with the conversion attribute, a static partial class named
 * after the enum plus Conversion. That class converts between the enum's values and member names
 * using switch statements. GetEnumDetails collects the member names and the first name for each
 * constant value. EnumConversionDetails carries those names through Collect and Distinct, and
 * Execute renders GenerateCode's template, in which the three Render helpers emit one case label
 * per member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators.Models;

// ReSharper disable DlrExpressionIsAlwaysNull
// ReSharper disable InvertIf

namespace Platform.DependencyInjection.SourceGenerators.Generators;

/// <summary>
/// Generates a static class with Enum conversion methods.
/// </summary>
[Generator]
public class EnumConversionGenerator : IIncrementalGenerator
{
    /// <summary>
    /// Passed to Roslyn's ForAttributeWithMetadataName, so it must be the attribute's full metadata
    /// name.
    /// </summary>
    public const string GenerateEnumConversionAttributeName = "Platform.DependencyInjection.GenerateEnumConversionAttribute";

    /// <summary>
    /// Initializes the generator.
    /// </summary>
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // IsEnum filters syntax nodes before GetEnumDetails runs; Distinct drops equal details so
        // that no hint name is added twice.
        var provider = context.SyntaxProvider.ForAttributeWithMetadataName(GenerateEnumConversionAttributeName, SyntaxExtensions.IsEnum, GetEnumDetails)
            .Collect()
            .SelectMany((o, _) => o.Distinct());

        context.RegisterSourceOutput(provider, Execute);
    }

    /// <summary>
    /// For enum E { A = 1, B = 1, C = 2 }, values becomes A, B, C and distinctValues becomes A, C,
    /// because constants.Add returns false for B's boxed 1.
    /// </summary>
    private static EnumConversionDetails GetEnumDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        var declarationSyntax = (BaseTypeDeclarationSyntax)context.TargetNode;
        var symbol = (INamedTypeSymbol)context.TargetSymbol;
        var sm = context.SemanticModel;

        var name = symbol.Name;
        var namespaceName = declarationSyntax.GetNamespace();
        List<string> values = new(symbol.GetMembers().Length);
        // ToString names only the first member of each value: an alias would repeat a case label.
        List<string> distinctValues = new(values.Capacity);
        // Boxed constants of the same enum type compare equal through Equals, which is how aliases
        // are detected.
        HashSet<object> constants = new();
        foreach (var item in symbol.GetMembers())
        {
            if (item is IFieldSymbol { ConstantValue: { } constant })
            {
                values.Add(item.Name);
                if (constants.Add(constant))
                    distinctValues.Add(item.Name);
            }
        }

        // A generated class may be no more accessible than the enum its methods take and return.
        var accessibility = symbol.DeclaredAccessibility == Accessibility.Public ? "public" : "internal";
        return new(name, namespaceName, accessibility, values, distinctValues);
    }

    /// <summary>
    /// Member names are qualified with the enum type inside the generated class.
    /// </summary>
    private static FormattableString GenerateCode(EnumConversionDetails item)
    {
        // Puts each rendered case on its own line; an enum with no members leaves each switch with
        // only its default branch.
        var renderOptions = new RenderEnumerableOptions { BetweenItemsBehavior = ItemsSeparatorBehavior.EnsureLineBreakBeforeNextItem };
        // In the generated code, ToString falls back to the enum's own ToString for values with no
        // case, because the instance method wins over the extension method of the same name.
        // TryParse matches exact names from Values, aliases included, or lowercases the input when
        // ignoreCase is set. Parse returns @default when TryParse fails.
        return $$"""
             namespace {{item.Namespace}};

             {{item.Accessibility}} static partial class {{item.Name}}Conversion
             {
                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(EnumConversionGenerator).FullName}}", "{{typeof(EnumConversionGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public static string ToString(this {{item.Name}} value)
                 {
                     switch (value)
                     {
                         {{item.DistinctValues.Select(v => RenderToString(item.Name, v)).Render(renderOptions)}}
                         default:
                             return value.ToString();
                     }
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(EnumConversionGenerator).FullName}}", "{{typeof(EnumConversionGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public static bool TryParse(string value, bool ignoreCase, out {{item.Name}} result)
                 {
                     if (ignoreCase)
                         return TryParseCaseInsensitive(value, out result);

                     switch (value)
                     {
                         {{item.Values.Select(v => RenderTryParseFromString(item.Name, v)).Render(renderOptions)}}
                         default:
                             result = default;
                             return false;
                     }
                 }

                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(EnumConversionGenerator).FullName}}", "{{typeof(EnumConversionGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 private static bool TryParseCaseInsensitive(string value, out {{item.Name}} result)
                 {
                     switch (value.ToLower())
                     {
                         {{item.Values.Select(v => RenderTryParseCaseInsensitiveFromString(item.Name, v)).Render(renderOptions)}}
                         default:
                             result = default;
                             return false;
                     }
                 }
                 
                 [global::System.CodeDom.Compiler.GeneratedCode("{{typeof(EnumConversionGenerator).FullName}}", "{{typeof(EnumConversionGenerator).Assembly.GetName().Version}}")]
                 [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                 public static {{item.Name}} Parse(string value, bool ignoreCase, {{item.Name}} @default = default)
                     => TryParse(value, ignoreCase, out var result) ? result : @default;
             }
             """;
    }

    /// <summary>
    /// For enum Color and member Red, emits case Color.Red: return nameof(Color.Red);, which yields
    /// the string Red.
    /// </summary>
    private static FormattableString RenderToString(string @enum, string member)
        => $$"""
             case {{@enum}}.{{member}}:
                 return nameof({{@enum}}.{{member}});
             """;

    private static FormattableString RenderTryParseFromString(string @enum, string member)
        => $$"""
             case "{{member}}":
                 result = {{@enum}}.{{member}};
                 return true;
             """;

    /// <summary>
    /// Lowercases the label when the code is generated so that it matches the lowercased input:
    /// member DarkRed gives case "darkred".
    /// </summary>
    private static FormattableString RenderTryParseCaseInsensitiveFromString(string @enum, string member)
        => $$"""
             case "{{member.ToLower()}}":
                 result = {{@enum}}.{{member}};
                 return true;
             """;

    /// <summary>
    /// Generate the code.
    /// </summary>
    private static void Execute(SourceProductionContext context, EnumConversionDetails item)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        // The writer expands each Render call into its case lines.
        using var w = new CodegenTextWriter();
        w.Write(GenerateCode(item));
        // The namespace keeps the hint name unique when two enums share a name.
        context.AddSource($"{item.Namespace}.{item.Name}Conversion.g.cs", SourceText.From(w.GetContents(), Encoding.UTF8, SourceHashAlgorithm.Sha1));
    }

    /// <summary>
    /// Compared by value through record equality, which Distinct and the incremental cache rely on.
    /// </summary>
    private readonly record struct EnumConversionDetails
    {
        public readonly string Name;
        public readonly string Namespace;
        public readonly string Accessibility;
        public readonly EquatableArray<string> Values;
        public readonly EquatableArray<string> DistinctValues;

        public EnumConversionDetails(string name, string @namespace, string accessibility, List<string> values, List<string> distinctValues)
        {
            Name = name;
            Namespace = @namespace;
            Accessibility = accessibility;
            // ToArray copies the lists, so the details hold their own arrays rather than the lists
            // built in GetEnumDetails.
            Values = new EquatableArray<string>(values.ToArray());
            DistinctValues = new EquatableArray<string>(distinctValues.ToArray());
        }
    }
}
