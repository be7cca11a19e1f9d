using System;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// A set of extension methods for the IServiceCollection interface.
    /// </summary>
    public static class DbContextRegistration
    {
        /// <summary>
        /// Adds a DbContext to the service collection. This method automatically looks for the DbContextRegistration attribute on the DbContext class and uses this to register the DbContext with the service collection.
        /// </summary>
        /// <param name="collection">The service collection to add the DbContext to.</param>
        /// <param name="type">The data type of the DbContext.</param>
        public static IServiceCollection AddDbContextInAssembly(this IServiceCollection collection, Type type)
            => collection.AddDbContextInAssembly(type.Assembly);

        /// <summary>
        /// Adds a DbContext to the service collection. This method automatically looks for the DbContextRegistration attribute on the DbContext class and uses this to register the DbContext with the service collection.
        /// </summary>
        /// <param name="collection">The service collection to add the DbContext to.</param>
        /// <param name="assembly">The assembly to search for DbContexts in.</param>
        public static IServiceCollection AddDbContextInAssembly(this IServiceCollection collection, Assembly assembly = null)
        {
            // GetCallingAssembly is the direct caller of this method; when reached through the
            // Type overload it is this library's assembly, but that overload always passes an
            // assembly.
            assembly = assembly ?? Assembly.GetCallingAssembly();

            // GetTypes throws if any type in the assembly cannot be loaded. Marked classes not
            // deriving from DbContext fail when the generic method is built.
            var contextTypes = assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<DbContextRegistrationAttribute>(true) != null);

            foreach (var type in contextTypes) {
                // The private generic method is found by name, so renaming it or adding an
                // overload with that name breaks this lookup.
                var method = typeof(DbContextRegistration).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == nameof(AddDbContextFromAttribute))
                    .MakeGenericMethod(type);

                var attribute = type.GetCustomAttribute<DbContextRegistrationAttribute>(true);

                // Invoke wraps exceptions thrown by the registration in TargetInvocationException.
                method.Invoke(null, new object[] { collection, attribute });
            }

            return collection;
        }

        /// <summary>
        /// Adds a DbContext to the service collection based on the provided attribute. This method is generic and works with any type that derives from DbContext.
        /// </summary>
        /// <typeparam name="TContext">The type of the DbContext to be added to the service collection.</typeparam>
        /// <param name="collection">The service collection to which the DbContext will be added.</param>
        /// <param name="attribute">An instance of DbContextRegistrationAttribute which contains the lifetime configurations for the DbContext.</param>
        private static void AddDbContextFromAttribute<TContext>(this IServiceCollection collection, DbContextRegistrationAttribute attribute) where TContext : DbContext
        {
            // Scoped and Factory are independent: both may register, or neither, leaving the type
            // unregistered.
            if (attribute.Scoped) {
                // Options configuration is resolved per use from IDbContextConfigure<TContext>,
                // which must itself be registered or resolution throws.
                collection.AddDbContext<TContext>(
                    (s, b) => s.GetRequiredService<IDbContextConfigure<TContext>>().Configure((DbContextOptionsBuilder<TContext>)b),
                    ServiceLifetime.Scoped,
                    attribute.Factory ? ServiceLifetime.Singleton : ServiceLifetime.Scoped
                );
            }

            if (attribute.Factory) {
                collection.AddDbContextFactory<TContext>((s, b) => s.GetRequiredService<IDbContextConfigure<TContext>>().Configure((DbContextOptionsBuilder<TContext>)b));
            }
        }
    }
}
