/*
 * Generates Avalonia property and routed-event boilerplate for partial classes that carry any of
 * the attribute metadata names listed in Attributes. Initialize wires a syntax provider that calls
 * GetClassDetails for each matching class. That method reads class-level attributes and
 * underscore-prefixed field attributes through the Create*Details helpers into PropertyDetails
 * values, grouped into one PropertiesClassDetails per class. Both records hold plain strings and
 * flags with value equality, so the incremental pipeline can compare results between runs. Execute
 * then renders each class through GenerateCode, which sends every property to one Render* template
 * chosen by its Kind string and writes a single partial-class file.
 */
using CodegenCS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Platform.DependencyInjection.SourceGenerators.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using static CodegenCS.Symbols;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
    /// <summary>
    /// Incremental generator with no instance state: all data flows through pipeline values, and
    /// every method other than Initialize is static.
    /// </summary>
    [Generator]
    public class AvaloniaPropertyGenerator : IIncrementalGenerator
    {
        /// <summary>
        /// Metadata names that select a class in Initialize and that GetClassDetails matches
        /// attributes against. The backtick suffix is the generic arity, so names ending in `1 and
        /// `2 are distinct attribute types. The constants are compile-time values, so this
        /// initializer can use them before they are declared.
        /// </summary>
        public static readonly string[] Attributes = new[]
        {
            GenerateAvaloniaPropertiesAttributeName, GenerateAvaloniaAttachedPropertyOfTAttributeName,
            GenerateAvaloniaAttachedPropertyOfTOfUAttributeName, GenerateAvaloniaStyledPropertyOfTAttributeName,
            GenerateAvaloniaStyledPropertyOfTOfUAttributeName, GenerateAvaloniaDirectPropertyAttributeName,
            GenerateAvaloniaDirectPropertyOfTAttributeName, GenerateAvaloniaStyledOwnerPropertyOfTOfUAttributeName,
            GenerateAvaloniaDirectOwnerPropertyOfTAttributeName, GenerateAvaloniaDirectOwnerPropertyOfTOfUAttributeName,
            GenerateAvaloniaRoutedEventOfTAttributeName
        };

        /// <summary>
        /// Non-generic marker. No branch in GetClassDetails turns it into a PropertyDetails, so it
        /// brings a class into the pipeline without adding a property of its own.
        /// </summary>
        public const string GenerateAvaloniaPropertiesAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaPropertiesAttribute";

        public const string GenerateAvaloniaAttachedPropertyOfTAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaAttachedPropertyAttribute`1";

        public const string GenerateAvaloniaAttachedPropertyOfTOfUAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaAttachedPropertyAttribute`2";

        public const string GenerateAvaloniaStyledPropertyOfTAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaStyledPropertyAttribute`1";

        public const string GenerateAvaloniaStyledPropertyOfTOfUAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaStyledPropertyAttribute`2";

        public const string GenerateAvaloniaDirectPropertyAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaDirectPropertyAttribute";

        public const string GenerateAvaloniaDirectPropertyOfTAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaDirectPropertyAttribute`1";

        public const string GenerateAvaloniaStyledOwnerPropertyOfTOfUAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaStyledOwnerPropertyAttribute`2";

        public const string GenerateAvaloniaDirectOwnerPropertyOfTAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaDirectOwnerPropertyAttribute`1";

        public const string GenerateAvaloniaDirectOwnerPropertyOfTOfUAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaDirectOwnerPropertyAttribute`2";

        public const string GenerateAvaloniaRoutedEventOfTAttributeName =
            "Platform.DependencyInjection.GenerateAvaloniaRoutedEventAttribute`1";

        /// <summary>
        /// Builds the pipeline: filter by attribute name and partial class, extract details, then
        /// emit. The transform returns only strings and booleans rather than symbols, which keeps
        /// the cached values comparable between runs.
        /// </summary>
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            // Collect gathers every per-class result into one array, and SelectMany fans them back
            // out after Distinct. Two equal PropertiesClassDetails values (same names, namespace
            // and property list) therefore lead to one Execute call instead of two AddSource calls
            // with the same hint name, which Roslyn rejects.
            var source = context.SyntaxProvider
                .ForAttributesWithMetadataNames<PropertiesClassDetails>(
                    Attributes,
                    SyntaxExtensions.IsPartialClass,
                    (context, cancellationToken) => GetClassDetails(context, cancellationToken))
                .Collect()
            .SelectMany((o, _) => o.Distinct());

            // Execute runs once for each distinct class value that survives the Distinct step.
            context.RegisterSourceOutput(source, Execute);
        }


        /// <summary>
        /// True when the class declares a static On{name}Validate that returns bool and takes
        /// exactly one parameter of the property's type. The return type is compared by its display
        /// string and the parameter by symbol identity. Example: name "Count" with type int matches
        /// static bool OnCountValidate(int value). The renderers pass this method straight in as
        /// the validate delegate, which is why it must be static and take a single parameter.
        /// </summary>
        private static bool HasValidateMethod(INamedTypeSymbol classSymbol, string name, ITypeSymbol type)
        {
            return classSymbol.GetMembers().Any(m =>
                m is IMethodSymbol method && method.Name == "On" + name + "Validate" && method.IsStatic && method.ReturnType.ToString() == "bool" && method.Parameters.Length == 1 && method.Parameters[0].Type.Equals(type, SymbolEqualityComparer.Default));
        }

        /// <summary>
        /// True when the class declares an instance On{name}Coerce that takes and returns the
        /// property type. It must be non-static because the renderers emit a static two-parameter
        /// overload On{name}Coerce(AvaloniaObject, T) that casts the object to the class and
        /// forwards to it. A matching static one-parameter method is not counted.
        /// </summary>
        private static bool HasCoerceMethod(INamedTypeSymbol classSymbol, string name, ITypeSymbol type)
        {
            return classSymbol.GetMembers().Any(m =>
                m is IMethodSymbol method && method.Name == "On" + name + "Coerce" && !method.IsStatic && method.ReturnType.Equals(type, SymbolEqualityComparer.Default) && method.Parameters.Length == 1 && method.Parameters[0].Type.Equals(type, SymbolEqualityComparer.Default));
        }

        /// <summary>
        /// Reads a styled property declared on the class. The single type argument is the value
        /// type, and the name comes from the attribute arguments. Returns null when the name is
        /// empty or the type argument is missing, and GetClassDetails then adds nothing.
        /// </summary>
        private static PropertyDetails? CreateStyledPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            // The helper receives the parameter name, its constructor position and an empty-string
            // fallback. The check below treats the empty fallback as absent.
            var name = attribute.GetAttributeValue("name", 0, "")!;
            var type = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();

            if (string.IsNullOrEmpty(name) || type is null) return null;

            var typeSymbol = attribute.GetAttributeGenericTypeArgument(0);
            // A five-parameter constructor is the overload with a defaultValue argument at
            // position 1. Every later argument shifts right by one, which setterOffset tracks.
            var customSetter = attribute.AttributeConstructor!.Parameters.Count() == 5;

            // The default value is taken as the argument's source text, not its constant value. It
            // is pasted verbatim into the generated Register call, so expressions such as enum
            // members work as long as they compile in the generated file.
            var defaultValue = customSetter ? syntax.GetAttributeDeclaration("defaultValue", 1) : default;
            var setterOffset = customSetter ? 1 : 0;

            // Positions traced: with four constructor parameters, defaultBindingMode is read at 1,
            // inherits at 2 and enableDataValidation at 3; with five, they move to 2, 3 and 4.
            // Validate and coerce are not attribute arguments; they are detected from methods the
            // class declares.
            return new PropertyDetails("Styled", name, type,
                defaultBindingMode: 
                    syntax.GetAttributeDeclaration("defaultBindingMode", 1 + setterOffset),
                inherits: 
                    attribute.GetAttributeValue("inherits", (2 + setterOffset), false),
                enableDataValidation:
                    attribute.GetAttributeValue("enableDataValidation", (3 + setterOffset), false),
                validate:
                    HasValidateMethod(classSymbol, name, typeSymbol!),
                coerce:
                    HasCoerceMethod(classSymbol, name, typeSymbol!),
                defaultValue: defaultValue);
        }

        /// <summary>
        /// Field form: the property's name, type and default come from an underscore field instead
        /// of attribute arguments. Argument positions therefore start at 0, with no defaultValue
        /// slot.
        /// </summary>
        private static PropertyDetails? CreateStyledPropertyDetails(INamedTypeSymbol classSymbol, IFieldSymbol field, AttributeData attribute, AttributeSyntax syntax)
        {
            // Only a field declared inside a variable declaration has a Type syntax to read;
            // anything else yields no property.
            if (field.DeclaringSyntaxReferences.FirstOrDefault().GetSyntax().Parent is not VariableDeclarationSyntax variableDeclarationSyntax)
            {
                return null;
            }
            // Drops the first character, which GetClassDetails has already required to be an
            // underscore: field _Count gives property Count.
            var name = field.Name.Substring(1);
            // The type is the text as written in the field declaration, e.g. "int" or
            // "List<string>". It is emitted verbatim, so it must resolve from the generated file's
            // usings and namespace.
            var type = variableDeclarationSyntax.Type.ToString();

            if (string.IsNullOrEmpty(name) || type is null) return null;

            // The default value is the field name itself, so the generated registration refers to
            // the field, e.g. defaultValue: _Count.
            return new PropertyDetails("Styled", name, type,
                defaultValue: field.Name,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 0),
                inherits:
                attribute.GetAttributeValue("inherits", 1, false),
                enableDataValidation:
                    attribute.GetAttributeValue("enableDataValidation", 2, false),
                hasBackingField: true,
                validate:
                    HasValidateMethod(classSymbol, name, field.Type),
                coerce:
                    HasCoerceMethod(classSymbol, name, field.Type));
        }

        /// <summary>
        /// Attached property declared on the class. Type argument 0 is the target type and type
        /// argument 1 is the value type. Argument positions follow the same five-parameter shift as
        /// the styled form.
        /// </summary>
        private static PropertyDetails? CreateAttachedPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            var target = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var type = attribute.GetAttributeGenericTypeArgument(1)?.ToFullName();
            var name = attribute.GetAttributeValue("name", 0, "")!;

            // All three values are required. A missing target would leave RegisterAttached without
            // its middle type argument.
            if (string.IsNullOrEmpty(name) || type is null || target is null) return null;

            var typeSymbol = attribute.GetAttributeGenericTypeArgument(1);
            var customSetter = attribute.AttributeConstructor!.Parameters.Count() == 5;

            var defaultValue = customSetter ? syntax.GetAttributeDeclaration("defaultValue", 1) : default;
            var setterOffset = customSetter ? 1 : 0;

            // This constructor overload takes target second and name third. Passing type by name
            // keeps the call from matching the overload without a target, where it would clash
            // with the third positional argument.
            return new PropertyDetails("Attached", target, name, type: type,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 1 + setterOffset),
                inherits:
                attribute.GetAttributeValue("inherits", (2 + setterOffset), false),
                enableDataValidation:
                attribute.GetAttributeValue("enableDataValidation", (3 + setterOffset), false),
                validate:
                    HasValidateMethod(classSymbol, name, typeSymbol!),
                coerce:
                    HasCoerceMethod(classSymbol, name, typeSymbol!),
                defaultValue: defaultValue);
        }

        /// <summary>
        /// Field form of an attached property: only the target is a type argument (one in total),
        /// while the name and value type come from the underscore field.
        /// </summary>
        private static PropertyDetails? CreateAttachedPropertyDetails(INamedTypeSymbol classSymbol, IFieldSymbol field, AttributeData attribute, AttributeSyntax syntax)
        {
            if (field.DeclaringSyntaxReferences.FirstOrDefault().GetSyntax().Parent is not VariableDeclarationSyntax variableDeclarationSyntax)
            {
                return null;
            }
            var target = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var name = field.Name.Substring(1);
            var type = variableDeclarationSyntax.Type.ToString();

            if (string.IsNullOrEmpty(name) || type is null || target is null) return null;

            return new PropertyDetails("Attached", target, name, type: type,
                defaultValue: field.Name,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 0),
                inherits:
                attribute.GetAttributeValue("inherits", 1, false),
                enableDataValidation:
                    attribute.GetAttributeValue("enableDataValidation", 2, false),
                hasBackingField: true,
                validate:
                    HasValidateMethod(classSymbol, name, field.Type),
                coerce:
                    HasCoerceMethod(classSymbol, name, field.Type));
        }

        /// <summary>
        /// Direct property declared on the class. Unlike the styled and attached forms, there is no
        /// validate or coerce lookup; the generated accessor stores the value in a field through
        /// SetAndRaise.
        /// </summary>
        private static PropertyDetails? CreateDirectPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            var type = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var name = attribute.GetAttributeValue("name", 0, "")!;

            if (string.IsNullOrEmpty(name) || type is null) return null;

            var typeSymbol = attribute.GetAttributeGenericTypeArgument(0);

            var offset = 0;
            string? defaultValue = null;
            string? unsetValue = null;
            // Constructor overloads are told apart by parameter count. Five or more parameters
            // means a defaultValue at position 1, and exactly six adds an unsetValue at position
            // 2. Traced for six: defaultBindingMode 3, isReadOnly 4, enableDataValidation 5; for
            // five: 2, 3, 4; for four: 1, 2, 3.
            if (attribute.AttributeConstructor!.Parameters.Count() >= 5)
            {
                // nameof(defaultValue) yields the string "defaultValue", the attribute's parameter
                // name.
                defaultValue = syntax.GetAttributeDeclaration(nameof(defaultValue), 1);
                offset++;
            }
            if (attribute.AttributeConstructor!.Parameters.Count() == 6)
            {
                unsetValue = syntax.GetAttributeDeclaration(nameof(unsetValue), 2);
                offset++;
            }


            // The default value here only initialises the generated backing field. unsetValue and
            // defaultBindingMode go into RegisterDirect.
            return new PropertyDetails("Direct", name, type,
                unsetValue: unsetValue,
                defaultValue: defaultValue,
                defaultBindingMode: 
                syntax.GetAttributeDeclaration("defaultBindingMode", 1 + offset),
                isReadOnly:
                attribute.GetAttributeValue("isReadOnly", (2 + offset), false),
                enableDataValidation:
                attribute.GetAttributeValue("enableDataValidation", (3 + offset), false));
        }

        /// <summary>
        /// Field form of a direct property. The underscore field becomes the store that the
        /// generated getter and SetAndRaise use, because _{Name}, rebuilt from the stripped name,
        /// is the field's own name.
        /// </summary>
        private static PropertyDetails? CreateDirectPropertyDetails(INamedTypeSymbol classSymbol, IFieldSymbol field, AttributeData attribute, AttributeSyntax syntax)
        {
            if (field.DeclaringSyntaxReferences.FirstOrDefault().GetSyntax().Parent is not VariableDeclarationSyntax variableDeclarationSyntax)
            {
                return null;
            }
            var typeSymbol = attribute.GetAttributeGenericTypeArgument(1);

            var name = field.Name.Substring(1);
            var type = variableDeclarationSyntax.Type.ToString();

            if (string.IsNullOrEmpty(name) || type is null) return null;

            // DefaultValue is set to the field name, but with hasBackingField true
            // RenderDirectProperty skips the block that would use it, so the field's own
            // initializer provides the starting value.
            return new PropertyDetails("Direct", name, type,
                defaultValue: field.Name,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 0),
                isReadOnly:
                attribute.GetAttributeValue("isReadOnly", 1, false),
                enableDataValidation:
                attribute.GetAttributeValue("enableDataValidation", 2, false),
                hasBackingField: true);
        }

        /// <summary>
        /// Adds this class as an owner of a styled property declared on the target type (type
        /// argument 0). The generated code reads Target.{name}Property, so a static member with
        /// exactly that name must exist there.
        /// </summary>
        private static PropertyDetails? CreateStyledOwnerPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            var target = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var type = attribute.GetAttributeGenericTypeArgument(1)?.ToFullName();
            var name = attribute.GetAttributeValue("name", 0, "")!;

            if (string.IsNullOrEmpty(name) || type is null) return null;

            var offset = 0;
            string? defaultValue = null;
            // Four constructor parameters means a defaultValue at position 1. Then
            // defaultBindingMode is read at 2 and enableDataValidation at 4; otherwise they are
            // read at 1 and 3. Position 2 plus offset is not read.
            if (attribute.AttributeConstructor!.Parameters.Count() == 4)
            {
                defaultValue = syntax.GetAttributeDeclaration(nameof(defaultValue), 1);
                offset++;
            }

            var typeSymbol = attribute.GetAttributeGenericTypeArgument(1);

            // Only coerce is looked up from the class. The metadata that RenderStyledOwnerProperty
            // builds lists only defaultValue, defaultBindingMode, enableDataValidation and coerce.
            return new PropertyDetails("StyledOwner", target, name, type: type, defaultValue: defaultValue,
                defaultBindingMode:
                    syntax.GetAttributeDeclaration("defaultBindingMode", 1 + offset),
                enableDataValidation:
                    attribute.GetAttributeValue("enableDataValidation", (3 + offset), false),
                coerce:
                    HasCoerceMethod(classSymbol, name, typeSymbol!));
        }

        /// <summary>
        /// Adds this class as owner of a direct property declared on the target type. Parameter
        /// counts shift positions as in CreateDirectPropertyDetails, except that here six or more
        /// parameters enable unsetValue.
        /// </summary>
        private static PropertyDetails? CreateDirectOwnerPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            var target = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var type = attribute.GetAttributeGenericTypeArgument(1)?.ToFullName();
            var name = attribute.GetAttributeValue("name", 0, "")!;

            if (string.IsNullOrEmpty(name) || type is null) return null;

            var offset = 0;
            string? defaultValue = null;
            string? unsetValue = null;
            if (attribute.AttributeConstructor!.Parameters.Count() >= 5)
            {
                defaultValue = syntax.GetAttributeDeclaration(nameof(defaultValue), 1);
                offset++;
            }
            if (attribute.AttributeConstructor!.Parameters.Count() >= 6)
            {
                unsetValue = syntax.GetAttributeDeclaration(nameof(unsetValue), 2);
                offset++;
            }

            return new PropertyDetails("DirectOwner", target, name, type, defaultValue: defaultValue, unsetValue: unsetValue,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 1 + offset),
                isReadOnly:
                attribute.GetAttributeValue("isReadOnly", (2 + offset), false),
                enableDataValidation:
                attribute.GetAttributeValue("enableDataValidation", (3 + offset), false));
        }

        /// <summary>
        /// Field form of a direct owner property: one type argument (the target), with the value
        /// type taken from the underscore field, which also serves as the backing store.
        /// </summary>
        private static PropertyDetails? CreateDirectOwnerPropertyDetails(INamedTypeSymbol classSymbol, IFieldSymbol field, AttributeData attribute, AttributeSyntax syntax)
        {
            if (field.DeclaringSyntaxReferences.FirstOrDefault().GetSyntax().Parent is not VariableDeclarationSyntax variableDeclarationSyntax)
            {
                return null;
            }
            var target = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var name = field.Name.Substring(1);
            var type = variableDeclarationSyntax.Type.ToString();

            if (string.IsNullOrEmpty(name) || type is null) return null;

            return new PropertyDetails("DirectOwner", target, name, type: type,
                defaultValue: field.Name,
                defaultBindingMode:
                syntax.GetAttributeDeclaration("defaultBindingMode", 0),
                isReadOnly:
                attribute.GetAttributeValue("isReadOnly", 1, false),
                enableDataValidation:
                attribute.GetAttributeValue("enableDataValidation", 2, false),
                hasBackingField: true);
        }

        /// <summary>
        /// Routed event declared on the class. Type argument 0 is the event-args type, used both in
        /// RoutedEvent&lt;T&gt; and in EventHandler&lt;T&gt; of the generated event.
        /// </summary>
        private static PropertyDetails? CreateRoutedEventPropertyDetails(INamedTypeSymbol classSymbol, AttributeData attribute, AttributeSyntax syntax)
        {
            var type = attribute.GetAttributeGenericTypeArgument(0)?.ToFullName();
            var name = attribute.GetAttributeValue("name", 0, "")!;

            if (string.IsNullOrEmpty(name) || type is null) return null;

            // Routed events carry only a name, an argument type and a routing strategy taken
            // verbatim from source (RoutingStrategies.Direct when none is given); no hooks are looked up.
            return new PropertyDetails("RoutedEvent", name, type, routingStrategy: syntax.GetAttributeDeclaration("routingStrategy", 1, "RoutingStrategies.Direct"));
        }

        /// <summary>
        /// Turns one matched class into a PropertiesClassDetails in two passes. The first pass
        /// reads class attributes, which must name the value type as a type argument. The second
        /// reads underscore fields, whose declared type supplies it. Properties keep that order in
        /// the generated file, with class-level ones first.
        /// </summary>
        private static PropertiesClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
        {
            var classDeclarationSyntax = (BaseTypeDeclarationSyntax)context.TargetNode;
            var classSymbol = (INamedTypeSymbol)context.TargetSymbol;
            var semanticModel = context.SemanticModel;

            var name = classSymbol.Name;
            // The namespace comes from the syntax tree and is later used to trim the symbol's
            // display string, so the two must agree.
            var @namespace = classDeclarationSyntax.GetNamespace();

            var properties = new List<PropertyDetails>();

            // Distinct removes repeated entries from the helper's result. A class can still carry
            // several attributes of one kind with different names, and each yields its own
            // property.
            foreach (var attribute in classSymbol.GetAttributes(Attributes).Distinct())
            {
                // Syntax is needed because default values, binding modes and routing strategies
                // are read as source text; attributes without reachable syntax are skipped.
                var syntax = attribute.GetSyntax(cancellationToken);

                if (syntax is null) continue;

                PropertyDetails? details;

                // Dispatch is by simple class name plus generic arity, because class-level and
                // field-level forms share a name and differ only in arity. Class-level forms carry
                // the value type as a type argument: Attached 2, Styled 1, Direct 1, StyledOwner
                // 2, DirectOwner 2, RoutedEvent 1.
                if (attribute.AttributeClass!.Name == "GenerateAvaloniaAttachedPropertyAttribute"
                    && attribute.AttributeClass.TypeArguments.Length == 2)
                {
                    details = CreateAttachedPropertyDetails(classSymbol, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaStyledPropertyAttribute"
                  && attribute.AttributeClass.TypeArguments.Length == 1)
                {
                    details = CreateStyledPropertyDetails(classSymbol, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaDirectPropertyAttribute"
                   && attribute.AttributeClass.TypeArguments.Length == 1)
                {
                    details = CreateDirectPropertyDetails(classSymbol, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaStyledOwnerPropertyAttribute"
                   && attribute.AttributeClass.TypeArguments.Length == 2)
                {
                    details = CreateStyledOwnerPropertyDetails(classSymbol, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaDirectOwnerPropertyAttribute"
                 && attribute.AttributeClass.TypeArguments.Length == 2)
                {
                    details = CreateDirectOwnerPropertyDetails(classSymbol, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaRoutedEventAttribute"
                 && attribute.AttributeClass.TypeArguments.Length == 1)
                {
                    details = CreateRoutedEventPropertyDetails(classSymbol, attribute, syntax);
                }
                else
                {
                    // Everything else adds nothing at class level, including the non-generic
                    // marker and the one-argument Attached and DirectOwner forms.
                    details = null;
                }

                if (details.HasValue) properties.Add(details.Value);
            }



            // Second pass: each field named with a leading underscore that carries one of the
            // attributes becomes a property whose name, type and default come from the field.
            foreach (var member in classSymbol.GetMembers())
            {
                if (member is not IFieldSymbol field) continue;
                // The underscore is required because the property name is the field name minus its
                // first character.
                if (!field.Name.StartsWith("_")) continue;

                // Only the first matching attribute on a field is used; any further ones are
                // ignored.
                var attribute = field.GetAttributes().Where(a => a.ToString().IsMatch(Attributes)).FirstOrDefault();

                if (attribute is null) continue;

                var syntax = attribute.GetSyntax(cancellationToken);

                if (syntax is null) continue;

                PropertyDetails? details;

                // Field forms have one type argument fewer than the class forms, since the field's
                // declared type is the value type: Attached 1 (target), Styled 0, Direct 0,
                // DirectOwner 1 (target).
                if (attribute.AttributeClass!.Name == "GenerateAvaloniaAttachedPropertyAttribute"
                    && attribute.AttributeClass.TypeArguments.Length == 1)
                {
                    details = CreateAttachedPropertyDetails(classSymbol, field, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaStyledPropertyAttribute"
                    && attribute.AttributeClass.TypeArguments.Length == 0)
                {
                    details = CreateStyledPropertyDetails(classSymbol, field, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaDirectPropertyAttribute"
                    && attribute.AttributeClass.TypeArguments.Length == 0)
                {
                    details = CreateDirectPropertyDetails(classSymbol, field, attribute, syntax);
                }
                else if (attribute.AttributeClass!.Name == "GenerateAvaloniaDirectOwnerPropertyAttribute"
                 && attribute.AttributeClass.TypeArguments.Length == 1)
                {
                    details = CreateDirectOwnerPropertyDetails(classSymbol, field, attribute, syntax);
                }
                else
                {
                    // Styled owner properties and routed events have no field form, so such
                    // attributes on fields add nothing.
                    details = null;
                }

                if (details.HasValue) properties.Add(details.Value);
            }

            // Definition is the class as written after the namespace, keeping type parameters: for
            // My.App.Views.Panel<T> in namespace My.App.Views it is Panel<T>, and the +1 skips the
            // dot. It is used both in partial class {Definition} and as the owner type argument in
            // every registration.
            return new PropertiesClassDetails(
                name: name,
                @namespace: @namespace,
                definition: classSymbol.ToString().Substring(@namespace.Length + 1),
                properties);
        }

        /// <summary>
        /// Per-class pipeline value. It holds only strings and an array of value records, so two
        /// runs over unchanged source produce equal values and the generator's cached output can be
        /// reused.
        /// </summary>
        private readonly struct PropertiesClassDetails : IEquatable<PropertiesClassDetails>
        {
            public readonly string Name;
            public readonly string Namespace;
            public readonly string Definition;
            /// <summary>
            /// Wrapped as EquatableArray so that Equals below can compare property lists. A List
            /// would compare by reference, and a new list is built on every run.
            /// </summary>
            public readonly EquatableArray<PropertyDetails> Properties;
            public PropertiesClassDetails(string name, string @namespace, string definition, List<PropertyDetails> properties)
            {
                Name = name;
                Namespace = @namespace;
                Definition = definition;
                // ToArray copies the list, so later changes to the caller's List do not reach this
                // value.
                Properties = new EquatableArray<PropertyDetails>(properties.ToArray());
            }

            /// <summary>
            /// Formats like a record, e.g. "PropertiesClassDetails { Name = Foo, Namespace =
            /// My.App, Definition = Foo, Properties = ... }".
            /// </summary>
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("PropertiesClassDetails");
                stringBuilder.Append(" { ");
                if (this.PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            /// <summary>
            /// Returns true so that ToString adds the space before the closing brace.
            /// </summary>
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Name = ");
                builder.Append(Name);
                builder.Append(", Namespace = ");
                builder.Append(Namespace);
                builder.Append(", Definition = ");
                builder.Append(Definition);
                builder.Append(", Properties = ");
                builder.Append(Properties.ToString());
                return true;
            }
            public static bool operator !=(PropertiesClassDetails left, PropertiesClassDetails right)
            {
                return !(left == right);
            }
            public static bool operator ==(PropertiesClassDetails left, PropertiesClassDetails right)
            {
                return left.Equals(right);
            }
            /// <summary>
            /// Folds the four fields into one hash. Each step multiplies the running value by
            /// -1521134295 and adds the next field's hash, in field order, wrapping on overflow in
            /// C#'s default unchecked context. Every field used here must also take part in Equals,
            /// or equal values could hash differently.
            /// </summary>
            public override int GetHashCode()
            {
                return (((EqualityComparer<string>.Default.GetHashCode(this.Name) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Namespace)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Definition)) * -1521134295 + EqualityComparer<EquatableArray<PropertyDetails>>.Default.GetHashCode(this.Properties));
            }
            public override bool Equals(object obj)
            {
                return obj is PropertiesClassDetails && Equals((PropertiesClassDetails)obj);
            }
            /// <summary>
            /// Equal when the names, namespace, definition and every property compare equal;
            /// EqualityComparer&lt;string&gt;.Default treats two nulls as equal.
            /// </summary>
            public bool Equals(PropertiesClassDetails other)
            {
                return EqualityComparer<string>.Default.Equals(this.Name, other.Name) && EqualityComparer<string>.Default.Equals(this.Namespace, other.Namespace) && EqualityComparer<string>.Default.Equals(this.Definition, other.Definition) && EqualityComparer<EquatableArray<PropertyDetails>>.Default.Equals(this.Properties, other.Properties);
            }

        }

        /// <summary>
        /// One property or routed event to generate. Kind picks the renderer, string members hold
        /// C# source text spliced into a template, and booleans switch optional arguments on. Which
        /// fields matter depends on Kind: Target only for the attached and owner kinds,
        /// RoutingStrategy only for RoutedEvent, and UnsetValue only for the direct kinds.
        /// </summary>
        private readonly struct PropertyDetails : IEquatable<PropertyDetails>
        {
            /// <summary>
            /// One of "Styled", "Attached", "Direct", "StyledOwner", "DirectOwner" or
            /// "RoutedEvent"; RenderProperty throws for any other string.
            /// </summary>
            public readonly string Kind;
            public readonly string Name;
            /// <summary>
            /// Target or owner type for the attached and owner kinds; null when built through the
            /// constructor without a target.
            /// </summary>
            public readonly string? Target;
            public readonly string Type;
            public readonly string? DefaultBindingMode;
            public readonly string? RoutingStrategy;
            /// <summary>
            /// Source text, not a value: either an attribute argument as written, or the underscore
            /// field's name in the field forms.
            /// </summary>
            public readonly string? DefaultValue;
            public readonly string? UnsetValue;
            public readonly bool Inherits;
            public readonly bool IsReadOnly;
            public readonly bool EnableDataValidation;
            public readonly bool Validate;
            public readonly bool Coerce;
            /// <summary>
            /// True for the field forms: the user's underscore field is the storage, so the direct
            /// renderers omit their own _{Name} field.
            /// </summary>
            public readonly bool HasBackingField;

            /// <summary>
            /// Constructor for kinds with a target, in the argument order kind, target, name, type.
            /// </summary>
            public PropertyDetails(string kind, string target, string name, string type,
                string? unsetValue = null, string? defaultValue = null, string? defaultBindingMode = null, string? routingStrategy = null,
                bool inherits = false, bool isReadOnly = false, bool enableDataValidation = false, bool hasBackingField = false, bool validate = false, bool coerce = false)
            {
                Kind = kind;
                Target = target;
                Name = name;
                Type = type;
                UnsetValue = unsetValue;
                DefaultValue = defaultValue;
                RoutingStrategy = routingStrategy;
                DefaultBindingMode = defaultBindingMode;
                Inherits = inherits;
                IsReadOnly = isReadOnly;
                EnableDataValidation = enableDataValidation;
                HasBackingField = hasBackingField;
                Validate = validate;
                Coerce = coerce;
            }

            /// <summary>
            /// Constructor without a target, in the order kind, name, type, leaving Target null.
            /// Moving a call from one overload to the other without renaming arguments would store
            /// the target as the name.
            /// </summary>
            public PropertyDetails(string kind, string name, string type, 
                string? unsetValue = null, string? defaultValue = null, string? defaultBindingMode = null, string? routingStrategy=null,
                bool inherits = false, bool isReadOnly = false, bool enableDataValidation = false, bool hasBackingField = false, bool validate=false, bool coerce=false)
            {
                Target = null;
                Kind = kind;
                Name = name;
                Type = type;
                UnsetValue = unsetValue;
                DefaultValue = defaultValue;
                RoutingStrategy = routingStrategy;
                DefaultBindingMode = defaultBindingMode;
                Inherits = inherits;
                IsReadOnly = isReadOnly;
                EnableDataValidation = enableDataValidation;
                HasBackingField = hasBackingField;
                Validate = validate;
                Coerce = coerce;
            }

            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("PropertyDetails");
                stringBuilder.Append(" { ");
                if (this.PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }

                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Kind = ");
                builder.Append(Kind);
                builder.Append(", Name = ");
                builder.Append(Name);
                builder.Append(", Target = ");
                builder.Append(Target);
                builder.Append(", Type = ");
                builder.Append(Type);
                builder.Append(", DefaultBindingMode = ");
                builder.Append(DefaultBindingMode);
                builder.Append(", RoutingStrategy = ");
                builder.Append(RoutingStrategy);
                builder.Append(", DefaultValue = ");
                builder.Append(DefaultValue);
                builder.Append(", UnsetValue = ");
                builder.Append(UnsetValue);
                builder.Append(", Inherits = ");
                builder.Append(Inherits.ToString());
                builder.Append(", IsReadOnly = ");
                builder.Append(IsReadOnly.ToString());
                builder.Append(", EnableDataValidation = ");
                builder.Append(EnableDataValidation.ToString());
                builder.Append(", Validate = ");
                builder.Append(Validate.ToString());
                builder.Append(", Coerce = ");
                builder.Append(Coerce.ToString());
                builder.Append(", HasBackingField = ");
                builder.Append(HasBackingField.ToString());
                return true;
            }
            public static bool operator !=(PropertyDetails left, PropertyDetails right)
            {
                return !(left == right);
            }
            public static bool operator ==(PropertyDetails left, PropertyDetails right)
            {
                return left.Equals(right);
            }
            public override int GetHashCode()
            {
                // Same fold as in PropertiesClassDetails, over all fourteen fields in the same
                // order as Equals.
                return ((((((((((((EqualityComparer<string>.Default.GetHashCode(Kind) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Target)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Type)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DefaultBindingMode)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(RoutingStrategy)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DefaultValue)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UnsetValue)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Inherits)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsReadOnly)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(EnableDataValidation)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Validate)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Coerce)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(HasBackingField);
            }
            public override bool Equals(object obj) =>
                obj is PropertyDetails && Equals((PropertyDetails)obj);

            /// <summary>
            /// All fourteen fields take part. Changing any attribute argument, or adding a matching
            /// Validate or Coerce method, makes the class compare unequal so that it is
            /// regenerated.
            /// </summary>
            public bool Equals(PropertyDetails other)
            {
                return EqualityComparer<string>.Default.Equals(this.Kind, other.Kind) &&
                    EqualityComparer<string>.Default.Equals(this.Name, other.Name) &&
                    EqualityComparer<string>.Default.Equals(this.Target, other.Target) &&
                    EqualityComparer<string>.Default.Equals(this.Type, other.Type) &&
                    EqualityComparer<string>.Default.Equals(this.DefaultBindingMode, other.DefaultBindingMode) &&
                    EqualityComparer<string>.Default.Equals(this.RoutingStrategy, other.RoutingStrategy) &&
                    EqualityComparer<string>.Default.Equals(this.DefaultValue, other.DefaultValue) &&
                    EqualityComparer<string>.Default.Equals(this.UnsetValue, other.UnsetValue) &&
                    EqualityComparer<bool>.Default.Equals(this.Inherits, other.Inherits) &&
                    EqualityComparer<bool>.Default.Equals(this.IsReadOnly, other.IsReadOnly) &&
                    EqualityComparer<bool>.Default.Equals(this.EnableDataValidation, other.EnableDataValidation) &&
                    EqualityComparer<bool>.Default.Equals(this.Validate, other.Validate) &&
                    EqualityComparer<bool>.Default.Equals(this.Coerce, other.Coerce) &&
                    EqualityComparer<bool>.Default.Equals(this.HasBackingField, other.HasBackingField);
            }

        }

        /// <summary>
        /// Wraps the rendered properties in a file-scoped namespace and a partial declaration of
        /// the class; the class must be partial for the result to compile, which the syntax
        /// predicate in Initialize checks. The $$ prefix makes {{...}} the interpolation holes and
        /// leaves single braces literal. Each property's text comes from RenderProperty, and
        /// CodegenCS's Render joins the items using the separator behaviour selected by the numeric
        /// enum value.
        /// </summary>
        private static FormattableString GenerateCode(PropertiesClassDetails item)
            => $$"""
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace {{item.Namespace}};

partial class {{item.Definition}}
{
    {{item.Properties /*items*/
        .Select(s => RenderProperty(item, s)) /*processed items*/
        .Render(new CodegenCS.RenderEnumerableOptions { BetweenItemsBehavior = (CodegenCS.ItemsSeparatorBehavior)3 })}}
}
""";

        /// <summary>
        /// Chooses the template by Kind; the six cases match the six kinds that the Create*Details
        /// methods produce.
        /// </summary>
        private static FormattableString RenderProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            switch(property.Kind)
            {
                case "Attached":
                    return RenderAttachedProperty(item, property);
                case "Styled":
                    return RenderStyledProperty(item, property);
                case "Direct":
                    return RenderDirectProperty(item, property);
                case "StyledOwner":
                    return RenderStyledOwnerProperty(item, property);
                case "DirectOwner":
                    return RenderDirectOwnerProperty(item, property);
                case "RoutedEvent":
                    return RenderRoutedEvent(item, property);
                default:
                    // Reached only for a Kind string that no Create*Details method produces.
                    throw new ApplicationException("Unknown property kind");
            }
        }

        /// <summary>
        /// Emits a StyledProperty registered with AvaloniaProperty.Register, plus a CLR property
        /// wrapping GetValue and SetValue. Each optional argument begins with its own comma inside
        /// an IF block, so omitted arguments leave the list well formed. Example: Name "Count",
        /// Type "int", DefaultValue "0" and nothing else set gives Register&lt;Owner, int&gt;(
        /// name: "Count", defaultValue: 0 ). With Coerce set, the coerce argument names the static
        /// two-parameter wrapper emitted at the end, which casts the control and calls the class's
        /// instance method.
        /// </summary>
        private static FormattableString RenderStyledProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            // The assembly version and the generator's full name fill the GeneratedCode attribute
            // on each emitted member.
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;
#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public static readonly StyledProperty<{{property.Type}}> {{property.Name}}Property = AvaloniaProperty.Register<{{item.Definition}}, {{property.Type}}>(
    name: "{{property.Name}}"{{IF(property.DefaultBindingMode != null)}},
    defaultBindingMode: {{property.DefaultBindingMode}}{{ENDIF}}{{IF(property.DefaultValue != null)}},
    defaultValue: {{property.DefaultValue}}{{ENDIF}}{{IF(property.Inherits)}},
    inherits: true{{ENDIF}}{{IF(property.EnableDataValidation)}},
    enableDataValidation: true{{ENDIF}}{{IF(property.Validate)}},
    validate: On{{property.Name}}Validate{{ENDIF}}{{IF(property.Coerce)}},
    coerce: On{{property.Name}}Coerce{{ENDIF}} );

[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public {{property.Type}} {{property.Name}}
{
    get => GetValue({{property.Name}}Property);
    set => SetValue({{property.Name}}Property, value);
}{{IF(property.Coerce)}}

[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
private static {{property.Type}} On{{property.Name}}Coerce( AvaloniaObject control, {{property.Type}} value)
    => (({{item.Definition}})control).On{{property.Name}}Coerce( value );

{{ENDIF}}
""";
#pragma warning restore
        }

        /// <summary>
        /// Same shape as the styled template, but registered with RegisterAttached, with the target
        /// type as the middle type argument. The CLR property calls GetValue and SetValue on the
        /// owning class itself.
        /// </summary>
        private static FormattableString RenderAttachedProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;
#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public static readonly AttachedProperty<{{property.Type}}> {{property.Name}}Property = AvaloniaProperty.RegisterAttached<{{item.Definition}}, {{property.Target}}, {{property.Type}}>(
    name: "{{property.Name}}"{{IF(property.DefaultBindingMode != null)}},
    defaultBindingMode: {{property.DefaultBindingMode}}{{ENDIF}}{{IF(property.DefaultValue != null)}},
    defaultValue: {{property.DefaultValue}}{{ENDIF}}{{IF(property.Inherits)}},
    inherits: true{{ENDIF}}{{IF(property.EnableDataValidation)}},
    enableDataValidation: true{{ENDIF}}{{IF(property.Validate)}},
    validate: On{{property.Name}}Validate{{ENDIF}}{{IF(property.Coerce)}},
    coerce: On{{property.Name}}Coerce{{ENDIF}} );

[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public {{property.Type}} {{property.Name}}
{
    get => GetValue({{property.Name}}Property);
    set => SetValue({{property.Name}}Property, value);
}{{IF(property.Coerce)}}
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
private static {{property.Type}} On{{property.Name}}Coerce( AvaloniaObject control, {{property.Type}} value)
    => (({{item.Definition}})control).On{{property.Name}}Coerce( value );
{{ENDIF}}
""";
#pragma warning restore
        }

        /// <summary>
        /// Emits a DirectProperty whose getter lambda reads the CLR property; the setter lambda is
        /// left out when IsReadOnly is set. The CLR property stores into _{Name} and raises change
        /// notifications through SetAndRaise from a private setter. The _{Name} field is emitted
        /// only when no user field exists, and only then does DefaultValue become its initializer,
        /// e.g. private int _Count = 5;.
        /// </summary>
        private static FormattableString RenderDirectProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;
#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public static readonly DirectProperty<{{item.Definition}}, {{property.Type}}> {{property.Name}}Property = AvaloniaProperty.RegisterDirect<{{item.Definition}}, {{property.Type}}>(
    name: "{{property.Name}}",                
    getter: c => c.{{property.Name}}{{IF(!property.IsReadOnly)}},
    setter: (c, v) => c.{{property.Name}} = v{{ENDIF}}{{IF(property.UnsetValue != null)}},
    unsetValue: {{property.UnsetValue}}{{ENDIF}}{{IF(property.DefaultBindingMode != null)}},
    defaultBindingMode: {{property.DefaultBindingMode}}{{ENDIF}}{{IF(property.EnableDataValidation)}},
    enableDataValidation: true{{ENDIF}} );
{{IF(!property.HasBackingField)}}
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
private {{property.Type}} _{{property.Name}}{{IF(property.DefaultValue != null)}} = {{property.DefaultValue}}{{ENDIF}};
{{ENDIF}}
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public {{property.Type}} {{property.Name}}
{
    get => _{{property.Name}};
    private set { SetAndRaise( {{property.Name}}Property, ref _{{property.Name}}, value); }
}

""";
#pragma warning restore
        }

        /// <summary>
        /// Emits a styled property reused from Target through AddOwner, plus the coerce wrapper
        /// when needed. Unlike the other styled templates, it generates no CLR property.
        /// </summary>
        private static FormattableString RenderStyledOwnerProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            // Collects only the metadata arguments that are present, so the joined list has commas
            // only between items.
            List<string> variables = new();

            if (!string.IsNullOrEmpty(property.DefaultValue))
            {
                variables.Add($"defaultValue: {property.DefaultValue}");
            }

            if (!string.IsNullOrEmpty(property.DefaultBindingMode))
            {
                variables.Add($"defaultBindingMode: {property.DefaultBindingMode}");
            }

            if(property.EnableDataValidation)
            {
                variables.Add($"enableDataValidation: true");
            }

            if (property.Coerce)
            {
                variables.Add($"coerce: On{property.Name}Coerce");
            }

            // Example: DefaultValue "5", Coerce true, Name "Size" and Type "double" give " new
            // StyledPropertyMetadata<double>( defaultValue: 5, coerce: OnSizeCoerce ) ". With no
            // entries, AddOwner is called with no arguments. Empty strings count as absent here,
            // unlike the null checks in the other templates.
            var metadata = variables.Any() ? $" new StyledPropertyMetadata<{property.Type}>( {string.Join(", ", variables)} ) " : "";
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;

#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public static readonly StyledProperty<{{property.Type}}> {{property.Name}}Property = 
    {{property.Target}}.{{property.Name}}Property.AddOwner<{{item.Definition}}>({{metadata}});
{{IF(property.Coerce)}}
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
private static {{property.Type}} On{{property.Name}}Coerce( AvaloniaObject control, {{property.Type}} value)
    => (({{item.Definition}})control).On{{property.Name}}Coerce( value );
{{ENDIF}}
""";
#pragma warning restore
        }

        /// <summary>
        /// Emits a direct property reused from Target through AddOwner, with its own getter and
        /// optional setter lambdas. It also emits the same backing field and SetAndRaise accessor
        /// as RenderDirectProperty.
        /// </summary>
        private static FormattableString RenderDirectOwnerProperty(PropertiesClassDetails item, PropertyDetails property)
        {
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;
#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public static readonly DirectProperty<{{item.Definition}}, {{property.Type}}> {{property.Name}}Property = {{property.Target}}.{{property.Name}}Property.AddOwner<{{item.Definition}}>(
    getter: c => c.{{property.Name}}{{IF(!property.IsReadOnly)}},
    setter: (c, v) => c.{{property.Name}} = v{{ENDIF}}{{IF(property.UnsetValue != null)}},
    unsetValue: {{property.UnsetValue}}{{ENDIF}}{{IF(property.DefaultBindingMode != null)}},
    defaultBindingMode: {{property.DefaultBindingMode}}{{ENDIF}}{{IF(property.EnableDataValidation)}},
    enableDataValidation: true{{ENDIF}} );
{{IF(!property.HasBackingField)}}            
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
private {{property.Type}} _{{property.Name}}{{IF(property.DefaultValue != null)}} = {{property.DefaultValue}}{{ENDIF}};
{{ENDIF}}
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public {{property.Type}} {{property.Name}}
{
    get => _{{property.Name}};
    private set { SetAndRaise( {{property.Name}}Property, ref _{{property.Name}}, value); }
}

""";
#pragma warning restore
        }

        /// <summary>
        /// Emits a RoutedEvent&lt;T&gt; field named {Name}Event, a CLR event whose add and remove
        /// go through AddHandler and RemoveHandler, and a protected virtual On{Name} that raises
        /// the event. The routingStrategy argument is dropped when RoutingStrategy is null.
        /// </summary>
        private static FormattableString RenderRoutedEvent(PropertiesClassDetails item, PropertyDetails property)
        {
            var version = typeof(AvaloniaPropertyGenerator).Assembly.GetName().Version.ToString();
            var attributeName = typeof(AvaloniaPropertyGenerator).FullName;
#pragma warning disable format
            return
$$"""
[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
            public static readonly RoutedEvent<{{property.Type}}> {{property.Name}}Event = RoutedEvent.Register<{{item.Definition}}, {{property.Type}}>(
    name: "{{property.Name}}"{{IF(property.RoutingStrategy != null)}},
    routingStrategy: {{property.RoutingStrategy}}{{ENDIF}} );

[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
public event EventHandler<{{property.Type}}> {{property.Name}}
{
    add => AddHandler( {{property.Name}}Event, value );
    remove => RemoveHandler( {{property.Name}}Event, value );
}

[global::System.CodeDom.Compiler.GeneratedCode("{{attributeName}}", "{{version}}")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
protected virtual void On{{property.Name}}({{property.Type}} args)
    => RaiseEvent(args);
""";
#pragma warning restore
        }

        /// <summary>
        /// Produces one source file for each distinct class value delivered by the pipeline.
        /// </summary>
        private static void Execute(
          SourceProductionContext context,
          PropertiesClassDetails item)
        {
            // Stops before rendering once the compilation has been cancelled.
            context.CancellationToken.ThrowIfCancellationRequested();

            // The templates' IF/ENDIF symbols come from CodegenCS and are resolved when the
            // FormattableString is written through its writer.
            using var writer = new CodegenTextWriter();

            writer.Write(GenerateCode(item));

            // One file per class; the namespace keeps same-named classes apart.
            context.AddSource($"{item.Namespace}.{item.Name}.AvaloniaProperties.g.cs",
                SourceText.From(writer.GetContents(), Encoding.UTF8, SourceHashAlgorithm.Sha1));
        }
    }
}
