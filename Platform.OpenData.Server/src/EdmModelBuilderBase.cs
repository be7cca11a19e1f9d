/*
 * Builds and caches the OData EDM model that an API endpoint serves. A subclass implements
 * OnUpdateModel, which runs while Builder holds a fresh ODataConventionModelBuilder. From there it
 * registers entity sets and calls AddOperationsFromAssembly or the Add*Action and Add*Function
 * helpers. These turn interface methods marked with OData action or function attributes into
 * operations and map their parameters and return types onto entity sets already in the builder.
 * Entity sets therefore need to be registered before the operations that return them. The XML
 * documentation helpers merge per-assembly doc files and copy summaries and remarks onto the
 * model's types and properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Batch;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.ModelBuilder;
using Platform.DependencyInjection;
using Platform.Edm;
using Platform.WebApi.OData;

namespace Platform.OpenData.Server
{
    /// <summary>
    /// Abstract base for one endpoint's model; the endpoint name, route and version come from the
    /// members below, and the model contents come from the subclass's OnUpdateModel.
    /// </summary>
    [Platform.DependencyInjection.Singleton(typeof(IEdmServerModelService))]
    public abstract class EdmModelBuilderBase : IEdmServerModelService
    {
        /// <summary>
        /// Static, so one provider is shared by every subclass; the discovery helpers fall back to
        /// empty results while it is null.
        /// </summary>
        [ApplicationServiceProvider]
        protected static IServiceProvider? ApplicationServiceProvider { get; set; }

        /// <summary>
        /// Runs inside UpdateModel, the only time Builder is non-null, so every helper that needs
        /// Builder must be called from here or from code it calls.
        /// </summary>
        protected abstract void OnUpdateModel();
        /// <summary>
        /// Cache behind Model; stays null until the first successful build.
        /// </summary>
        private Microsoft.OData.Edm.IEdmModel? EdmModel;

        public EdmModelBuilderBase()
        {
            // GetType returns the concrete subclass, so names come from the derived type, not from
            // this base.
            var type = GetType();

            var name = type.Name;
            var entitiesNamespace = type.Namespace;

            // Cuts the name at the first "Builder" and drops everything after it: "SalesBuilder"
            // gives "Sales", "SalesBuilderV2" also gives "Sales", and a type named "Builder" gives
            // an empty name. Names without "Builder" are kept whole.
            var index = name.IndexOf("Builder");
            if (index != -1)
            {
                name = name[..index];
            }

            Name = name;
            ContainerName = name;
            // A type in the global namespace has a null Namespace, so "Api.Entities" is used
            // instead.
            EntitiesNamespace = entitiesNamespace ?? "Api.Entities";
        }

        #region EndpointServices

        public virtual string Name { get; }
        public virtual int DisplayOrder => 0;
        /// <summary>
        /// Trailing ".0" parts are dropped, so 1.0 gives "v1", 2.5 gives "v2.5", 1.10 gives "v1.10"
        /// and 10.0 gives "v10".
        /// </summary>
        public virtual string Route => $"v{System.Text.RegularExpressions.Regex.Replace(Version.ToString(), @"(\.0)+$", "")}";
        /// <summary>
        /// With the default 1.0, Route yields "v1".
        /// </summary>
        public virtual Version Version => new Version(1, 0);

        /// <summary>
        /// Each invocation of the delegate registers its own transactional batch handler instance
        /// in the given service collection.
        /// </summary>
        public virtual Action<IServiceCollection>? ConfigureServices => (s =>
        {
            s.AddSingleton<ODataBatchHandler>(new ODataTransactionalBatchHandler());
        });

        #endregion EndpointServices

        /// <summary>
        /// Guards EdmModel so that concurrent first reads of Model do not build the model twice.
        /// </summary>
        private readonly object ModelLock = new object();

        /// <summary>
        /// The model is built once, on first access, and cached. This lazy assignment is
        /// synchronized, so only one thread runs UpdateModel.
        /// </summary>
        public Microsoft.OData.Edm.IEdmModel Model
        {
            get
            {
                lock (ModelLock)
                {
                    // If UpdateModel throws, nothing is assigned, EdmModel stays null, and the
                    // next access tries the build again.
                    return EdmModel ??= UpdateModel();
                }
            }
        }

        /// <summary>
        /// Non-null only during UpdateModel; the helpers throw NullReferenceException if called
        /// before or after.
        /// </summary>
        protected ODataConventionModelBuilder? Builder;

        private Microsoft.OData.Edm.IEdmModel UpdateModel()
        {
            // The model namespace and container name come from the virtual properties, so
            // overriding them in a subclass changes the generated names.
            Builder = new ODataConventionModelBuilder
            {
                Namespace = EntitiesNamespace,
                ContainerName = ContainerName
            };

            OnUpdateModel();

            // GetEdmModel turns everything registered in OnUpdateModel into the final model.
            var model = Builder.GetEdmModel();
            // Cleared after the build, so later calls to the helpers fail instead of changing a
            // builder whose model is already produced.
            Builder = null;
            return model;
        }

        protected virtual IEnumerable<Assembly> GetDocumentationAssemblies()
        {
            // Returns an empty sequence when no provider is set or the discovery service is not
            // registered.
            return ApplicationServiceProvider?.GetService<IXmlDocumentationDiscoveryService>()?.GetXmlDocumentationAssemblies(this)
                   ?? Array.Empty<Assembly>();
        }

        protected virtual IEnumerable<Assembly> GetOperationAssemblies()
        {
            // Same fallback as above: no provider or no discovery service gives no assemblies.
            return ApplicationServiceProvider?.GetService<IEdmOperationDiscoveryService>()?.GetOperationAssemblies(this)
                   ?? Array.Empty<Assembly>();
        }
        
        protected virtual string ContainerName { get; }
        protected virtual string EntitiesNamespace { get; }
        /// <summary>
        /// Actions and functions share the entities namespace unless a subclass overrides these.
        /// </summary>
        protected virtual string ActionsNamespace => EntitiesNamespace;
        protected virtual string FunctionsNamespace => EntitiesNamespace;

        /// <summary>
        /// These hooks return false by default, so nothing is excluded unless a subclass overrides
        /// them.
        /// </summary>
        protected virtual bool SkipEndpoint(string name) => false;
        protected virtual bool SkipEntity(Microsoft.EntityFrameworkCore.Metadata.IEntityType type) => false;
        protected virtual bool SkipProperty(Microsoft.EntityFrameworkCore.Metadata.IProperty property) => false;
        protected virtual bool SkipNavigation(Microsoft.EntityFrameworkCore.Metadata.INavigation property) => false;

        protected void AddOperationsFromAssembly(Assembly assembly)
        {
            // Only interfaces carrying ODataEntityAttribute are used. With no EntityType they
            // yield unbound operations; otherwise their operations are bound to that entity type.
            foreach (var service in assembly.GetTypes())
            {
                if (!service.IsInterface)
                    continue;

                var serviceAttribute = service.GetCustomAttribute<ODataEntityAttribute>();
                if (serviceAttribute == null)
                    continue;

                if (serviceAttribute.EntityType == null)
                {
                    AddGlobalMethods(service);
                }
                else
                {
                    AddInstanceMethods(serviceAttribute.EntityType, service);
                }
            }
        }

        /// <summary>
        /// Only public instance methods are scanned. A method with both the action and function
        /// attributes is registered twice, once as each.
        /// </summary>
        protected void AddGlobalMethods(Type interfaceType)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            foreach (var method in interfaceType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.GetCustomAttribute<ODataActionAttribute>() != null)
                {
                    AddGlobalAction(interfaceType, method);
                }

                if (method.GetCustomAttribute<ODataFunctionAttribute>() != null)
                {
                    AddGlobalFunction(interfaceType, method);
                }
            }
        }

        protected void AddInstanceMethods(Type entityType, Type interfaceType)
        {
            // AddService is generic, so reflection closes it over the runtime types. The entity
            // type must be a class, or MakeGenericMethod throws; exceptions from AddService arrive
            // wrapped in TargetInvocationException.
            var method = GetType()
                .GetMethod("AddService", BindingFlags.Instance | BindingFlags.NonPublic)!
                .MakeGenericMethod(new[] { entityType, interfaceType });
            method.Invoke(this, null);
        }

        /// <summary>
        /// Scans public and non-public instance methods of TService. The attribute's Bound flag
        /// decides whether an operation binds to a single TEntity or to the TEntity collection.
        /// </summary>
        protected void AddService<TEntity, TService>()
            where TEntity : class
            where TService : class
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            foreach (var method in typeof(TService).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var actionAttribute = method.GetCustomAttribute<ODataActionAttribute>();
                if (actionAttribute != null)
                {
                    if (actionAttribute.Bound)
                    {
                        AddEntityAction<TEntity>(Builder.EntityType<TEntity>(), typeof(TService), method);
                    }
                    else
                    {
                        AddCollectionAction<TEntity>(Builder.EntityType<TEntity>().Collection, typeof(TService), method);
                    }
                }

                var functionAttribute = method.GetCustomAttribute<ODataFunctionAttribute>();
                if (functionAttribute != null)
                {
                    if (functionAttribute.Bound)
                    {
                        AddEntityFunction<TEntity>(Builder.EntityType<TEntity>(), typeof(TService), method);
                    }
                    else
                    {
                        AddCollectionFunction<TEntity>(Builder.EntityType<TEntity>().Collection, typeof(TService), method);
                    }
                }
            }
        }

        /// <summary>
        /// Gives the CLR type that the OData return type is built from. It returns null for methods
        /// with no result, removes a Task&lt;T&gt; wrapper, and turns a bare IActionResult into the
        /// type its attribute declares.
        /// </summary>
        protected virtual Type? GetReturnType(MethodInfo methodInfo)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            var type = methodInfo.ReturnType;
            // A plain Task has no result value, so it counts the same as void.
            if (type == typeof(Task))
            {
                return null;
            }

            if (type == typeof(void))
            {
                return null;
            }

            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(Task<>) &&
                type.GetGenericArguments().Count() == 1)
            {
                // Example: Task<Order> becomes Order before the next checks.
                type = type.GetGenericArguments().First();
            }

            // A single-argument generic type that is not a collection is unwrapped to its argument
            // only when that argument is already an entity-set type. For example, IQueryable<Order>
            // and List<string> are left unchanged.
            if (type.IsGenericType &&
                type.GetGenericArguments().Count() == 1 &&
                !type.IsAssignableTo(typeof(System.Collections.IEnumerable)) &&
                Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == type.GenericTypeArguments[0]) != null)
            {
                type = type.GetGenericArguments().First();
            }

            // IActionResult carries no type of its own, so the ProducesDefaultResponseType
            // attribute, inherited ones included, supplies it. Without that attribute
            // IActionResult itself is returned.
            if (type == typeof(IActionResult))
            {
                var typeAttribute = methodInfo.GetCustomAttribute<ProducesDefaultResponseTypeAttribute>(true);
                if (typeAttribute != null)
                {
                    type = typeAttribute.Type;
                }
            }

            return type;
        }

        protected FunctionConfiguration AddGlobalFunction(Type type, string methodName)
        {
            // A lookup by name alone throws AmbiguousMatchException when the method is overloaded.
            // Absence is reported as MissingMethodException.
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddGlobalFunction(type, methodInfo);
        }

        protected FunctionConfiguration AddGlobalFunction(Type type, MethodInfo methodInfo)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            var name = methodInfo.Name;
            // Drops an "Async" suffix from the operation name, so GetTotalsAsync is exposed as
            // GetTotals. The same trimming is repeated in each Add helper below.
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Registered directly on the builder, so the function is unbound rather than attached
            // to an entity type or collection.
            var function = Builder.Function(name);
            UpdateFunction(function, methodInfo, isEntityFunction: false);

            return function;
        }

        protected FunctionConfiguration AddCollectionFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddCollectionFunction(collection, type, methodInfo);
        }

        protected FunctionConfiguration AddCollectionFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Bound to the entity collection; isEntityFunction is false here, so every method
            // parameter is declared.
            var function = collection.Function(name);
            UpdateFunction(function, methodInfo, isEntityFunction: false);

            return function;
        }

        protected FunctionConfiguration AddEntityFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddEntityFunction(configuration, type, methodInfo);
        }

        protected FunctionConfiguration AddEntityFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Bound to a single entity; isEntityFunction is true, so UpdateFunction leaves out the
            // method's first parameter.
            var function = configuration.Function(name);
            UpdateFunction(function, methodInfo, isEntityFunction: true);

            return function;
        }

        /// <summary>
        /// Declares the parameters and the return type. Parameters that can be null become
        /// optional, and collection results are split into their element type.
        /// </summary>
        protected void UpdateFunction(FunctionConfiguration function, MethodInfo methodInfo, bool isEntityFunction)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            function.Namespace = FunctionsNamespace;

            var parameters = methodInfo.GetParameters().AsEnumerable();
            if (isEntityFunction)
            {
                // For entity-bound functions the first method parameter is not declared as an
                // OData parameter.
                parameters = parameters.Skip(1);
            }

            foreach (var parameter in parameters)
            {
                // CancellationToken parameters are not declared, so they are not part of the OData
                // signature.
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    var parameterConfiguration = function.Parameter(parameter.ParameterType, parameter.Name!);
                    // A nullable parameter is marked optional so that callers may leave it out.
                    if (parameterConfiguration.Nullable)
                    {
                        parameterConfiguration.Optional();
                    }
                }
            }

            var type = GetReturnType(methodInfo);
            if (type == null)
                return;

            Type? elementType = null;
            // Example: Order[] gives element type Order, and List<Order> gives Order through its
            // first generic argument. Other types leave elementType null.
            if (type.IsArray)
            {
                elementType = type.GetElementType();
            } else if (type.IsGenericType && type.IsAssignableTo(typeof(System.Collections.IEnumerable)))
            {
                elementType = type.GenericTypeArguments[0];
            }

            // Checks run in this order: the exact type of an entity set gives a single result from
            // that set. A collection whose element type is an entity set gives a collection from
            // that set. Any other collection gives a plain collection, and everything else a plain
            // return. Example: Order[] with an Orders set registered gives
            // ReturnsCollectionFromEntitySet(Order, "Orders").
            var entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == type);
            if (entitySet != null)
            {
                function.ReturnsFromEntitySet(entitySet.ClrType, entitySet.Name);
                return;
            }

            // When elementType is null, this comparison matches no entity set.
            entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == elementType);
            if (entitySet != null)
            {
                function.ReturnsCollectionFromEntitySet(entitySet.ClrType, entitySet.Name);
                return;
            }

            if (elementType != null)
            {
                function.ReturnsCollection(elementType);
                return;
            }

            function.Returns(type);
        }


        protected ActionConfiguration AddGlobalAction(Type type, string methodName)
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddGlobalAction(type, methodInfo);
        }

        protected ActionConfiguration AddGlobalAction(Type type, MethodInfo methodInfo)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Registered on the builder itself, so the action is unbound.
            var action = Builder.Action(name);
            UpdateAction(action, methodInfo, isEntityAction: false);

            return action;
        }

        protected ActionConfiguration AddCollectionAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddCollectionAction(collection, type, methodInfo);
        }

        protected ActionConfiguration AddCollectionAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Collection-bound action; the Builder check for this path happens inside
            // UpdateAction.
            var action = collection.Action(name);
            UpdateAction(action, methodInfo, isEntityAction: false);

            return action;
        }

        protected ActionConfiguration AddEntityAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (methodInfo == null)
                throw new MissingMethodException(type.Name, methodName);

            return AddEntityAction(configuration, type, methodInfo);
        }

        protected ActionConfiguration AddEntityAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
                name = name[..^"Async".Length];

            // Entity-bound; isEntityAction is true, so the method's first parameter is not
            // declared.
            var action = configuration.Action(name);
            var builder = (ODataConventionModelBuilder)configuration.Collection.ModelBuilder;
            UpdateAction(action, methodInfo, isEntityAction: true);

            return action;
        }

        /// <summary>
        /// Unlike UpdateFunction, this leaves parameters required and does not split collections.
        /// Any return type other than an entity set's exact type goes to Returns unchanged, for
        /// example List&lt;Order&gt; stays List&lt;Order&gt;.
        /// </summary>
        protected void UpdateAction(ActionConfiguration action, MethodInfo methodInfo, bool isEntityAction)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            action.Namespace = ActionsNamespace;

            var parameters = methodInfo.GetParameters().AsEnumerable();
            if (isEntityAction)
            {
                parameters = parameters.Skip(1);
            }

            foreach (var parameter in parameters)
            {
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    action.Parameter(parameter.ParameterType, parameter.Name!);
                }
            }

            var type = GetReturnType(methodInfo);
            if (type == null)
                return;

            var entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == type);
            if (entitySet != null)
            {
                action.ReturnsFromEntitySet(entitySet.ClrType, entitySet.Name);
                return;
            }

            action.Returns(type);
        }

        protected XDocument LoadXmlDocumentation(IEnumerable<Assembly> assemblies)
        {
            // Starts from an empty doc/members skeleton so that MergeXmlDocumentation always finds
            // its target element.
            var combinedDoc = new XDocument(new XElement("doc", new XElement("members")));
            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName().Name;
                var docFileName = assemblyName + ".xml";
                // Looks for "<assembly name>.xml" next to the application binaries. Assemblies
                // without such a file add nothing and do not fail.
                var docFilePath = Path.Combine(AppContext.BaseDirectory, docFileName);

                if (File.Exists(docFilePath))
                {
                    using (FileStream stream = File.OpenRead(docFilePath))
                    {
                        XDocument xmlFile = XDocument.Load(stream);
                        MergeXmlDocumentation(combinedDoc, xmlFile);
                    }
                }
            }

            return combinedDoc;
        }

        /// <summary>
        /// Copies named member elements into target's members list. A name already present keeps
        /// its first entry, so the earlier assembly wins on duplicates. Members without a name
        /// attribute are ignored.
        /// </summary>
        protected XDocument MergeXmlDocumentation(XDocument target, XDocument document)
        {
            var parent = target.Element("doc")!.Element("members")!;
            foreach (var child in document.Descendants("member")
                .Where(c => c.Attribute("name") != null)
                .ToArray())
            {
                if (!parent.Elements().Any(e => e.Attribute("name")?.Value == child.Attribute("name")?.Value))
                {
                    // The copy takes the source member's attributes and its descendant elements.
                    var member = new XElement("member", child.Attributes());
                    member.Add(child.Descendants());
                    parent.Add(member);
                }
            }

            return target;
        }

        /// <summary>
        /// Needs Builder, so it must run during OnUpdateModel. Only types and properties already
        /// registered at that point receive descriptions.
        /// </summary>
        protected virtual void UpdateDocumentation(XDocument documentation)
        {
            if (Builder == null) throw new NullReferenceException("Builder is not initialized");

            foreach (var entity in Builder.StructuralTypes)
            {
                var typeName = entity.ClrType.FullName;

                // Type entries are keyed "T:" plus the CLR full name, for example
                // "T:Api.Entities.Order". Summary and remarks text is trimmed.
                var value = documentation!
                    .Descendants("member")
                    .FirstOrDefault(m => m.Attribute("name")?.Value == "T:" + typeName)?.Element("summary")?.Value?.Trim();
                var longValue =
                    documentation!
                        .Descendants("member")
                        .FirstOrDefault(m => m.Attribute("name")?.Value == "T:" + typeName)?.Element("remarks")?.Value?.Trim();

                // Empty or missing text adds no annotation.
                if (!string.IsNullOrEmpty(value))
                {
                    // The first call gets the description configuration and the second sets its
                    // text; the remarks are handled the same way through HasLongDescription below.
                    entity.HasDescription().HasDescription(value);
                }
                if (!string.IsNullOrEmpty(longValue))
                {
                    entity.HasLongDescription().HasLongDescription(longValue);
                }

                foreach (var property in entity.Properties)
                {
                    // Property keys join the type's full name and the property name, for example
                    // "P:Api.Entities.Order.Total".
                    var propertyName = string.Join(".", typeName, property.Name);

                    value = documentation!
                    .Descendants("member")
                    .FirstOrDefault(m => m.Attribute("name")?.Value == "P:" + propertyName)?.Element("summary")?.Value?.Trim();
                    longValue =
                        documentation!
                            .Descendants("member")
                            .FirstOrDefault(m => m.Attribute("name")?.Value == "P:" + propertyName)?.Element("remarks")?.Value?.Trim();

                    if (!string.IsNullOrEmpty(value))
                    {
                        property.HasDescription().HasDescription(value);
                    }
                    if (!string.IsNullOrEmpty(longValue))
                    {
                        property.HasLongDescription().HasLongDescription(longValue);
                    }
                }
            }
        }
    }
}
