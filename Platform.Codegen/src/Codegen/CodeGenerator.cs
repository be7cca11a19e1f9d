/*
 * Abstract base for generators. The constructor sets up a logger when a logger factory is
 * available, an empty CodegenCS context, and JSON options that resolve types through the type
 * mapper; derived classes put their work in RunAsync. The folder properties build on each other:
 * CodeGenFolder walks up from the working directory to the parent of "bin", SolutionFolder climbs
 * on to the first folder holding a .sln file, and TargetFolder searches below that for
 * TargetProject. The remaining helpers read embedded resources, JSON and XML text, and copy
 * same-named properties between objects.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.Services;
using CodegenCS;
using Platform.Converters;
using Platform.Codegen.Converters;

namespace Platform.Codegen;
using ITypeMapper = Platform.DependencyInjection.ITypeMapper;

/// <summary>
/// Base of the Code generator.
/// </summary>
[Singleton(typeof(CodeGenerator))]
[GenerateService<IPluralizer>]
[GenerateService<ITypeMapper>]
public abstract partial class CodeGenerator
{
    #region Constructors

    protected CodeGenerator()
    {
        // When ServiceProvider gives no logger factory, Logger stays null, which is why each later
        // use is written as Logger?.
        Logger = ServiceProvider?.GetService<ILoggerFactory>()?.CreateLogger<CodeGenerator>(GetType());
        Context = new CodegenContext("");
        // The prefix is passed as a lambda, so Name is read only when the lambda runs, not here in
        // the base constructor.
        Logger?.SetMessagePrefix(() => $"[{Name}] ");
        // Named float literals such as NaN are accepted, properties holding default values are
        // left out when writing, and types resolve through the type mapper.
        JsonOptions = new()
        {
            NumberHandling  = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingDefault,
            TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(TypeMapper),
        };
        // Enums are read and written as names, and TimeSpan as ISO 8601 durations; JSON comments
        // are skipped when reading.
        JsonOptions.Converters.Add(new JsonStringEnumConverter());
        JsonOptions.Converters.Add(new JsonKeyValuePairListOrArrayConverter());
        JsonOptions.Converters.Add(new Iso8601TimeSpanConverter());
        JsonOptions.ReadCommentHandling = JsonCommentHandling.Skip;
    }

    #endregion

    #region Fields

    protected readonly ILogger Logger;

    public abstract Task RunAsync(CancellationToken cancellationToken = default);

    protected readonly CodegenCS.ICodegenContext Context;

    protected readonly JsonSerializerOptions JsonOptions;

    #endregion

    #region Properties
    
    /// <summary>
    /// Defaults to the runtime type name and appears in every log prefix.
    /// </summary>
    public virtual string Name => GetType().Name;

    public virtual bool IsEnabled => true;

    public string? TargetProject { get; set; }
    
    public virtual string[] Requirements => Array.Empty<string>();


    public string? CodeGenFolder
    {
        get
        {
            // Example: from C:\src\Gen\bin\Debug\net8.0 the loop stops at C:\src\Gen\bin, and the
            // next step returns C:\src\Gen.
            string? dir = Directory.GetCurrentDirectory();
            while (dir != null && !dir.EndsWith($"{Path.DirectorySeparatorChar}bin", StringComparison.InvariantCultureIgnoreCase))
                dir = Directory.GetParent(dir)?.FullName;
            // Stays null when no ancestor folder ends in "bin".
            dir = dir == null ? null : Directory.GetParent(dir)?.FullName;  
            return dir;
        }
    }

    public string? SolutionFolder
    {
        get
        {
            string? dir = CodeGenFolder;
            // The search starts with CodeGenFolder itself and looks only at files directly in each
            // folder; it returns null when no ancestor holds a .sln file.
            while (dir != null && !Directory.GetFiles(dir).Any(f =>f.EndsWith(".sln", StringComparison.InvariantCultureIgnoreCase)))
                dir = Directory.GetParent(dir)?.FullName;
            return dir;
        }
    }

    public string? TargetFolder => GetProjectFolder(TargetProject ?? String.Empty); 

    #endregion
    
    
    #region Methods
    
    public string? GetProjectFolder(string name)
    {
        string? folder = SolutionFolder;
        // This checks TargetProject rather than name, so every lookup returns null until
        // TargetProject is set.
        if( folder == null || TargetProject == null)
            return null;

        // Searches every subfolder of the solution and takes the first match in enumeration order.
        // Example: name "Api" matches C:\src\Api but not C:\src\MyApi, because a backslash must
        // come right before the name.
        return Directory.GetDirectories(folder, "*.*", SearchOption.AllDirectories)
            .FirstOrDefault(c => c.EndsWith("\\" + name, StringComparison.InvariantCultureIgnoreCase));
    }

    protected string[] FindResources(Assembly? assembly = null)
    {
        assembly ??= GetType().Assembly;
        return assembly.GetManifestResourceNames();
    }

    protected string? LoadResource(string name, Assembly? assembly = null)
    {
        assembly ??= GetType().Assembly;
        // Matches by suffix, so "model.json" finds "Gen.Templates.model.json"; when several names
        // match, the first one wins.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name));
        if (resourceName == null)
            return null;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;
        using var streamReader = new StreamReader(stream);
        return streamReader.ReadToEnd();
    }

    protected Type? LoadJsonFile<Type>(ITypeMapper mapper, string path)
    {
        // Starts from a copy of the shared options, keeping their converters, but swaps in a
        // resolver built from the given mapper.
        var options = new JsonSerializerOptions(JsonOptions)
        {
            NumberHandling  = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingDefault,
            TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper)
        };
        options.Converters.Add(new JsonStringEnumConverter());
        Logger?.Debug(path);
        return JsonSerializer.Deserialize<Type>(File.ReadAllText(path),options);
    }

    protected Type? LoadJsonText<Type>(ITypeMapper mapper, string text)
    {
        var options = new JsonSerializerOptions(JsonOptions)
        {
            NumberHandling  = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingDefault,
            TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper)
        };
        options.Converters.Add(new JsonStringEnumConverter());      
        // Null or empty text returns default without calling the serializer.
        if (String.IsNullOrEmpty(text))
            return default;

        return JsonSerializer.Deserialize<Type>(text, options);
    }
    
    protected System.Xml.Linq.XDocument LoadXmlText(string text)
    {
        using StringReader sr = new StringReader(text);
        return System.Xml.Linq.XDocument.Load(sr);
    }

    protected TTarget CopyObject<TTarget>(object resource) where TTarget : new()
    {
        var result = new TTarget();
        // Only public properties found by name on both types are copied, and result keeps its
        // constructor defaults for everything else.
        doLoop(resource.GetType().GetProperties());
            
        void doLoop(PropertyInfo[] properties)
        {
            foreach (PropertyInfo property in properties)
            {
                var target = typeof(TTarget).GetProperty(property.Name);
                if (target == null) 
                    continue;

                var value = property.GetValue(resource);
                // A null source value is skipped, so the target keeps its default instead of being
                // set to null.
                if (value == null) continue;

                if (property.PropertyType == target.PropertyType)
                    target.SetValue(result, value);
                else
                {
                    try
                    {
                        // Example: an int 5 copied into a string property becomes "5"; a failed
                        // conversion, such as "abc" into an int, is swallowed and the default
                        // stays.
                        var converted = Convert.ChangeType(value, target.PropertyType);
                        target.SetValue(result, converted);
                    }
                    catch { /* Ignore convert errors */}
                }
            }
        }

        return result;
    }

    #endregion
}
