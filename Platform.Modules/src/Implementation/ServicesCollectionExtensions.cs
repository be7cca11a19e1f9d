/*
 * Registers classes from an assembly into an IServiceCollection by reflection, driven by
 * attributes. AddAllServices finds classes that carry ServiceRegistrationAttribute. AddService
 * reads each class's lifetime and registers it under itself or under its declared service type. It
 * then adds each alias as a factory that resolves the primary service. Add skips exact duplicates.
 * When an implementation is already registered under another service, Add forwards to that
 * registration instead of adding a second one. ConfigureAllOptions binds option classes to
 * configuration by closing the generic Configure method over each class.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Extensions;
using Platform.Logging;
using Platform.Services;
using System;
using System.Linq;
using System.Reflection;

namespace Platform.Modules.Implementation;

public static class ServicesCollectionExtensions
{
    public static IServiceCollection AddSubjectService<TArg>(this IServiceCollection collection)
    {
        collection.AddSingleton<ISubjectService<TArg>, SubjectService<TArg>>();
        return collection;
    }

    public static IServiceCollection AddAllServices(this IServiceCollection collection, Assembly assembly = null, ILogger logger = null)
    {
        // Without an explicit assembly, the scan covers the assembly of the method that called
        // AddAllServices.
        assembly = assembly ?? Assembly.GetCallingAssembly();
        var types = assembly.GetTypes();
        // Only concrete classes are kept. With inherit true, a class also qualifies when a base
        // class carries the attribute.
        var serviceTypes = types.Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<ServiceRegistrationAttribute>(inherit: true) is not null);
        foreach (var serviceType in serviceTypes)
            AddService(collection, serviceType, logger);
        return collection;
    }

    public static IServiceCollection ConfigureAllOptions(this IServiceCollection collection, IConfiguration configuration, Assembly assembly = null, ILogger logger = null)
    {
        // Finds the generic Configure<TOptions>(IServiceCollection, IConfiguration) definition
        // once. It is closed over each options class further down.
        var configureMethod = typeof(OptionsConfigurationServiceCollectionExtensions).GetMethod(name: "Configure", new Type[] { typeof(IServiceCollection), typeof(IConfiguration) });

        assembly = assembly ?? Assembly.GetCallingAssembly();
        var types = assembly.GetTypes();
        var optionsTypes = types.Where(t => !t.IsAbstract && t.IsClass);
        foreach (var optionsType in optionsTypes)
        {
            var optionsRegistrationAttribute = optionsType.GetCustomAttribute<OptionsRegistrationAttribute>(inherit: true);
            if (optionsRegistrationAttribute is null)
                continue;

            var optionsConfiguration = configuration;
            var optionsSection = optionsRegistrationAttribute.Section;
            // A leading colon makes the section relative to the configuration root instead of the
            // given configuration. For example, ":Logging" with a section "App" reads "Logging"
            // from the root, while "Logging" resolves to "App:Logging".
            if (!string.IsNullOrEmpty(optionsSection) && optionsSection.StartsWith(":"))
            {
                // The root is read from a non-public field named _root on the configuration's
                // concrete type.
                if (optionsConfiguration is not IConfigurationRoot)
                    optionsConfiguration = optionsConfiguration.GetType().GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(optionsConfiguration) as IConfiguration;
                optionsSection = optionsSection.Substring(1);
            }
            // A null or empty section, including a bare ":", binds the class to the whole
            // configuration.
            if (!string.IsNullOrEmpty(optionsSection))
                optionsConfiguration = optionsConfiguration.GetSection(optionsSection);
            if (optionsConfiguration is IConfigurationSection optionsConfigurationSection)
            {
                logger?.Trace($"Dependency Injection Register Options {optionsType?.GetTypeName()} at {optionsConfigurationSection.Path}");
            }
            else
            {
                logger?.Trace($"Dependency Injection Register Options {optionsType?.Name}");
            }

            // The closed method is static, so it is invoked with a null target.
            configureMethod.MakeGenericMethod(optionsType).Invoke(null, new object[] { collection, optionsConfiguration });
        }

        return collection;
    }

    public static IServiceCollection AddAllServices<TService>(this IServiceCollection collection, Assembly assembly = null, ILogger logger = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();
        var types = assembly.GetTypes();
        // Only interface types can match here, because GetInterfaces lists interfaces. Each match
        // is registered under TService with its own lifetime, and no registration attribute is
        // needed.
        var serviceTypes = types.Where(t => !t.IsAbstract && t.IsClass && t.GetInterfaces().Contains(typeof(TService)));
        foreach (var serviceType in serviceTypes)
            collection.AddService<TService>(serviceType, logger);
        return collection;
    }

    /// <summary>
    /// Returns the ImplementationInstance of the first descriptor for TService. This is null when
    /// that descriptor was registered by type or by factory. The creator runs only when no
    /// descriptor exists.
    /// </summary>
    public static TService GetOrAddSingletonInstance<TService>(this IServiceCollection collection, Func<TService> creator)
        where TService : class
    {
        TService instance = default;

        var descriptor = collection.FirstOrDefault(b => b.ServiceType == typeof(TService));
        if (descriptor is not null)
        {
            instance = (TService)descriptor.ImplementationInstance;
        }
        else
        {
            instance = creator();
            collection.AddSingleton<TService>(instance);
        }

        return instance;
    }

    private static void AddService<TService>(this IServiceCollection collection, Type type, ILogger logger = null)
    {
        // A class without ServiceLifetimeAttribute defaults to Singleton.
        var lifetime = type.GetCustomAttribute<ServiceLifetimeAttribute>(inherit: true)?.ServiceLifetime ?? ServiceLifetime.Singleton;
        Add(collection, lifetime, typeof(TService), type, logger);
    }

    private static void AddService(this IServiceCollection collection, Type type, ILogger logger = null)
    {
        var lifetime = type.GetCustomAttribute<ServiceLifetimeAttribute>(inherit: true)?.ServiceLifetime ?? ServiceLifetime.Singleton;

        var serviceRegistrationAttribute = type.GetCustomAttribute<ServiceRegistrationAttribute>(inherit: true);
        if (serviceRegistrationAttribute.ServiceType == null)
            Add(collection, lifetime, type, logger);
        else
            Add(collection, lifetime, serviceRegistrationAttribute.ServiceType, type, logger);

        // Each alias resolves the primary service with the same lifetime. For example, a class Foo
        // with ServiceRegistration(IFoo) and ServiceAlias(IBar) yields IFoo→Foo and
        // IBar→GetService(IFoo), so a singleton Foo is shared.
        var serviceAliasAttributes = type.GetCustomAttributes<ServiceAliasAttribute>(inherit: true);
        foreach (var serviceAliasAttribute in serviceAliasAttributes)
            Resolve(collection, lifetime, serviceAliasAttribute.ServiceType, serviceRegistrationAttribute.ServiceType ?? type, logger);
    }

    private static IServiceCollection Add(this IServiceCollection collection, ServiceLifetime scope, Type service, Type implementation, ILogger logger = null)
    {
        // The same service and implementation pair is added only once, so scanning again changes
        // nothing.
        if (collection.Any(b => (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation) && b.ServiceType == service))
            return collection;

        // When the implementation is already registered under another service type, the new
        // service forwards to that service type. This way a singleton implementation is not built
        // twice.
        var descriptor = collection.FirstOrDefault(b => b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation);
        if (descriptor != null)
            return collection.Resolve(scope, service, descriptor.ServiceType);

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                collection.AddSingleton(service, implementation);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(service, implementation);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(service, implementation);
                break;
        }

        logger?.Trace($"Dependency Injection Register {scope} {service?.GetTypeName()} with {implementation?.GetTypeName()}");

        return collection;
    }

    private static IServiceCollection Add(this IServiceCollection collection, ServiceLifetime scope, Type implementation, ILogger logger = null)
    {
        // Only checks for an existing self-registration. Unlike the overload above, it never
        // forwards.
        if (collection.Any(b => (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation) && b.ServiceType == implementation))
            return collection;

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                collection.AddSingleton(implementation);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(implementation);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(implementation);
                break;
        }

        logger?.Trace($"Dependency Injection Register {scope} {implementation?.GetTypeName()}");

        return collection;
    }

    /// <summary>
    /// Registers service through a factory that resolves implementation from the provider. Here
    /// implementation is a registered service type, not necessarily a concrete class.
    /// </summary>
    private static IServiceCollection Resolve(this IServiceCollection collection, ServiceLifetime scope, Type service, Type implementation, ILogger logger = null)
    {
        // Finds an earlier forward of service to the same implementation through the factory's
        // target, so this check matches descriptors this method adds.
        if (collection.Any(b => b.ServiceType == service && b.ImplementationFactory?.Target is Forward forward && forward.Implementation == implementation))
            return collection;

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                // The method group becomes a delegate whose Target is this Forward instance, which
                // is what the duplicate check above inspects.
                collection.AddSingleton(service, new Forward(implementation).Get);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(service, new Forward(implementation).Get);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(service, new Forward(implementation).Get);
                break;
        }

        logger?.Trace($"Dependency Injection Register {scope} {service?.GetTypeName()} from {implementation?.GetTypeName()}");

        return collection;
    }

    /// <summary>
    /// Get asks the provider for Implementation on each factory call. Lifetime caching is left to
    /// the registration it was added with.
    /// </summary>
    private sealed record Forward(Type Implementation)
    {
        public object Get(IServiceProvider f) => f.GetService(Implementation);
    }
}
