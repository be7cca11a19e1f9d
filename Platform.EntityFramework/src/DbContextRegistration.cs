/*
 * Finds concrete classes in an assembly that carry DbContextRegistrationAttribute and registers
 * each one as an Entity Framework context, once per attribute. A reflected generic call then
 * chooses either a factory registration or a plain context registration. Options are built only
 * when the context is resolved, by the configurer service.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.EntityFramework
{
	public static class DbContextRegistration
	{
		public static IServiceCollection AddDbContextsInAssembly(IServiceCollection collection, IConfigureServicesContext context, Assembly assembly)
		{
			return AddDbContextsInAssembly(collection, assembly);
		}

		public static IServiceCollection AddDbContextsInAssembly(this IServiceCollection collection, Type type)
		{
			return AddDbContextsInAssembly(collection, type.Assembly);
		}

		public static IServiceCollection AddDbContextsInAssembly(this IServiceCollection collection, Assembly assembly = null)
		{
			// A null assembly falls back to the assembly of the immediate caller.
			assembly = assembly ?? Assembly.GetCallingAssembly();
			foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass))
			{
				// Inherited attributes count, and a class with two attributes is registered twice.
				foreach (var attribute in type.GetCustomAttributes<DbContextRegistrationAttribute>(true))
				{
					// The private generic method is found by name and closed over the class; a
					// class that is not a DbContext fails the constraint and throws here.
					typeof(DbContextRegistration)
					   .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
					   .First(m => m.Name == nameof(AddDbContextFromAttribute))
					   .MakeGenericMethod(type)
					   .Invoke(null, new object[] { collection, attribute });
				}
			}
			return collection;
		}

		private static void AddDbContextFromAttribute<TContext>(this IServiceCollection collection, DbContextRegistrationAttribute attribute)
			where TContext : DbContext
		{
			// Whichever type is chosen must be registered and castable to
			// IPlatformDbContextConfigure, or resolving the context throws.
			Type factory = attribute.Factory ?? typeof(IPlatformDbContextConfigure<TContext>);
			if (attribute.Transient)
			{
				// A Transient attribute gives a context factory; otherwise the context gets
				// AddDbContext's default scoped lifetime.
				collection.AddDbContextFactory<TContext>((s, b) => ((IPlatformDbContextConfigure)s.GetRequiredService(factory)).Configure(b, attribute.Name));
			}
			else
			{
				collection.AddDbContext<TContext>((s, b) => ((IPlatformDbContextConfigure)s.GetRequiredService(factory)).Configure(b, attribute.Name));
			}
		}
	}
}
