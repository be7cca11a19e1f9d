/*
 * An incremental Roslyn source generator finds fields that carry the GenerateObservableProperty
 * attribute and emits a partial class with a property over each such field. Initialize builds the
 * pipeline: GetClassDetails turns each attributed field into an ObservableClassDetails that
 * describes its whole containing class, and the results are collected and deduplicated. Execute
 * then renders each class through GenerateCode and RenderProperty into its own .g.cs file. The
 * detail structs hold only strings, bools and an EquatableArray, so the incremental cache can
 * compare them by value. Generated setters call SetPropertyValue, which the target class must be
 * able to resolve.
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
using Platform.DependencyInjection.SourceGenerators.Models;
using static CodegenCS.Symbols;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
  [Generator]
  public class ObservablePropertyGenerator : IIncrementalGenerator
  {
    public const string GenerateObservablePropertyAttributeName = "Platform.DependencyInjection.GenerateObservablePropertyAttribute";

    public static readonly string[] Attributes = new string[1] {"Platform.DependencyInjection.GenerateObservablePropertyAttribute"};

    public void Initialize( IncrementalGeneratorInitializationContext context )
    {

      // Every attributed field triggers GetClassDetails, which scans the whole class, so a class
      // with two attributed fields yields two equal entries. Collect followed by Distinct merges
      // them into one entry per class, which relies on the value equality of the record structs.
      var provider = context.SyntaxProvider
                            .ForAttributesWithMetadataNames<ObservableClassDetails>( Attributes, SyntaxExtensions.IsField, GetClassDetails )
                            .Collect()
                            .SelectMany(
                                        static (o, _) => o.Distinct()
                                       );

      context.RegisterSourceOutput( provider, Execute );
    }

    private static bool HasChangedMethod( INamedTypeSymbol classSymbol, string name, ITypeSymbol type )
    {
      // A change hook only counts if it is an instance method named On{name}Changed with exactly
      // two parameters, both of the field's type. For example, property Count of type int matches
      // OnCountChanged(int, int), but a static method or one taking (int, long) does not.
      return classSymbol.GetMembers().Any( m => m is IMethodSymbol method && method.Name == $"On{name}Changed" && !method.IsStatic && method.Parameters.Length == 2 && method.Parameters[ 0 ].Type.Equals( type, SymbolEqualityComparer.Default ) && method.Parameters[ 1 ].Type.Equals( type, SymbolEqualityComparer.Default ) );
    }

    private static ObservableClassDetails GetClassDetails( GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken )
    {
      // The target node is the attributed variable declarator, so GetParent walks up to the
      // enclosing class declaration.
      var declarationSyntax = ( ( VariableDeclaratorSyntax )context.TargetNode ).GetParent<ClassDeclarationSyntax>();

      var model    = context.SemanticModel;
      var variable = ( IFieldSymbol )context.TargetSymbol;
      var classSymbol = ( INamedTypeSymbol )model.GetDeclaredSymbol( declarationSyntax );

      var name      = classSymbol.Name;
      var nameSpace = declarationSyntax.GetNamespace();
      var members   = classSymbol.GetMembers();

      var properties = new List<PropertyDetails>( members.Length );

      for ( var i = 0; i < members.Length; i++ )
      {
        var member = members[ i ];
        // Only fields whose names start with an underscore are considered, because the default
        // property name is formed by stripping that first character.
        if ( member is IFieldSymbol fieldSymbol &&
             fieldSymbol.Name
                        .StartsWith( "_" ) )
        {
          var atts = fieldSymbol.GetAttributes();

          // The attribute is matched by comparing its class's display string with the full
          // attribute name.
          var propertyAtt = atts.FirstOrDefault( a => a.AttributeClass?.ToString() == GenerateObservablePropertyAttributeName );

          if ( propertyAtt is not null )
          {
            // With two constructor arguments, the property name comes from index 0 and the
            // accessibility from index 1. Otherwise the accessibility is read from index 0, and
            // the name comes from a named argument or defaults to the field name minus its first
            // character. For example, "_count" becomes "count"; the name is not capitalised.
            var hasConstructorArguments = propertyAtt.ConstructorArguments.Length == 2;
            var accessibility = propertyAtt.GetAccessibility( hasConstructorArguments ? 1 : 0, "public", cancellationToken )
                                           .ToList();
            var propertyName = propertyAtt.GetAttributeValue( "propertyName", hasConstructorArguments ? 0 : -1, member.Name.Substring( 1 ) );


            // Members of a static class must be static, so "static" is put in front, turning
            // "public" into "static public".
            if ( classSymbol.IsStatic && !accessibility.Contains( "static" ) )
            {
              accessibility.Insert( 0, "static" );
            }

            // hasField is true and the real field name is passed, so RenderProperty reuses the
            // existing field rather than declaring a new one.
            var property = new PropertyDetails(
                                               name: propertyName,
                                               type: fieldSymbol.Type.ToString(),
                                               hasField: true,
                                               accessibility: string.Join( " ", accessibility ),
                                               hasChangedMethod: HasChangedMethod( classSymbol, propertyName, fieldSymbol.Type ),
                                               field: fieldSymbol.Name
                                              );

            properties.Add( property );
          }
        }
      }

      // Definition is the type's display string without the namespace prefix and its dot. For
      // example, "MyApp.Models.Item<T>" in namespace "MyApp.Models" becomes "Item<T>", which keeps
      // the type parameters needed by the partial declaration.
      return new ObservableClassDetails( name: name, nameSpace: nameSpace, definition: string.IsNullOrEmpty( nameSpace ) ? classSymbol.ToString() : classSymbol.ToString()
                                                                                                 .Substring( nameSpace.Length + 1 ), properties: properties );
    }

    private static FormattableString GenerateCode( ObservableClassDetails item )
    {
      var options = new CodegenCS.RenderEnumerableOptions();
      options.BetweenItemsBehavior = CodegenCS.ItemsSeparatorBehavior.SingleLinePerItem;
      var version = typeof( ObservableGenerator ).Assembly.GetName()
                                                 .Version.ToString();
      var generatedBy = typeof( ObservableGenerator ).FullName;
      // A type in the global namespace gets an empty line instead of a file-scoped namespace
      // declaration.
      var namespaceLine = string.IsNullOrEmpty( item.Namespace ) ? "" : $"namespace {item.Namespace};";

      return $$"""
               using System;
               using System.ComponentModel;
               using System.Runtime.CompilerServices;

               {{namespaceLine}}

               partial class {{item.Definition}}
               {
                   {{item.Properties.Select( RenderProperty )
                         .Render( options )}}
               }
               """;
    }

    private static FormattableString RenderProperty( PropertyDetails property )
    {
      // The private field modifier follows whether the property is static, and it is used only
      // when a backing field has to be declared.
      var fieldAccess = property.Accessibility.Contains( "static" ) ? "private static" : "private";

      // This produces the " = value" suffix of the field initialiser, or nothing when InitialValue
      // is null.
      var initialvalue  = property.InitialValue is null ? "" : " = " + property.InitialValue;
      var version       = typeof( ObservableGenerator ).Assembly.GetName().Version.ToString();
      var generatedBy = typeof( ObservableGenerator ).FullName;

      // The setter passes the change hook only when HasChanged is set. The final partial method
      // line is written into the output as a comment.
      return $$"""
               [global::System.CodeDom.Compiler.GeneratedCode("{{generatedBy}}", "{{version}}")]
               {{property.Accessibility}} {{property.Type}} {{property.Name}}
               {
                   get => {{property.Field}};
                   set => SetPropertyValue( ref {{property.Field}}, value{{IF(property.HasChanged)}}, On{{property.Name}}Changed{{ENDIF}} );
               }
               {{IF( !property.HasField )}}
               [global::System.CodeDom.Compiler.GeneratedCode("{{generatedBy}}", "{{version}}")]
               {{fieldAccess}} {{property.Type}} _{{property.Name}}{{initialvalue}};
               {{ENDIF}}
               // partial void On{{property.Name}}Changed({{property.Type}} oldValue, {{property.Type}} newValue);
               """;
    }

    private static void Execute( SourceProductionContext context, ObservableClassDetails item )
    {
      // This stops before any rendering if the build has already been cancelled.
      context.CancellationToken.ThrowIfCancellationRequested();
      using var writer = new CodegenCS.CodegenTextWriter();

      writer.Write( GenerateCode( item ) );

      // The hint name comes from the class's namespace and definition.
      var hintName = ( string.IsNullOrEmpty( item.Namespace ) ? item.Definition : item.Namespace + "." + item.Definition ).Replace( '<', '{' ).Replace( '>', '}' );
      // Angle brackets become braces so that generic names form a valid hint name. For example,
      // "MyApp.Item<T>" becomes "MyApp.Item{T}.Observable.g.cs".
      context.AddSource( $"{hintName}.Observable.g.cs", SourceText.From( writer.GetContents(), Encoding.UTF8, SourceHashAlgorithm.Sha1 ) );
    }

    /// <summary>
    /// Value equality over all fields, including the element-wise EquatableArray, lets Distinct and
    /// the incremental cache treat unchanged classes as equal.
    /// </summary>
    private readonly record struct ObservableClassDetails : IEquatable<ObservableClassDetails>
    {
      public readonly string                        Name;
      public readonly string                        Namespace;
      public readonly string                        Definition;
      public readonly EquatableArray<PropertyDetails> Properties;

      public ObservableClassDetails( string name, string nameSpace, string definition, List<PropertyDetails> properties )
      {
        Name       = name;
        Namespace  = nameSpace;
        Definition = definition;
        // The list is copied into an array, so later changes to the list do not affect the stored
        // details.
        Properties = new EquatableArray<PropertyDetails>( properties.ToArray() );
      }
    }

    private readonly record struct PropertyDetails : IEquatable<PropertyDetails>
    {
      public readonly string  Name;
      public readonly string  Type;
      public readonly bool    HasField;
      public readonly string? InitialValue;
      public readonly string  Accessibility;
      public readonly bool    HasChanged;
      public readonly string  Field;

      /// <summary>
      /// This constructor is used for existing fields: the caller supplies the field name and there
      /// is no initial value.
      /// </summary>
      public PropertyDetails( string name, string type, bool hasField, string accessibility, bool hasChangedMethod, string field )
      {
        InitialValue  = default;
        Field         = field;
        Name          = name;
        Type          = type;
        HasField      = hasField;
        Accessibility = accessibility;
        HasChanged    = hasChangedMethod;
      }

      /// <summary>
      /// This constructor derives the backing field as "_" plus the property name, so "Count" gives
      /// "_Count".
      /// </summary>
      public PropertyDetails( string name, string type, bool hasField, string accessibility, string? initialValue = null, bool hasChangedMethod = false )
      {
        Name          = name;
        Type          = type;
        HasField      = hasField;
        Accessibility = accessibility;
        InitialValue  = initialValue;
        HasChanged    = hasChangedMethod;
        Field         = "_" + name;
      }
    }
  }
}
