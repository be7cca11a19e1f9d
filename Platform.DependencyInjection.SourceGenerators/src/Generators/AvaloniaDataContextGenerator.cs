/*
 * Generates Avalonia view constructors at compile time for each non-abstract partial class that
 * carries either generic form of GenerateAvaloniaDataContextAttribute. Initialize builds an
 * incremental pipeline in which GetClassDetails reduces each marked class to a
 * DataContextClassDetails value holding only strings. These values are collected, de-duplicated
 * and passed one at a time to Execute. Execute renders the template from GenerateCode through a
 * CodegenTextWriter and adds it as a source file. The emitted partial class gets a constructor
 * that resolves the data context from the global service provider, one that takes it as an
 * argument, a typed ViewModel property and, when a second type argument is given, a design-time
 * data context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using static CodegenCS.Symbols;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

[Generator]
public class AvaloniaDataContextGenerator : IIncrementalGenerator
{
    /// <summary>
    /// A metadata name, not a C# name: the backtick suffix gives the generic arity, so this matches
    /// the one-argument attribute.
    /// </summary>
    public const string GenerateAvaloniaDataContextOfTAttributeName = "Platform.DependencyInjection.GenerateAvaloniaDataContextAttribute`1";
    public const string GenerateAvaloniaDataContextOfTOfUAttributeName = "Platform.DependencyInjection.GenerateAvaloniaDataContextAttribute`2";
    /// <summary>
    /// Shared by Initialize, to pick the targets, and by GetClassDetails, to find the attribute on
    /// the symbol.
    /// </summary>
    public static readonly string[] Attributes = new string[]
    {
        GenerateAvaloniaDataContextOfTAttributeName,
        GenerateAvaloniaDataContextOfTOfUAttributeName
    };
 
    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Collect gathers every target into one array so that Distinct can drop equal details.
        // Otherwise AddSource would be called twice with the same hint name, which Roslyn rejects.
        var data = context.SyntaxProvider
                .ForAttributesWithMetadataNames<DataContextClassDetails>(
                    Attributes,
                    SyntaxExtensions.IsNonAbstractPartialClass,
                    GetClassDetails
                )
                .Collect()
                .SelectMany(
                    static (o, _) => o.Distinct()
                );

        context.RegisterSourceOutput(
            data,
            Execute
        );
    }

    /// <summary> Gets the class details. </summary>
    /// <param name="context">           The context. </param>
    /// <param name="cancellationToken"> The cancellation token. </param>
    /// <returns> The class details. </returns>
    private static DataContextClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        // The casts depend on the predicate in Initialize having already limited targets to class
        // declarations.
        var node = ( BaseTypeDeclarationSyntax )context.TargetNode;
        var symbol = ( INamedTypeSymbol )context.TargetSymbol;
        var semanticModel = context.SemanticModel;

        // Get the name
        var name = symbol.Name;

        // Get the namespace
        var @namespace = node.GetNamespace();

        // If a class carries both attribute forms, only the first one found is used.
        var attribute = symbol.GetAllAttributes(Attributes).FirstOrDefault();

        // The first generic argument is the data context type
        var dataContextType = attribute.GetAttributeGenericTypeArgument(0)!.ToFullName();

        // The second generic argument is the data context design time type
        var dataContextDesignTimeContextType = attribute.GetAttributeGenericTypeArgument(1)?.ToFullName();

        // Definition is the symbol's display string with the namespace and its dot removed. For
        // example, "App.Views.MainView" with namespace "App.Views" (9 characters) is sliced from
        // index 10, giving "MainView". This relies on the display string starting with the
        // namespace followed by a dot.
        return new DataContextClassDetails(
            name,
            @namespace,
            symbol.ToString()[(@namespace.Length + 1)..],
            dataContextType,
            dataContextDesignTimeContextType
        );
    }

    /// <summary> Generates the code. </summary>
    /// <param name="item"> The item. </param>
    /// <returns> The code. </returns>
    private static FormattableString GenerateCode(DataContextClassDetails item)
    {
        var options = new RenderEnumerableOptions
        {
            BetweenItemsBehavior = ItemsSeparatorBehavior.SeparatorAndLastItem,
        };

        // The version and the full type name are stamped into each GeneratedCode attribute in the
        // output.
        var version = typeof(AvaloniaDataContextGenerator).Assembly.GetName().Version.ToString();
        var generatorFullName = typeof(AvaloniaDataContextGenerator).FullName;

        // A $$ raw string, so only double braces interpolate and single braces stay literal C#.
        // IF/ENDIF are CodegenCS symbols that the writer evaluates, so the design-time lines
        // appear only when the second type argument was present. In each constructor,
        // InitializeComponent runs before DataContext is set and OnCreated runs last. The
        // parameterless constructor fails through GetRequiredService if the type is not
        // registered. The ViewModel cast throws if DataContext has been replaced with an object of
        // another type.
        return $$"""
                 using Microsoft.Extensions.DependencyInjection;

                 namespace {{item.Namespace}};

                 partial class {{item.Definition}}
                 {
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{version}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     public {{item.Definition}}()
                     {
                         InitializeComponent();

                         DataContext = global::Platform.ServiceHost.ServiceProvider.GetRequiredService<{{item.DataContextType}}>();
                         {{IF(item.DataContextDesignTimeContextType != null)}}DesignTimeDataContext = new {{item.DataContextDesignTimeContextType}}();
                         {{ENDIF}}
                         OnCreated();
                     }

                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{version}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     public {{item.Definition}}( {{item.DataContextType}} context )
                     {
                         InitializeComponent();

                         DataContext = context;
                         {{IF(item.DataContextDesignTimeContextType != null)}}DesignTimeDataContext = new {{item.DataContextDesignTimeContextType}}();
                         {{ENDIF}}
                         OnCreated();
                     }

                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{version}}")]
                     partial void OnCreated();

                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{version}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     public {{item.DataContextType}} ViewModel 
                         => ({{item.DataContextType}})DataContext;
                 {{IF(item.DataContextDesignTimeContextType != null)}}
                     /// <summary>
                     /// The data context the designer shows (Avalonia's Design.DataContext).
                     /// </summary>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorFullName}}", "{{version}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     public object? DesignTimeDataContext
                     {
                         get => global::Avalonia.Controls.Design.GetDataContext(this);
                         set => global::Avalonia.Controls.Design.SetDataContext(this, value);
                     }
                 {{ENDIF}}
                 }
                 """;
    }

    /// <summary> Executes the generator.</summary>
    /// <param name="context"> The context. </param>
    /// <param name="item">    The item. </param>
    private static void Execute(
        SourceProductionContext context,
        DataContextClassDetails item
    )
    {

        // Stops before any rendering work once the build cancels this output.
        context.CancellationToken.ThrowIfCancellationRequested();

        using var writer = new CodegenTextWriter();

        // Writing the FormattableString through CodegenTextWriter, rather than calling ToString on
        // it, is what lets the IF/ENDIF symbols take effect.
        writer.Write(GenerateCode(item));

        // The hint name is built from the namespace and class name and must be unique within this
        // generator.
        context.AddSource($"{item.Namespace}.{item.Name}.AvaloniaDataContext.g.cs", SourceText.From(writer.GetContents(), Encoding.UTF8));
    }

    /// <summary>
    /// A value type with field-wise equality, so the incremental pipeline can compare results
    /// between runs and skip regenerating output for unchanged classes. It holds no symbols or
    /// syntax nodes, which would defeat that comparison.
    /// </summary>
    private readonly struct DataContextClassDetails
        : IEquatable<DataContextClassDetails>
    {
        public readonly string Name;
        public readonly string Namespace;
        public readonly string Definition;

        public readonly string DataContextType;
        /// <summary>
        /// Null when only the one-argument attribute is used. Null turns off every design-time part
        /// of the template.
        /// </summary>
        public readonly string DataContextDesignTimeContextType;

        public DataContextClassDetails(
            string name,
            string @namespace,
            string definition,
            string dataContextType,
            string dataContextDesignTimeContextType
        )
        {
            Name = name;
            Namespace = @namespace;
            Definition = definition;

            DataContextType = dataContextType;
            DataContextDesignTimeContextType = dataContextDesignTimeContextType;
        }

        /// <summary>
        /// Produces record-style text, for example "DataContextClassDetails { Name = MainView,
        /// Namespace = App.Views, ... }".
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("DataContextClassDetails");
            stringBuilder.Append(" { ");

            // PrintMembers always returns true, so a space always goes before the closing brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// A null field is appended as nothing, leaving the text after its label empty.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Name = ");
            builder.Append(Name);
            builder.Append(", Namespace = ");
            builder.Append(Namespace);
            builder.Append(", Definition = ");
            builder.Append(Definition);
            builder.Append(", DataContextType = ");
            builder.Append(DataContextType);
            builder.Append(", DataContextDesignTimeContextType = ");
            builder.Append(DataContextDesignTimeContextType);
            return true;
        }

        public static bool operator !=(DataContextClassDetails left, DataContextClassDetails right)
            => !(left == right);

        public static bool operator ==(DataContextClassDetails left, DataContextClassDetails right)
            => left.Equals(right);

        /// <summary>
        /// Folds each field's hash into the running value with a fixed multiplier. Overflow wraps
        /// in the default unchecked context, and null strings are hashed by the default comparer
        /// without throwing. The fields here match the fields compared in Equals, so equal values
        /// always produce equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Namespace);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Definition);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(DataContextType);
            hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(DataContextDesignTimeContextType);

            return hashCode;
        }

        /// <summary>
        /// An object of any other type, including null, is never equal.
        /// </summary>
        public override bool Equals(object obj)
            => obj is DataContextClassDetails &&
               Equals((DataContextClassDetails)obj);

        /// <summary>
        /// Uses ordinal string equality on all five fields. Two nulls in the design-time field
        /// count as equal.
        /// </summary>
        public bool Equals(DataContextClassDetails other)
            => EqualityComparer<string>.Default.Equals(Name, other.Name) &&
               EqualityComparer<string>.Default.Equals(Namespace, other.Namespace) &&
               EqualityComparer<string>.Default.Equals(Definition, other.Definition) &&
               EqualityComparer<string>.Default.Equals(DataContextType, other.DataContextType) &&
               EqualityComparer<string>.Default.Equals(DataContextDesignTimeContextType, other.DataContextDesignTimeContextType);
    }
}
