/*
 * Builds a context for Entity Framework design-time tools outside the application host.
 * CreateDbContext(string[]) prints its arguments and builds a fresh service provider. That
 * provider registers the model-builder configurations found in ModelBuildersAssembly plus two
 * fixed ones, runs the platform service module and is published through ServiceHost.
 * ActivatorUtilities then creates the context with options from CreateDbContextOptions: SQL Server
 * on ConnectionString, the migrations assembly, sensitive data logging and platform options
 * flagged as design time. Subclasses must supply ConnectionString, and the other members are
 * overridable steps. The one-argument variant fixes the options type to DbOptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Platform.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.Runtime.CompilerServices;
using Platform.EntityFramework.Options;
using Platform.Services;

namespace Platform.EntityFramework
{
	public abstract class DesignTimePlatformDbContextFactory<TContext> : DesignTimePlatformDbContextFactory<TContext, DbOptions> where TContext : PlatformDbContext<TContext, DbOptions>
	{

	}
	public abstract class DesignTimePlatformDbContextFactory<TContext, TOptions> : IDesignTimeDbContextFactory<TContext> where TContext : PlatformDbContext<TContext, TOptions> where TOptions : DbOptions, new()
	{
		protected abstract string ConnectionString { get; }

		protected virtual string? MigrationHistoryTable { get; }

		protected virtual Assembly MigrationsAssembly => typeof(TContext).Assembly;

		protected virtual Assembly ModelBuildersAssembly => typeof(TContext).Assembly;

		protected virtual DbContextOptions CreateDbContextOptions()
		{
			DbContextOptionsBuilder<TContext> dbOptions = new();

			// MigrationAssembly takes the simple assembly name, while ConfigureSql passes the full
			// name; a null AssemblyName throws here before any SQL setup.
			TOptions options = new()
			{
				MigrationAssembly = (MigrationsAssembly.GetName() ?? throw new NullReferenceException("AssemblyName is null")).Name!,
				MigrationTable = MigrationHistoryTable,
				IsDesignTime = true
			};

			// The lambda hands ConfigureSql the same options instance built above, so overrides
			// can read MigrationTable and IsDesignTime.
			dbOptions.UseSqlServer(ConnectionString, sql => ConfigureSql(sql, options));

			dbOptions.EnableSensitiveDataLogging(true);

			dbOptions.SetPlatformOptions(options);

			return dbOptions.Options;
		}

		protected virtual void ConfigureSql(SqlServerDbContextOptionsBuilder options, TOptions config)
		{
			options.MigrationsAssembly(MigrationsAssembly.FullName);
		}

		protected virtual void InitializeServiceCollection(IServiceCollection collection, IConfiguration configuration)
		{
			collection.AddLogging();
			collection.AddOptions();
			// The check is against the interface closed over TContext, so configurations written
			// for another context type are not registered.
			foreach (Type builderType in ModelBuildersAssembly.GetTypes().Where(t => typeof(IDbModelBuilderConfiguration<TContext>).IsAssignableFrom(t)))
			{
				collection.AddSingleton(typeof(IDbModelBuilderConfiguration<TContext>), builderType);
			}

			// These two are registered after the scanned types, so they come later when all
			// IDbModelBuilderConfiguration<TContext> services are enumerated.
			collection.AddSingleton(typeof(IDbModelBuilderConfiguration<TContext>), typeof(Configurations.ConfigureDbEntityId<TContext>));
			collection.AddSingleton(typeof(IDbModelBuilderConfiguration<TContext>), typeof(Configurations.ConfigureDbEntityRowVersion<TContext>));

			global::Platform.Services.Module.ConfigureServices(collection, configuration);
		}

		protected virtual IServiceProvider InitializeServiceProvider(Action<IServiceCollection, IConfiguration>? callback = null)
		{
			ServiceCollection collection = new();

			// No sources are added, so the configuration passed to the module and the callback is
			// empty.
			IConfigurationRoot configuration = new ConfigurationBuilder()
				.Build();

			InitializeServiceCollection(collection, configuration);

			// The callback runs after the default registrations, so it can add to them or override
			// them; CreateDbContext(string[]) passes no callback.
			callback?.Invoke(collection, configuration);

			ServiceProvider provider = collection.BuildServiceProvider();

			// The provider is published before the context is created, so it is already available
			// while the context is built.
			ServiceHost.SetProvider(provider);

			return provider;
		}

		protected virtual TContext CreateDbContext(IServiceProvider provider)
		{
			// ActivatorUtilities fills the remaining constructor parameters from the provider and
			// uses the supplied options for the options parameter.
			return ActivatorUtilities.CreateInstance<TContext>(provider, CreateDbContextOptions());
		}

		public TContext CreateDbContext(string[] args)
		{
			Console.WriteLine("Design Time Create DbContext");

			foreach (string arg in args)
			{
				Console.WriteLine("Argument: " + arg);
			}

			IServiceProvider provider = InitializeServiceProvider();

			return CreateDbContext(provider);
		}
	}
}
