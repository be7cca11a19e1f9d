/*
 * Generates a second partial part for each partial class marked with the observable attributes,
 * adding change-notification events, helper methods and observable properties. Initialize selects
 * the classes, GetClassDetails reduces each class symbol to an ObservableClassDetails value made
 * of strings, flags and PropertyDetails entries, and Execute renders that value through
 * GenerateCode and RenderProperty into one source file. Properties come from two places: generic
 * property attributes on the class, which also get a generated backing field, and
 * underscore-prefixed fields with the non-generic property attribute, which reuse that field.
 * Events and helpers are emitted only when name checks find the class lacks them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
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

namespace Platform.DependencyInjection.SourceGenerators.Generators;

/// <summary>
/// Observable generator
/// </summary>
[Generator]
public class ObservableGenerator : IIncrementalGenerator
{
    /// <summary>
    /// Metadata names, compared as text against attribute class names; the backtick-1 suffix is how
    /// metadata spells a generic type with one type parameter.
    /// </summary>
    public const string GenerateObservableAttributeName = "Platform.DependencyInjection.GenerateObservableAttribute";
    public const string GenerateObservablePropertyAttributeName = "Platform.DependencyInjection.GenerateObservablePropertyAttribute";
    /// <summary>
    /// The non-generic property attribute is absent from Attributes below, so it never selects a
    /// class by itself; it is only read from fields of a class already picked up by one of the
    /// listed names.
    /// </summary>
    public const string GenerateObservablePropertyOfTAttributeName = "Platform.DependencyInjection.GenerateObservablePropertyAttribute`1";

    /// <summary>
    /// define the attributes we want to catch
    /// </summary>
    public static readonly string[] Attributes = 
    {
        GenerateObservableAttributeName,
        GenerateObservablePropertyOfTAttributeName
    };

    /// <inheritdoc />
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // select each property that is in a class that has the attribute Observable
        var forProperties = context.SyntaxProvider
            .ForAttributesWithMetadataNames<ObservableClassDetails>(
                Attributes, 
                static (syntaxNode, _) => syntaxNode.IsPartialClass(), 
                static (syntaxContext, cancel) => GetClassDetails(syntaxContext, cancel));

        // All details are gathered, then equal values are dropped by record equality, so a class
        // yielding the same details more than once is rendered once and AddSource never sees a
        // repeated hint name for it.
        var allProperties = forProperties
            .Collect()
            .SelectMany(static (o, _) => o.Distinct());

        // The hint name holds the namespace, so classes of one name in two namespaces do not clash.
        context.RegisterSourceOutput(allProperties, Execute);
    }

    /// <summary>
    /// Looks only at members declared on this class, not inherited ones, for an instance method
    /// named On{name}Changed whose two parameters both equal the property type exactly. For
    /// property Title of type string, void OnTitleChanged(string, string) matches. The return type
    /// is not checked. A match is passed as the Action&lt;T,T&gt; callback in the generated setter.
    /// </summary>
    private static bool HasChangedMethod(INamedTypeSymbol classSymbol, string name, ITypeSymbol type)
    {
        return classSymbol
            .GetMembers()
            .Any(m => m is IMethodSymbol method &&
                      method.Name == "On" + name + "Changed" &&
                      !method.IsStatic &&
                      method.Parameters.Length == 2 &&
                      method.Parameters[0].Type.Equals(type, SymbolEqualityComparer.Default) &&
                      method.Parameters[1].Type.Equals(type, SymbolEqualityComparer.Default));
    }
    
    /// <summary>
    /// Runs once per matched class and returns only strings, flags and equatable collections, so
    /// the incremental pipeline can compare results between runs and skip rendering unchanged
    /// classes.
    /// </summary>
    private static ObservableClassDetails GetClassDetails(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        // get the class definition
        var classDeclarationSyntax = (BaseTypeDeclarationSyntax)context.TargetNode;
        // Assumes the attribute target is a named type, which holds because the predicate only
        // admits partial classes.
        var classSymbol = (INamedTypeSymbol)context.TargetSymbol;
        var semanticModel = context.SemanticModel;

        // get details about our class
        var name = classSymbol.Name;
        // An empty result means the global namespace; GenerateCode then omits the namespace line
        // and the Definition trimming below is skipped.
        var namespaceName = classDeclarationSyntax.GetNamespace();

        // find all members
        var members = classSymbol.GetMembers();
        // members.Length is only a starting capacity; the list can hold fewer entries.
        var result = new List<PropertyDetails>(members.Length);
        
        // check if class has notify changing
        var implementNotifyChanging = !classSymbol.AllInterfaces.Any(i => i.Name == "INotifyPropertyChanging");
        var implementNotifyChanged = !classSymbol.AllInterfaces.Any(i => i.Name == "INotifyPropertyChanged");
        // Each flag tests for its own method, so a class that declares OnPropertyChange or
        // SetPropertyValue itself gets no generated copy of that one method.
        var implementPropertyChange = !classSymbol.GetMembers("OnPropertyChange").Any();
        var implementPropertySet = !classSymbol.GetMembers("SetPropertyValue").Any();

        // find all the auto properties
        foreach (var data in classSymbol
                     .GetAttributes()
                     .Where(a => a.AttributeClass?.ToString().StartsWith(GenerateObservablePropertyAttributeName) ?? false))
        {
            // get the syntax
            var syntax = data.GetSyntax(cancellationToken);
            // Attributes without reachable syntax are skipped, because the type argument and
            // initial value are read as source text.
            if (syntax == null)
                continue;

            // get the name
            var propertyName = data.GetAttributeValue<string>("propertyName", 0, "");
            // propertyType is the generic argument as written in source, not a resolved symbol,
            // and becomes the property type text in the output.
            var propertyType = syntax.GetAttributeGenericTypeArgument(0);
            if (string.IsNullOrEmpty(propertyName) && propertyType?.StartsWith("I") == true)
                propertyName = propertyType.Substring(1);
            
            // ignore if no name or type
            if (string.IsNullOrEmpty(propertyName) || propertyType == null)
                continue;
                
            // get more details from attributes
            var initialValue = syntax.GetAttributeDeclaration("initialValue", 1);
            // On the class form the positions are name 0, initial value 1, accessibility 2; the
            // field form below uses a different order.
            var accessibility = data.GetAttributeValue<string>("accessibility", 2, "public");
                    
            // build the actual accessibility level
            var extended = new List<string>();

            // if the container class is static only allow a static accessor
            if (classSymbol.IsStatic && !accessibility.Contains("static"))
                extended.Add("static");

            // add manual accessibility
            if (!string.IsNullOrEmpty(accessibility))
                extended.Add(accessibility);

            // find the real type implemented
            var type = data.GetAttributeGenericTypeArgument(0);
            
            // add to the list
            result.Add(new PropertyDetails(propertyName, propertyType, false, string.Join(" ", extended), initialValue, HasChangedMethod(classSymbol, propertyName, type)));
        }

        // Second source of properties: only fields whose names start with an underscore and whose
        // attribute class name equals the non-generic name exactly.
        foreach (var item in members)
        {
            // It is a variable
            if (item is IFieldSymbol field && field.Name.StartsWith("_"))
            {
                // it has the property
                var data = field.GetAttributes().FirstOrDefault(a => a.AttributeClass?.ToString() == GenerateObservablePropertyAttributeName);
                // Underscore fields without the attribute are ordinary fields and are left alone.
                if (data == null)
                    continue;
                
                // get more details from attributes
                var accessibility = data.GetAttributeValue<string>("accessibility", 0, "public");
                // Here accessibility is position 0 and name position 1; with no name the
                // underscore is cut off and nothing else changes, e.g. field _Title gives property
                // Title.
                var propertyName = data.GetAttributeValue<string>("propertyName", 1, field.Name.Substring(1));

                // build the actual accessibility level
                var extended = new List<string>();

                // if the container class is static only allow a static accessor
                if (classSymbol.IsStatic && !accessibility.Contains("static"))
                    extended.Add("static");

                // add manual accessibility
                if (!string.IsNullOrEmpty(accessibility))
                    extended.Add(accessibility);

                // add to the list
                result.Add(new PropertyDetails(propertyName, field.Type.ToString(), true, string.Join(" ", extended), HasChangedMethod(classSymbol, propertyName, field.Type), field.Name));
            }
        }
        
        // Definition is the full type name with the namespace prefix and its dot cut off, e.g.
        // "A.B.Outer.Inner" in namespace "A.B" gives "Outer.Inner". This assumes the symbol name
        // begins with the syntax namespace; in the global namespace there is nothing to cut.
        return new ObservableClassDetails(name, namespaceName, namespaceName.Length == 0 ? classSymbol.ToString() : classSymbol.ToString().Substring(namespaceName.Length + 1), implementNotifyChanging, implementNotifyChanged, implementPropertyChange, implementPropertySet, classSymbol.IsStatic, result);
    }

    /// <summary>
    /// Emits the class shell; the CodegenCS IF and ENDIF markers keep or drop each block by its
    /// flag. The generated SetPropertyValue returns false without events when old and new values
    /// are equal or when OnPropertyChange returns false, which is a veto point for derived classes.
    /// Otherwise it calls the callback with old and new values, raises changing, assigns, then
    /// raises changed. It calls OnPropertyChanging and OnPropertyChanged whether or not they were
    /// generated, so a class that already has the interfaces must supply methods of those names.
    /// </summary>
    private static FormattableString GenerateCode(ObservableClassDetails item)
    {
        // define how the code will be gerenated
        RenderEnumerableOptions options = new() { BetweenItemsBehavior = ItemsSeparatorBehavior.EnsureFullEmptyLine };

        // now build the list of interfaces must be implemented
        StringBuilder sb = new();
        
        // The base list is assembled by hand so that it is empty, one interface, or both separated
        // by a comma, e.g. " : INotifyPropertyChanging, INotifyPropertyChanged". A static class
        // cannot implement interfaces, so it gets none.
        if (item.ImplementNotifyChanging || item.ImplementNotifyChanged)
            sb.Append(" : ");
        
        if (item.ImplementNotifyChanging)
            sb.Append(nameof(System.ComponentModel.INotifyPropertyChanging));
        
        if (item.ImplementNotifyChanging && item.ImplementNotifyChanged)
            sb.Append(", ");
        
        if (item.ImplementNotifyChanged)
            sb.Append(nameof(System.ComponentModel.INotifyPropertyChanged));

        // the assembly version and assembly name to be used in the GeneratedCode parameters of several methods
        string generatorVersion =
            typeof(ObservableGenerator).Assembly.GetName().Version.ToString();
        // Both values are stamped into every GeneratedCode attribute in the output.
        string generatorName = typeof(ObservableGenerator).FullName;

        // A static class gets static members: its properties are static, and it can have no
        // instance, virtual or protected members.
        var @static = item.IsStatic ? "static " : "";
        // Non-static classes get protected virtual helpers that derived classes can override; a
        // static class cannot have virtual or protected members, so its helpers are private
        // static.
        var modifiers = item.IsStatic ? "private static" : "protected virtual";
        // Static events have no instance to pass, so static classes raise them with a null sender.
        var sender = item.IsStatic ? "null" : "this";

        // generate code
        return $$"""
                 using System;
                 using System.ComponentModel;
                 using System.Runtime.CompilerServices;
                 {{IF(item.ImplementPropertySet)}}using Platform;
                 {{ENDIF}}
                 {{IF(item.Namespace.Length > 0)}}namespace {{item.Namespace}};{{ENDIF}}
                 
                 partial class {{item.Definition}}{{(item.IsStatic ? "" : sb.ToString())}}
                 {{{IF(item.ImplementNotifyChanging)}}                
                     /// <summary>
                     /// Signals a property is changing
                     /// </summary>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     public {{@static}}event PropertyChangingEventHandler? PropertyChanging;
                 
                     /// <summary>
                     /// Send property changing
                     /// </summary>
                     /// <param name="name"></param>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     {{modifiers}} void OnPropertyChanging(object sender, PropertyChangingEventArgs args)
                         => PropertyChanging?.Invoke(sender, args);
                 {{ENDIF}}{{IF(item.ImplementNotifyChanged)}}
                     /// <summary>
                     /// Signals a property changed
                     /// </summary>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     public {{@static}}event PropertyChangedEventHandler? PropertyChanged;
                 
                     /// <summary>
                     /// Send property changed
                     /// </summary>
                     /// <param name="name"></param>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     {{modifiers}} void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
                         => PropertyChanged?.Invoke(sender, args);
                 {{ENDIF}}{{IF(item.ImplementPropertyChange)}}
                     /// <summary>
                     /// Catch property changes
                     /// </summary>
                     /// <typeparam name="T"></typeparam>
                     /// <param name="name"></param>
                     /// <param name="oldvalue"></param>
                     /// <param name="newvalue"></param>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     {{modifiers}} bool OnPropertyChange<T>(string name, T oldvalue, T newvalue)
                         => true;
                 {{ENDIF}}{{IF(item.ImplementPropertySet)}}
                     /// <summary>
                     /// Set new property value
                     /// </summary>
                     /// <typeparam name="T"></typeparam>
                     /// <param name="value"></param>
                     /// <param name="newvalue"></param>
                     /// <param name="name"></param>
                     [global::System.CodeDom.Compiler.GeneratedCode("{{generatorName}}", "{{generatorVersion}}")]
                     [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                     {{modifiers}} bool SetPropertyValue<T>(ref T value, T newvalue, Action<T,T>? callback = null, [CallerMemberName] string name = null)
                     {
                         // must have changed
                         if (Object.Equals(value, newvalue)) return false;
                 
                         // signal property change
                         if (!OnPropertyChange(name, value, newvalue))
                             return false;
                 
                         // create event arguments
                         var args1 = new PropertyValueChangingEventArgs(name, value, newvalue);
                         var args2 = new PropertyValueChangedEventArgs(name, value, newvalue);
                 
                         // callback
                         callback?.Invoke(value, newvalue);
                 
                         // signal about to change
                         OnPropertyChanging({{sender}}, args1);
                         value = newvalue;
                         OnPropertyChanged({{sender}}, args2);
                 
                         // return OK
                         return true;
                     }
                 {{ENDIF}}
                     {{item.Properties.Select(RenderProperty).Render(options)}}
                 }
                 """;
    }

    /// <summary>
    /// Renders one property whose getter returns the backing field and whose setter goes through
    /// SetPropertyValue, adding On{Name}Changed as the callback only when HasChangedMethod found
    /// it. The backing field is emitted only for class-level properties, since field-backed ones
    /// already have theirs. The trailing partial method line is written as a comment and declares
    /// nothing.
    /// </summary>
    private static FormattableString RenderProperty(PropertyDetails property)
    {
        // The generated backing field follows the property: static when the accessibility text
        // contains static, private either way.
        var staticKeyword = property.Accessibility.Contains("static") ? "private static" : "private";
        // The initial value is copied as source text, e.g. InitialValue 5 with type int and name
        // Count yields private int _Count = 5;.
        var initialValue = property.InitialValue == null ? "" : " = " + property.InitialValue;
        
        // the assembly version and assembly name to be used in the GeneratedCode parameters of several methods
        string generatorVersion = 
            typeof(ObservableGenerator).Assembly.GetName().Version.ToString();
        string generatorName = typeof(ObservableGenerator).FullName;
        
        // Three dollar signs make triple braces the interpolation marker, so the single braces of
        // the property body stay literal.
        return $$$"""
                  [global::System.CodeDom.Compiler.GeneratedCode("{{{generatorName}}}", "{{{generatorVersion}}}")]
                  {{{property.Accessibility}}} {{{property.Type}}} {{{property.Name}}}
                  {
                      get => {{{property.Field}}};
                      set => SetPropertyValue( ref {{{property.Field}}}, value{{{IF(property.HasChanged)}}}, On{{{property.Name}}}Changed{{{ENDIF}}} );
                  }
                  {{{IF(!property.HasField)}}}
                  [global::System.CodeDom.Compiler.GeneratedCode("{{{generatorName}}}", "{{{generatorVersion}}}")]
                  {{{staticKeyword}}} {{{property.Type}}} _{{{property.Name}}}{{{initialValue}}};
                  {{{ENDIF}}}
                  // partial void On{{{property.Name}}}Changed({{{property.Type}}} oldValue, {{{property.Type}}} newValue);
                  """;
    }

    /// <summary>
    /// Renders one class; runs for every distinct ObservableClassDetails produced by the pipeline.
    /// </summary>
    private static void Execute(SourceProductionContext context, ObservableClassDetails item)
    {
        // Stops early when the compilation is cancelled, before any text is built.
        context.CancellationToken.ThrowIfCancellationRequested();

        // generate the code
        using var output = new CodegenTextWriter();
        // The FormattableString is written through CodegenTextWriter so the IF, ENDIF and Render
        // markers in it are processed rather than printed.
        output.Write(GenerateCode(item));
        
        // write out generated code
        // Namespace and definition, generic brackets replaced, keep the hint name unique.
        context.AddSource($"{item.Namespace}.{item.Definition.Replace('<', '{').Replace('>', '}')}.Observable.g.cs", SourceText.From(output.GetContents(), Encoding.UTF8));
    }
    
    /// <summary>
    /// Details about the class
    /// </summary>
    private readonly record struct ObservableClassDetails
    {
        /// <summary>
        /// All inputs are stored as is, except the property list, which is converted for value
        /// equality.
        /// </summary>
        public ObservableClassDetails(string name, 
            string @namespace, 
            string definition, 
            bool implementNotifyChanging,
            bool implementNotifyChanged,
            bool implementPropertyChange,
            bool implementPropertySet,
            bool isStatic,
            List<PropertyDetails> properties)
        {
            Name = name;
            Namespace = @namespace;
            Definition = definition;
            ImplementNotifyChanging = implementNotifyChanging;
            ImplementNotifyChanged = implementNotifyChanged;
            ImplementPropertyChange = implementPropertyChange;
            ImplementPropertySet = implementPropertySet;
            IsStatic = isStatic;
            // A List compares by reference under the record's generated equality, so the
            // properties are copied into an array and wrapped in EquatableArray for the
            // incremental pipeline to compare results.
            Properties = new(properties.ToArray());
        }

        public readonly string Name;
        public readonly string Namespace;
        public readonly string Definition;
        /// <summary>
        /// The four Implement flags each mean the member is missing from the class and will be
        /// generated.
        /// </summary>
        public readonly bool ImplementNotifyChanging;
        public readonly bool ImplementNotifyChanged;
        public readonly bool ImplementPropertyChange;
        public readonly bool ImplementPropertySet;
        /// <summary>
        /// Drives static members, a null sender and the dropped interface list in GenerateCode.
        /// </summary>
        public readonly bool IsStatic;
        public readonly EquatableArray<PropertyDetails> Properties;
    }
    
    /// <summary>
    /// Property details
    /// </summary>
    private readonly record struct PropertyDetails
    {
        /// <summary>
        /// Used for field-backed properties: Field is the existing field's own name and there is
        /// never an initial value.
        /// </summary>
        public PropertyDetails(string name, string type, bool hasField, string accessibility, bool hasChangedMethod, string field)
        {
            InitialValue = null;
            Field = field;
            Name = name;
            Type = type;
            HasField = hasField;
            Accessibility = accessibility;
            HasChanged = hasChangedMethod;
        }
        
        /// <summary>
        /// Used for class-level properties: the backing field name is derived as an underscore plus
        /// the property name, e.g. Logger gives _Logger, which RenderProperty then declares.
        /// </summary>
        public PropertyDetails(string name, string type, bool hasField, string accessibility, string initialValue = null, bool hasChangedMethod = false)
        {
            Name = name;
            Type = type;
            HasField = hasField;
            Accessibility = accessibility;
            InitialValue = initialValue;
            HasChanged = hasChangedMethod;
            Field = "_" + name;
        }

        public readonly string Name;
        public readonly string Type;
        /// <summary>
        /// True when the class already declares the backing field, so RenderProperty emits no field
        /// of its own.
        /// </summary>
        public readonly bool HasField;
        /// <summary>
        /// Source text placed after an equals sign on the generated field; null means no
        /// initializer.
        /// </summary>
        public readonly string InitialValue;
        /// <summary>
        /// Space-joined modifiers placed before the property type, e.g. static public in a static
        /// class.
        /// </summary>
        public readonly string Accessibility;
        public readonly bool HasChanged;
        /// <summary>
        /// Name of the field the accessor reads and passes by ref to SetPropertyValue.
        /// </summary>
        public readonly string Field;
    }
}
