using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Batch;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Platform.DependencyInjection;
using Platform.Edm;
using Platform.WebApi.OData;
using Platform.EntityFramework;
using Platform.Http;

namespace Platform.OpenData.Server
{
    /// <summary>
    /// The OData service class template.
    /// </summary>
    [Platform.DependencyInjection.Singleton(typeof(IEdmModelService))]
    public abstract class EdmModelServiceBase : IEdmModelService
    {
        private IEdmModel EdmModel = null;

        private readonly object ModelLock = new object();

        protected ODataConventionModelBuilder Builder = null;


        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the displayed order.
        /// </summary>
        public abstract int DisplayOrder { get; }

        /// <summary>
        /// Gets the service route.
        /// </summary>
        public abstract string Route { get; }

        /// <summary>
        /// Gets the service version.
        /// </summary>
        public abstract Version Version { get; }

        /// <summary>
        /// Gets the resolve entity type method.
        /// </summary>
        public abstract Func<IEdmEntityType,Type> ResolveEntityType { get; }

        /// <summary>
        /// Gets the resolve CLR type method.
        /// </summary>
        public abstract Func<Type,IEdmEntityType> ResolveClrType { get; }

        /// <summary>
        /// Gets the name of the container.
        /// </summary>
        protected abstract string ContainerName { get; }

        /// <summary>
        /// Gets the entities namespace.
        /// </summary>
        protected abstract string EntitiesNamespace { get; }

        /// <summary>
        /// Gets the actions namespace.
        /// </summary>
        protected abstract string ActionsNamespace { get; }

        /// <summary>
        /// Gets the functions namespace.
        /// </summary>
        protected abstract string FunctionsNamespace { get; }

        /// <summary>
        /// Gets the EDM features.
        /// </summary>
        public virtual IDictionary<string,Version> Features { get { return null; } }

        /// <summary>
        /// Gets the configure the services.
        /// </summary>
        public virtual Action<Microsoft.Extensions.DependencyInjection.IServiceCollection> ConfigureServices
        {
            get
            {
                // Batch requests are handled by the transactional handler registered as the
                // default batch handler for this service.
                return s => s.AddSingleton<ODataBatchHandler>(new ODataTransactionalBatchHandler());
            }
        }

        /// <summary>
        /// Called when the model is updated.
        /// </summary>
        protected abstract void OnUpdateModel();

        /// <summary>
        /// Gets the OData model.
        /// </summary>
        /// <value>
        /// The OData model builder.
        /// </value>
        public IEdmModel Model
        {
            get
            {
                // The check and the build are synchronized, so only one thread reading Model at
                // first use runs OnUpdateModel.
                lock (ModelLock)
                {
                    if (EdmModel == null)
                    {
                        Builder = new ODataConventionModelBuilder();
                        Builder.Namespace = EntitiesNamespace;
                        Builder.ContainerName = ContainerName;
                        // The derived class fills the builder here, so entity sets must be added
                        // before actions and functions, because return types are matched against the
                        // entity sets already present.
                        OnUpdateModel();
                        EdmModel = Builder.GetEdmModel();
                        // The builder is cleared once the model is built, so every Add and Update
                        // method called after this point throws, and the model is built only once per
                        // instance.
                        Builder = null;
                    }
                    return EdmModel;
                }
            }
        }

        /// <summary>
        /// Gets the application global <see cref="IServiceProvider" />.
        /// </summary>
        [ApplicationServiceProvider]
        public static IServiceProvider ApplicationServiceProvider { get; set; }

        /// <summary>
        /// Determines whether the type should be skipped for the Entity Framework model
        /// </summary>
        /// <param name="type">The Entity Framework type<see cref="IEntityType"/></param>
        /// <returns><c>true</c> if the type should be skipped, otherwise <c>false</c>.</returns>
        protected virtual bool SkipEntityFrameworkEntity(IEntityType type)
        {
            // Returning false keeps every mapped entity; override to exclude some.
            return false;
        }

        /// <summary>
        /// Determines whether the property should be skipped for the Entity Framework model
        /// </summary>
        /// <param name="property">The Entity Framework property <see cref="IProperty"/></param>
        /// <returns><c>true</c> if the property should be skipped, otherwise <c>false</c>.</returns>
        protected virtual bool SkipEntityFrameworkProperty(IProperty property)
        {
            return false;
        }

        /// <summary>
        /// Determines whether the navigation should be skipped for the Entity Framework model
        /// </summary>
        /// <param name="property">The Entity Framework navigation <see cref="INavigation"/></param>
        /// <returns><c>true</c> if the property should be skipped, otherwise <c>false</c>.</returns>
        protected virtual bool SkipEntityFrameworkNavigation(INavigation property)
        {
            return false;
        }

        /// <summary>
        /// Adds the methods an EDM model from the assembly.
        /// </summary>
        /// <param name="assembly">The assembly <see cref="Assembly"/>.</param>
        protected void AddMethodsFromAssembly(Assembly assembly)
        {
            // Every type in the assembly is loaded, so a type that cannot be loaded makes this
            // call throw for the whole assembly.
            var types = assembly.GetTypes();
            foreach (var type in types)
            {
                // Only interfaces carrying ODataEntity are read; with no entity type their methods
                // become unbound operations, otherwise they are bound to that entity.
                if (type.IsInterface)
                {
                    var odataEntityAttribute = type.GetCustomAttribute<ODataEntityAttribute>();
                    if (odataEntityAttribute != null)
                    {
                        if (odataEntityAttribute.EntityType == null)
                        {
                            AddGlobalMethods(type);
                        }
                        else
                        {
                            AddInstanceMethods(odataEntityAttribute.EntityType, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the methods an EDM model from global interface type.
        /// </summary>
        /// <param name="interfaceType">Type of the service interface.</param>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected void AddGlobalMethods(Type interfaceType)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var methods = interfaceType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            foreach (var method in methods)
            {
                // A method marked both as an action and as a function is added twice, once of each
                // kind.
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

        /// <summary>
        /// Adds the methods an EDM model from the service interface type and service type.
        /// </summary>
        /// <param name="interfaceType">Type of the service interface.</param>
        protected void AddInstanceMethods(Type entityType, Type interfaceType)
        {
            // AddService is protected and generic, so it can only be called with the two type
            // arguments known at run time by closing it through reflection; renaming it or
            // changing its visibility makes this lookup return null and the call throw.
            var method = GetType().GetMethod(nameof(AddService), BindingFlags.Instance | BindingFlags.NonPublic)!;
            var methodForEntity = method.MakeGenericMethod(entityType, interfaceType);
            methodForEntity.Invoke(this, null);
        }

        /// <summary>
        /// Adds the methods an EDM model from the service interface type and service type.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <typeparam name="TService">The type of the service.</typeparam>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected void AddService<TEntity,TService>()
            where TEntity : class
            where TService : class
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            // Non-public methods are included here, unlike the global case, which reads public
            // methods only.
            var methods = typeof(TService).GetMethods(
                BindingFlags.Public |
                BindingFlags.Instance |
                BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                var actionAttribute = method.GetCustomAttribute<ODataActionAttribute>();
                if (actionAttribute != null)
                {
                    // Bound operations attach to a single entity; unbound ones attach to the
                    // entity collection.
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
        /// Gets the actual type from the method info return type.
        /// </summary>
        /// <param name="methodInfo">The method info <see cref="MethodInfo"/>.</param>
        protected virtual Type GetReturnType(MethodInfo methodInfo)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var returnType = methodInfo.ReturnType;

            // A method returning Task or void produces no return type, and the caller then leaves
            // the operation without a declared result.
            if (returnType == typeof(Task))
            {
                return null;
            }
            if (returnType == typeof(void))
            {
                return null;
            }
            // Task of T is unwrapped to T so asynchronous methods declare the same result as
            // synchronous ones.
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>) && returnType.GetGenericArguments().Count() == 1)
            {
                returnType = returnType.GetGenericArguments().First();
            }
            // A single-argument generic that is not a collection and whose argument is the CLR type
            // of a registered entity set is unwrapped to that entity type, so a wrapper around an
            // entity is advertised as the entity itself; this depends on the entity sets already
            // being registered when the method is added.
            if (returnType.IsGenericType && returnType.GetGenericArguments().Count() == 1 && !returnType.IsAssignableTo(typeof(System.Collections.IEnumerable)) && Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == returnType.GenericTypeArguments[0]) != null)
            {
                returnType = returnType.GetGenericArguments().First();
            }
            // IActionResult carries no type, so the type named by ProducesDefaultResponseType is
            // used when present; without that attribute IActionResult itself is returned.
            if (returnType == typeof(IActionResult))
            {
                var attribute = methodInfo.GetCustomAttribute<ProducesDefaultResponseTypeAttribute>(true);
                if (attribute != null)
                {
                    returnType = attribute.Type;
                }
            }
            return returnType;
        }

        /// <summary>
        /// Adds the global function to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException"></exception>
        protected FunctionConfiguration AddGlobalFunction(Type type, string methodName)
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddGlobalFunction(type, methodInfo);
        }

        /// <summary>
        /// Adds the global function to the OData model.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected FunctionConfiguration AddGlobalFunction(Type type, MethodInfo methodInfo)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var name = methodInfo.Name;
            // A trailing "Async" is removed so GetOrderAsync is published as GetOrder; a sync and
            // an async method that differ only by this suffix map to the same name.
            if (name.EndsWith("Async"))
            {
                // The range drops the last five characters, which is the length of the suffix.
                name = name[..^"Async".Length];
            }
            var configuration = Builder.Function(name);
            UpdateFunction(configuration, methodInfo, false);
            return configuration;
        }

        /// <summary>
        /// Adds the collection function to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException"></exception>
        protected FunctionConfiguration AddCollectionFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddCollectionFunction(collection, type, methodInfo);
        }

        /// <summary>
        /// Adds the collection function to the OData model.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected FunctionConfiguration AddCollectionFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            var configuration = collection.Function(name);
            UpdateFunction(configuration, methodInfo, false);
            return configuration;
        }

        /// <summary>
        /// Adds the entity function to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException"></exception>
        protected FunctionConfiguration AddEntityFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName)
            where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddEntityFunction(configuration, type, methodInfo);
        }

        /// <summary>
        /// Adds the entity function to the OData model.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected FunctionConfiguration AddEntityFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            var functionConfiguration = configuration.Function(name);
            UpdateFunction(functionConfiguration, methodInfo, true);
            return functionConfiguration;
        }

        /// <summary>
        /// Update the OData model function configuration from the method info.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected void UpdateFunction(FunctionConfiguration function, MethodInfo methodInfo, bool isEntityFunction)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            function.Namespace = FunctionsNamespace;

            var parameters = methodInfo.GetParameters().AsEnumerable();
            if (isEntityFunction)
            {
                // For a bound function the first parameter stands for the bound entity and is not
                // exposed as a function parameter, so a method marked as bound must take the
                // entity first.
                parameters = parameters.Skip(1);
            }
            foreach (var parameter in parameters)
            {
                // Cancellation tokens are supplied by the host and never become parameters in the
                // model.
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    var parameterConfiguration = function.Parameter(parameter.ParameterType, parameter.Name);
                    // Parameters that accept null are marked optional, so a caller may leave them
                    // out of the function call.
                    if (parameterConfiguration.Nullable)
                    {
                        parameterConfiguration.Optional();
                    }
                }
            }

            var returnType = GetReturnType(methodInfo);
            if (returnType == null)
            {
                return;
            }
            Type typeToReturn = null;
            // The element type is taken from arrays and generic enumerables so a collection result
            // can be bound to the entity set of its elements, for example Order[] maps to the set
            // of Order.
            if (returnType.IsArray)
            {
                typeToReturn = returnType.GetElementType();
            }
            else if (returnType.IsGenericType && returnType.IsAssignableTo(typeof(System.Collections.IEnumerable)))
            {
                typeToReturn = returnType.GenericTypeArguments[0];
            }
            // An exact match on an entity type returns a single entity from that set; otherwise a
            // collection of a set's entity type returns from that set, and anything else is
            // declared as a plain collection or a plain type.
            var entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == returnType);
            if (entitySet != null)
            {
                function.ReturnsFromEntitySet(entitySet.ClrType, entitySet.Name);
            }
            else
            {
                entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == typeToReturn);
                if (entitySet != null)
                {
                    function.ReturnsCollectionFromEntitySet(entitySet.ClrType, entitySet.Name);
                }
                else
                {
                    if (typeToReturn != null)
                    {
                        function.ReturnsCollection(typeToReturn);
                    }
                    else
                    {
                        function.Returns(returnType);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the action to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException">The method is not found.</exception>
        protected ActionConfiguration AddGlobalAction(Type type, string methodName)
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddGlobalAction(type, methodInfo);
        }

        /// <summary>
        /// Adds the global action to the OData model.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected ActionConfiguration AddGlobalAction(Type type, MethodInfo methodInfo)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            var configuration = Builder.Action(name);
            UpdateAction(configuration, methodInfo, false);
            return configuration;
        }

        /// <summary>
        /// Adds the collection action to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException"></exception>
        protected ActionConfiguration AddCollectionAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddCollectionAction(collection, type, methodInfo);
        }

        /// <summary>
        /// Adds the collection action to the OData model.
        /// </summary>
        protected ActionConfiguration AddCollectionAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            var configuration = collection.Action(name);
            UpdateAction(configuration, methodInfo, false);
            return configuration;
        }

        /// <summary>
        /// Adds the entity action to the OData model.
        /// </summary>
        /// <exception cref="MissingMethodException"></exception>
        protected ActionConfiguration AddEntityAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo == null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }
            return AddEntityAction(configuration, type, methodInfo);
        }

        /// <summary>
        /// Adds the entity action to the OData model.
        /// </summary>
        protected ActionConfiguration AddEntityAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo)
            where TEntity : class
        {
            var name = methodInfo.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            // This cast requires the entity configuration to come from a convention model builder
            // and throws otherwise.
            var odataConventionModelBuilder = (ODataConventionModelBuilder)configuration.Collection.ModelBuilder;
            var actionConfiguration = configuration.Action(name);
            UpdateAction(actionConfiguration, methodInfo, true);
            return actionConfiguration;
        }

        /// <summary>
        /// Update the OData model action configuration from the method info.
        /// </summary>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected void UpdateAction(ActionConfiguration action, MethodInfo methodInfo, bool isEntityAction)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            action.Namespace = ActionsNamespace;

            var parameters = methodInfo.GetParameters().AsEnumerable();
            if (isEntityAction)
            {
                // For a bound action the first parameter stands for the bound entity and is not
                // exposed as an action parameter, so a method marked as bound must take the entity
                // first.
                parameters = parameters.Skip(1);
            }
            foreach (var parameter in parameters)
            {
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    action.Parameter(parameter.ParameterType, parameter.Name);
                }
            }

            var returnType = GetReturnType(methodInfo);
            if (returnType == null)
            {
                return;
            }
            // Actions only bind a single entity result to its set; collection results are declared
            // through Returns as the given type.
            var entitySet = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == returnType);
            if (entitySet != null)
            {
                action.ReturnsFromEntitySet(entitySet.ClrType, entitySet.Name);
            }
            else
            {
                action.Returns(returnType);
            }
        }

        /// <summary>
        /// Adds the EDM model to the model builder.
        /// </summary>
        /// <param name="model"><see cref="IModel"/></param>
        /// <param name="tables">The table properties to include. <see cref="PropertyInfo"/></param>
        protected void AddEntityFrameworkModel(IModel model, PropertyInfo[] tables = null)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            // The three skip hooks are passed as delegates, so overriding them in a derived class
            // filters which tables, properties and navigations enter the model.
            model.ToODataConventionModelBuilder(Builder, new IModelExtensions.ModelExclude(
                SkipEntityFrameworkEntity,
                SkipEntityFrameworkProperty,
                SkipEntityFrameworkNavigation),
            tables);
        }

        /// <summary>
        /// Adds the EDM model from the CLR type.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <returns><see cref="EntitySetConfiguration{TEntity}"/></returns>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected EntitySetConfiguration<TEntity> AddEdmModelSet<TEntity>(string name)
            where TEntity : class
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            return Builder.EntitySet<TEntity>(name);
        }

        /// <summary>
        /// Adds the EDM model set from the CLR type.
        /// </summary>
        /// <param name="type">The entity type.</param>
        /// <param name="name">The set name</param>
        /// <returns><see cref="EntitySetConfiguration"/></returns>
        /// <exception cref="NullReferenceException">Builder is not initialized</exception>
        protected EntitySetConfiguration AddEdmModelSet(Type type, string name)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            // use these low level calls because we don't have the generic type
            var entity = Builder.AddEntityType(type);
            var set = Builder.AddEntitySet(name, entity);
            // A property named RowVersion or Timestamp becomes the concurrency token; if both
            // exist, whichever the property list yields first is used, and a non-primitive match
            // is ignored.
            var property = entity.Properties.Where(p => p.Name == "RowVersion" || p.Name == "Timestamp").FirstOrDefault();
            if (property is PrimitivePropertyConfiguration primitiveProperty)
            {
                primitiveProperty.IsConcurrencyToken();
            }
            return set;
        }

        /// <summary>
        /// Copies summary and remarks from an XML documentation file into the descriptions of every
        /// structural type and property already in the builder, so it must run after the types are
        /// added.
        /// </summary>
        protected virtual void UpdateDocumentation(XDocument documentation)
        {
            if (Builder == null)
            {
                throw new NullReferenceException($"{nameof(Builder)} is not initialized");
            }
            var types = Builder.StructuralTypes;
            foreach (var type in types)
            {
                var typeName = type.ClrType.FullName;
                // Type entries in the documentation file are keyed as "T:" plus the full type
                // name.
                var summary = documentation.Descendants("member")
                    .FirstOrDefault(m => m.Attribute("name")?.Value == "T:" + typeName)?
                    .Element("summary")?
                    .Value?.Trim();
                var remarks = documentation.Descendants("member")
                    .FirstOrDefault(m => m.Attribute("name")?.Value == "T:" + typeName)?
                    .Element("remarks")?
                    .Value?.Trim();
                // Empty or missing texts are skipped, so an undocumented member keeps no
                // description rather than an empty one.
                if (!string.IsNullOrEmpty(summary))
                {
                    type.HasDescription().HasDescription(summary);
                }
                if (!string.IsNullOrEmpty(remarks))
                {
                    type.HasLongDescription().HasLongDescription(remarks);
                }
                var properties = type.Properties;
                foreach (var property in properties)
                {
                    // Property entries are keyed as "P:" plus the declaring type's full name, a
                    // dot and the property name, for example P:Shop.Order.Total.
                    var propertyName = string.Join('.', typeName, property.Name);
                    summary = documentation.Descendants("member")
                        .FirstOrDefault(m => m.Attribute("name")?.Value == "P:" + propertyName)?
                        .Element("summary")?
                        .Value?.Trim();
                    remarks = documentation.Descendants("member")
                        .FirstOrDefault(m => m.Attribute("name")?.Value == "P:" + propertyName)?
                        .Element("remarks")?
                        .Value?.Trim();
                    if (!string.IsNullOrEmpty(summary))
                    {
                        property.HasDescription().HasDescription(summary);
                    }
                    if (!string.IsNullOrEmpty(remarks))
                    {
                        property.HasLongDescription().HasLongDescription(remarks);
                    }
                }
            }
        }
    }
}
