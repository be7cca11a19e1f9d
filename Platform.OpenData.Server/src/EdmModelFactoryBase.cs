/*
 * Builds an OData EDM model lazily and only once, inside a lock. The Model getter creates a
 * convention model builder set to the entities namespace and container name, then calls the
 * subclass's OnUpdateModel, then freezes the result and drops the builder. During OnUpdateModel
 * the protected helpers register entity sets, Entity Framework models and reflected service
 * methods. The builder helpers check Builder, directly or through Update, and throw when called
 * outside that window. Reflected methods become OData actions or functions: a trailing "Async" is
 * cut from the name, CancellationToken parameters are left out, and a Task<T> return is unwrapped
 * and mapped to a matching entity set where one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

namespace Platform.OpenData.Server
{
    /// <summary>
    /// Base EDM model Factory
    /// </summary>
    public abstract class EdmModelFactoryBase : IEdmModelFactory
    {
        /// <summary>
        /// Cached model. It is null until the first read of Model, then set once and returned on
        /// every later read.
        /// </summary>
        private IEdmModel? EdmModel;
        /// <summary>
        /// Serialises the first build so concurrent readers cannot run OnUpdateModel twice or see a
        /// half-built model.
        /// </summary>
        private readonly object ModelLock = new object();
        /// <summary>
        /// Non-null only while the Model getter is building; every registration helper depends on
        /// it.
        /// </summary>
        protected ODataConventionModelBuilder? Builder;

        public abstract string Name
        {
            get;
        }

        public abstract int DisplayOrder
        {
            get;
        }

        /// <summary>
        /// The base returns null; subclasses may override it to supply named versions.
        /// </summary>
        public virtual IDictionary<string, Version> Features
        {
            get
            {
                return null;
            }
        }

        public abstract string Route
        {
            get;
        }

        public abstract Version Version
        {
            get;
        }

        /// <summary>
        /// Applied to the builder's container at the start of each build.
        /// </summary>
        protected abstract string ContainerName
        {
            get;
        }

        protected abstract string EntitiesNamespace
        {
            get;
        }

        /// <summary>
        /// Assigned to every action passed through Update.
        /// </summary>
        protected abstract string ActionsNamespace
        {
            get;
        }

        /// <summary>
        /// Assigned to every function passed through Update.
        /// </summary>
        protected abstract string FunctionsNamespace
        {
            get;
        }

        /// <summary>
        /// Guarded by a lock, so only the first reader builds the model.
        /// </summary>
        public IEdmModel Model
        {
            get
            {
                lock (ModelLock)
                {
                    if (EdmModel is null)
                    {
                        // A fresh builder per build, so nothing carries over from a build whose
                        // OnUpdateModel threw. In that case EdmModel stays null and the next read
                        // starts again.
                        Builder = new ODataConventionModelBuilder();
                        Builder.Namespace = EntitiesNamespace;
                        Builder.ContainerName = ContainerName;

                        // Subclass registrations run here. Entity sets must be added before the
                        // operations that return them, because Update only finds sets already
                        // present on Builder.
                        OnUpdateModel();

                        EdmModel = Builder.GetEdmModel();
                        // Clearing the builder makes later helper calls outside the build throw
                        // instead of changing a model that is already built.
                        Builder = null;
                    }

                    return EdmModel;
                }
            }
        }

        /// <summary>
        /// Called once per successful build, inside the lock, with Builder set.
        /// </summary>
        protected abstract void OnUpdateModel();

        /// <summary>
        /// Scans every public and non-public instance method of TService; the ones without the
        /// attributes are ignored. A method with both attributes is registered as both an action
        /// and a function. Bound attributes bind the operation to a single TEntity; otherwise it
        /// binds to the TEntity collection. Builder.EntityType&lt;TEntity&gt;() adds the entity
        /// type if it is not yet known.
        /// </summary>
        protected void AddService<TEntity, TService>() where TEntity : class where TService : class
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            foreach (var method in typeof(TService).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var actionAttribute = method.GetCustomAttribute<ODataActionAttribute>();
                if (actionAttribute is not null)
                {
                    if (actionAttribute.Bound)
                    {
                        AddAction<TEntity>(Builder.EntityType<TEntity>(), typeof(TService), method);
                    }
                    else
                    {
                        AddAction<TEntity>(Builder.EntityType<TEntity>().Collection, typeof(TService), method);
                    }
                }

                var functionAttribute = method.GetCustomAttribute<ODataFunctionAttribute>();
                if (functionAttribute is not null)
                {
                    if (functionAttribute.Bound)
                    {
                        AddFunction<TEntity>(Builder.EntityType<TEntity>(), typeof(TService), method);
                    }
                    else
                    {
                        AddFunction<TEntity>(Builder.EntityType<TEntity>().Collection, typeof(TService), method);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the method by name, so an overloaded name makes GetMethod throw
        /// AmbiguousMatchException. A name not found throws MissingMethodException.
        /// </summary>
        protected FunctionConfiguration AddFunction(Type type, string methodName)
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddFunction(type, methodInfo);
        }

        /// <summary>
        /// Registers an unbound function at the service root.
        /// </summary>
        protected FunctionConfiguration AddFunction(Type type, MethodInfo methodInfo)
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            var functionName = methodInfo.Name;
            if (functionName.EndsWith("Async"))
            {
                // The range drops the last five characters, e.g. "GetTotalsAsync" becomes
                // "GetTotals". The check is case-sensitive, so "Getasync" keeps its name.
                functionName = functionName[0..^5];
            }

            var builder = Builder.Function(functionName);
            Update(builder, methodInfo);

            return builder;
        }

        protected FunctionConfiguration AddFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddFunction<TEntity>(collection, type, methodInfo);
        }

        /// <summary>
        /// Registers a function bound to the entity collection of TEntity.
        /// </summary>
        protected FunctionConfiguration AddFunction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo) where TEntity : class
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            var functionName = methodInfo.Name;
            if (functionName.EndsWith("Async"))
            {
                functionName = functionName[0..^5];
            }

            var builder = collection.Function(functionName);
            Update(builder, methodInfo);

            return builder;
        }

        protected FunctionConfiguration AddFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddFunction<TEntity>(configuration, type, methodInfo);
        }

        /// <summary>
        /// Registers a function bound to a single TEntity instance.
        /// </summary>
        protected FunctionConfiguration AddFunction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo) where TEntity : class
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            var functionName = methodInfo.Name;
            if (functionName.EndsWith("Async"))
            {
                functionName = functionName[0..^5];
            }

            var builder = configuration.Function(functionName);
            Update(builder, methodInfo);

            return builder;
        }

        protected ActionConfiguration AddAction(Type type, string methodName)
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddAction(type, methodInfo);
        }

        /// <summary>
        /// Registers an unbound action at the service root.
        /// </summary>
        protected ActionConfiguration AddAction(Type type, MethodInfo methodInfo)
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            var actionName = methodInfo.Name;
            if (actionName.EndsWith("Async"))
            {
                actionName = actionName[0..^5];
            }

            var builder = Builder.Action(actionName);
            Update(builder, methodInfo);

            return builder;
        }

        protected ActionConfiguration AddAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddAction<TEntity>(collection, type, methodInfo);
        }

        /// <summary>
        /// Registers an action bound to the TEntity collection. The Builder check happens inside
        /// Update.
        /// </summary>
        protected ActionConfiguration AddAction<TEntity>(EntityCollectionConfiguration<TEntity> collection, Type type, MethodInfo methodInfo) where TEntity : class
        {
            var actionName = methodInfo.Name;
            if (actionName.EndsWith("Async"))
            {
                actionName = actionName[0..^5];
            }

            var builder = collection.Action(actionName);
            Update(builder, methodInfo);

            return builder;
        }

        protected ActionConfiguration AddAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, string methodName) where TEntity : class
        {
            var methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo is null)
            {
                throw new MissingMethodException(type.Name, methodName);
            }

            return AddAction<TEntity>(configuration, type, methodInfo);
        }

        /// <summary>
        /// Registers an action bound to a single TEntity instance.
        /// </summary>
        protected ActionConfiguration AddAction<TEntity>(EntityTypeConfiguration<TEntity> configuration, Type type, MethodInfo methodInfo) where TEntity : class
        {
            var actionName = methodInfo.Name;
            if (actionName.EndsWith("Async"))
            {
                actionName = actionName[0..^5];
            }

            var builder = configuration.Action(actionName);
            var modelBuilder = (ODataConventionModelBuilder)configuration.Collection.ModelBuilder;
            Update(builder, methodInfo);

            return builder;
        }

        /// <summary>
        /// Fills in an action from its CLR method: it sets the namespace, adds parameters in
        /// declaration order, then sets the return type.
        /// </summary>
        protected void Update(ActionConfiguration action, MethodInfo methodInfo)
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            action.Namespace = ActionsNamespace;

            foreach (var parameter in methodInfo.GetParameters())
            {
                // CancellationToken parameters are skipped so they don't appear in the OData
                // action signature.
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    action.Parameter(parameter.ParameterType, parameter.Name);
                }
            }

            var returnType = GetReturnType(methodInfo);
            // A void or plain Task method gets no return type.
            if (returnType is null)
            {
                return;
            }

            // Takes the first registered set whose entity type matches. For example, Task<Order>
            // with a set "Orders" of Order becomes ReturnsFromEntitySet(Order, "Orders"). With no
            // match, the plain Returns declaration is used.
            var set = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == returnType);
            if (set is not null)
            {
                action.ReturnsFromEntitySet(set.ClrType, set.Name);
            }
            else
            {
                action.Returns(returnType);
            }
        }

        /// <summary>
        /// Same steps as the action overload, applied to a function and its namespace.
        /// </summary>
        protected void Update(FunctionConfiguration function, MethodInfo methodInfo)
        {
            if (Builder is null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            function.Namespace = FunctionsNamespace;

            foreach (var parameter in methodInfo.GetParameters())
            {
                if (parameter.ParameterType != typeof(CancellationToken))
                {
                    function.Parameter(parameter.ParameterType, parameter.Name);
                }
            }

            var returnType = GetReturnType(methodInfo);
            if (returnType is null)
            {
                return;
            }

            var set = Builder.EntitySets.FirstOrDefault(s => s.EntityType.ClrType == returnType);
            if (set is not null)
            {
                function.ReturnsFromEntitySet(set.ClrType, set.Name);
            }
            else
            {
                function.Returns(returnType);
            }
        }

        /// <summary>
        /// Adds a named entity set for TEntity, creating its entity type if needed.
        /// </summary>
        protected EntitySetConfiguration<TEntity> AddEdmModelSet<TEntity>(string name) where TEntity : class
        {
            if (Builder == null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }
            return Builder.EntitySet<TEntity>(name);
        }

        /// <summary>
        /// Adds the entity type and set for a runtime Type, then makes the first property named
        /// RowVersion or Timestamp a concurrency token.
        /// </summary>
        protected EntitySetConfiguration AddEdmModelSet(Type type, string name)
        {
            if (Builder == null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            var configuration = Builder.AddEntityType(type);
            var set = Builder.AddEntitySet(name, configuration);

            // The pattern match applies the token only when that property is configured as a
            // primitive property; other kinds are left unchanged.
            if (configuration.Properties.FirstOrDefault(p => (p.Name == "RowVersion") || (p.Name == "Timestamp")) is PrimitivePropertyConfiguration property)
            {
                property.IsConcurrencyToken();
            }

            return set;
        }

        /// <summary>
        /// Exclusion hooks used by AddEntityFrameworkModel. Each returns false by default, so
        /// nothing is excluded unless a subclass overrides it.
        /// </summary>
        protected virtual bool SkipEntityFrameworkEntity(IEntityType type)
        {
            return false;
        }

        protected virtual bool SkipEntityFrameworkProperty(IProperty property)
        {
            return false;
        }

        protected virtual bool SkipEntityFrameworkNavigation(INavigation property)
        {
            return false;
        }

        /// <summary>
        /// Copies an Entity Framework Core model into the current builder, filtered through the
        /// three Skip hooks.
        /// </summary>
        protected void AddEntityFrameworkModel(IModel model)
        {
            if (Builder == null)
            {
                throw new NullReferenceException("Builder is not initialized");
            }

            model.ToODataConventionModelBuilder(Builder, new IModelExtensions.ModelExclude(SkipEntityFrameworkEntity, SkipEntityFrameworkProperty, SkipEntityFrameworkNavigation));
        }

        /// <summary>
        /// Finds the CLR return type to declare: null for void or Task, T for Task&lt;T&gt;. For
        /// IActionResult it uses the ProducesDefaultResponseType attribute's type when present,
        /// looking up inherited attributes too.
        /// </summary>
        protected Type? GetReturnType(MethodInfo methodInfo)
        {
            var returnType = methodInfo.ReturnType;

            if (returnType == typeof(Task))
            {
                return null;
            }
            if (returnType == typeof(void))
            {
                return null;
            }

            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>) && (returnType.GetGenericArguments().Count() == 1))
            {
                returnType = returnType.GetGenericArguments().First();
            }

            // This runs after unwrapping, so Task<IActionResult> with
            // [ProducesDefaultResponseType(typeof(Order))] resolves to Order. Without the
            // attribute, IActionResult itself is returned.
            if (returnType == typeof(IActionResult))
            {
                if (methodInfo.GetCustomAttribute<ProducesDefaultResponseTypeAttribute>(true) is ProducesDefaultResponseTypeAttribute attribute)
                {
                    returnType = attribute.Type;
                }
            }

            return returnType;
        }
    }
}
