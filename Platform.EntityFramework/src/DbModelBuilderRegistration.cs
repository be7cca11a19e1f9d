using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.EntityFramework {
  /// <summary>The db model builder registration attribute.</summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
  public class DbModelBuilderRegistrationAttribute : Attribute {}

  /// <summary>The model builder registration.</summary>
  public static class DbModelBuilderRegistration {
    /// <summary>Add db model configurations in assembly.</summary>
    /// <param name="collection">The collection.</param>
    /// <param name="context">The context.</param>
    /// <param name="assembly">The assembly.</param>
    /// <returns>A service collection.</returns>
    public static IServiceCollection AddDbModelConfigurationsInAssembly(IServiceCollection collection, IConfigureServicesContext context, Assembly assembly) => collection.AddDbModelConfigurationsInAssembly(assembly);

    /// <summary>Add db model configurations in assembly.</summary>
    /// <param name="collection">The collection.</param>
    /// <param name="type">The type.</param>
    /// <returns>A service collection.</returns>
    public static IServiceCollection AddDbModelConfigurationsInAssembly(this IServiceCollection collection, Type type) => collection.AddDbModelConfigurationsInAssembly(type.Assembly);

    /// <summary>Add db model configurations in assembly.</summary>
    /// <param name="collection">The collection.</param>
    /// <param name="assembly">The assembly.</param>
    /// <returns>A service collection.</returns>
    public static IServiceCollection AddDbModelConfigurationsInAssembly(this IServiceCollection collection, Assembly? assembly = null) {
      // GetCallingAssembly reports whoever called this method, so a wrapping call (as in the
      // overloads above) changes which assembly is scanned.
      assembly = assembly ?? Assembly.GetCallingAssembly();

      // Only concrete classes whose own or inherited attributes include
      // DbModelBuilderRegistrationAttribute are considered.
      foreach (var implementationType in assembly.GetTypes().Where(t => t.IsAbstract == false && t.IsClass != false && t.GetCustomAttribute<DbModelBuilderRegistrationAttribute>(true) != null)) {
        // Only the first IDbModelBuilderConfiguration<> the type implements is used; a class
        // implementing it for two contexts registers for just one.
        var interfaceType = implementationType.FindInterfaces((t, c) => t.IsConstructedGenericType && t.GetGenericTypeDefinition() == typeof(IDbModelBuilderConfiguration<>), null).FirstOrDefault();
        if (interfaceType != null) {
          // Marked classes without the interface are skipped. Each match becomes a singleton, so
          // several configurations for one context are all registered under the same interface.
          collection.AddSingleton(interfaceType, implementationType);
        }
      }

      return collection;
    }
  }
}
