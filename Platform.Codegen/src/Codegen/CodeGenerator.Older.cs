/*
 * Provides the base for generators that draw their logger, type mapper and pluralizer from a
 * static service provider, throwing at construction when the mapper or pluralizer is missing. The
 * folder properties build on each other: CodeGenFolder walks up from the working directory past a
 * "bin" folder, SolutionFolder continues up to the first folder holding a .sln file, and
 * TargetFolder searches below that for a directory named after TargetProject. Subclasses implement
 * RunAsync and use the helpers to read embedded resources, JSON with mapper-driven type resolution
 * and XML text, and to copy same-named properties between objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.CodeGen;
using Platform.DependencyInjection;
using Platform.Hosting;
using Platform.Logging;
using Platform.Services;

namespace Platform.CodeGen {
    using ITypeMapper = Platform.DependencyInjection.ITypeMapper;
    [Singleton(typeof(CodeGenerator))]
    public abstract class CodeGenerator {
        /// <summary>
        /// Static, so it must be set before any subclass is constructed; when it is null the
        /// constructor throws for the type mapper.
        /// </summary>
        [ApplicationServiceProvider] private static IServiceProvider ApplicationServiceProvider { get; set; }

        protected readonly ILogger        Logger;
        protected readonly ITypeMapper    TypeMapper;
        protected readonly IPluralizer    Pluralizer;
        /// <summary>
        /// Defaults to the runtime type name, which the host compares against other generators'
        /// Requirements and against the exclusion list.
        /// </summary>
        public virtual     string         Name         { get { return this.GetType().Name; } }
        public virtual     bool           IsEnabled    { get { return true; } }
        /// <summary>
        /// Names of generators that must run before this one; empty by default.
        /// </summary>
        public virtual     String[]       Requirements { get { return Array.Empty<string>(); } }
        public string TargetProject { get; set; }
        public string CodeGenFolder {
            get {
                var dir = Directory.GetCurrentDirectory();
                while (dir != null && !dir.EndsWith($"{Path.DirectorySeparatorChar}bin", StringComparison.InvariantCultureIgnoreCase))
                    dir = Directory.GetParent(dir)?.FullName;

                // Steps one level above the first ancestor folder named "bin", so running from
                // <root>/bin/Debug/net7.0 yields <root>. If no "bin" ancestor exists, dir is null
                // here and stays null.
                dir = dir == null ? null : Directory.GetParent(dir)?.FullName;
                return dir;
            }
        }

        public string SolutionFolder {
            get {
                var dir = CodeGenFolder;
                // Stops at the first folder, starting with CodeGenFolder itself, that contains a
                // file ending in ".sln"; yields null if none exists or CodeGenFolder is null.
                while (dir != null && !Directory.GetFiles(dir).Any(f => f.EndsWith(".sln", StringComparison.InvariantCultureIgnoreCase)))
                    dir = Directory.GetParent(dir)?.FullName;
                return dir;
            }
        }
        /// <summary>
        /// An unset TargetProject becomes an empty name, but GetProjectFolder then returns null
        /// anyway because it checks TargetProject.
        /// </summary>
        public string TargetFolder => GetProjectFolder(TargetProject ?? String.Empty);

        /// <summary>
        /// Returns null when there is no solution folder or TargetProject is unset, whatever name
        /// is passed. Otherwise it searches every subdirectory recursively and returns the first
        /// whose path ends with a backslash followed by the name, compared case-insensitively.
        /// </summary>
        public string GetProjectFolder(string name) {
            var root = SolutionFolder;
            if (root == null || TargetProject == null) return null;
            return Directory.GetDirectories(root, "*.*", SearchOption.AllDirectories).FirstOrDefault(c => c.EndsWith("\\" + name, StringComparison.InvariantCultureIgnoreCase));
        }

        public abstract Task RunAsync(CancellationToken cancellationToken = default);

        protected string LoadResource(string name, Assembly assembly) {
            // A null assembly falls back to the assembly of the runtime subclass, not of this base
            // class.
            assembly ??= GetType().Assembly;
            // Single throws unless exactly one manifest resource name ends with the given name.
            var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(name));
            using (var stream = assembly.GetManifestResourceStream(resource)) {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream)) {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The type parameter is named Type, so inside this method and LoadJsonText that name
        /// refers to the generic argument, not System.Type.
        /// </summary>
        protected Type LoadJsonFile<Type>(ITypeMapper mapper, string path) {

            // Accepts named floating literals such as "NaN", reads enums from strings through the
            // converter added below, and resolves contract types through the given mapper.
            var serializerOptions = new JsonSerializerOptions {
                NumberHandling      =   JsonNumberHandling.AllowNamedFloatingPointLiterals,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper)
            };

            serializerOptions.Converters.Add(new JsonStringEnumConverter());
            Logger?.Debug(path);

            // File.ReadAllText throws if the path does not exist.
            return JsonSerializer.Deserialize<Type>(File.ReadAllText(path),serializerOptions);
        }
        protected Type LoadJsonText<Type>(ITypeMapper mapper, string text) {

            var serializerOptions = new JsonSerializerOptions {
                NumberHandling      =   JsonNumberHandling.AllowNamedFloatingPointLiterals,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper)
            };

            serializerOptions.Converters.Add(new JsonStringEnumConverter());
            Logger?.Debug();

            return JsonSerializer.Deserialize<Type>(text,serializerOptions);
        }
        protected XDocument LoadXmlText(string text) {
            using (var reader = new StringReader(text)) {
                return XDocument.Load(reader);

            }
        }

        /// <summary>
        /// Copies each public property of the source's runtime type onto the same-named property of
        /// a new TTarget. Null values are skipped and leave the target's default; identical types
        /// are assigned directly, and others go through Convert.ChangeType, so an int 5 lands in a
        /// string property as "5". A failed conversion or assignment inside the try is swallowed
        /// and that property stays unset.
        /// </summary>
        protected TTarget CopyObject<TTarget>(object resource) where TTarget : new() {
            TTarget             target         = new TTarget();
            foreach (var sourceProperty in resource
                .GetType().GetProperties()) {
                var targetProperty =
                    typeof(TTarget).GetProperty(sourceProperty.Name);
                if (targetProperty == null) continue;
                var value = sourceProperty.GetValue(resource);
                if (value == null) continue;
                if (sourceProperty.PropertyType == targetProperty.PropertyType) {
                    targetProperty.SetValue(target, value);
                    continue;
                }

                try {
                    var convert = Convert.ChangeType(value, targetProperty.PropertyType);
                    targetProperty.SetValue(target, convert);
                }
                catch { }
            }


            return target;
        }

        #region Logger

        protected CodeGenerator() {
            // Logger stays null when the provider or logger factory is absent, which is why its
            // calls use the null-conditional operator.
            Logger   =  ApplicationServiceProvider?.GetService<ILoggerFactory>()?.CreateLogger<CodeGenerator>(GetType());
            TypeMapper = ApplicationServiceProvider?.GetService<ITypeMapper>() ?? throw new InvalidOperationException("ITypeMapper or ServiceProvider not found");
            Pluralizer =  ApplicationServiceProvider?.GetService<IPluralizer>() ?? throw new InvalidOperationException("IPluralizer or ServiceProvider not found");
            // The prefix lambda reads Name on each message, so a subclass override of Name is
            // reflected.
            Logger?.SetMessagePrefix(() => $"[{Name}] ");
        }
        #endregion


    }
}
