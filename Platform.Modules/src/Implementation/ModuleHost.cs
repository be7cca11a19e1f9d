/*
 * Hosts a list of modules for the whole of their run. Initialize builds layered configuration and
 * then a service provider in which each added module registers its services. It publishes that
 * provider to LoggingProvider and ServiceLocator and, if asked to, resolves a single-instance
 * guard. StartAsync waits on that guard, starts the modules in the order they were added, runs
 * initialize tasks in ascending Order groups and launches module tasks as one combined
 * BackgroundTask. Stopping cancels that background work before stopping the modules, and
 * StateObservable reports each change of state. Modules must be added before Initialize, and
 * Initialize must run before any start, stop or restart, because those read
 * ServiceLocator.Provider and Provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Extensions;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;

namespace Platform.Modules.Implementation
{
	public class ModuleHost : IModuleHost, IInteractiveSettingsService
	{
		/// <summary>
		/// Set only when the "SingleInstance" setting parses as true; while it is null, start and
		/// stop skip the wait and the release.
		/// </summary>
		protected ModuleSingleInstance SingleInstance;
		public TimeSpan SingleInstanceTimeout { get; set; } = TimeSpan.FromSeconds(10);
		protected readonly List<IModule> _Modules = new List<IModule>();
		protected readonly Subject<ModuleHostState> StateSubject = new Subject<ModuleHostState>();
		/// <summary>
		/// The last in-memory provider of the built configuration, handed out through
		/// IInteractiveSettingsService, so values written to it override every source added before
		/// it.
		/// </summary>
		private IConfigurationProvider _InteractiveConfiguration;

		#region Configuration

		public Dictionary<String, String> DefaultSettings { get; } = new Dictionary<String, String>()
		{
			{ "Logging:IncludeScopes", "false" },
			{ "Logging:LogLevel:Default", "Information" },
			{ "Logging:Path", @"c:\logging" },
			{ "Logging:Http:IsEnabled", "false" },
			{ "Logging:Database:IsEnabled", "false" },
			{ "Logging:Database:RetentionInDays", "0" },
			{ "Logging:Debug:IsEnabled", "true" },
			{ "Logging:Console:IsEnabled", "true" },
			{ "Logging:Interactive:IsEnabled", "false" },
			{ "Logging:File:IsEnabled", "true" },
		};

		public ModuleHost(String name, params String[] args)
		{
			// A GUID written as 32 uppercase hex digits with no hyphens.
			this.Id = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
			this.Folder = System.IO.Directory.GetCurrentDirectory();
			this.Name = name;
			this.Arguments = args;
			// These two keys are added per host, so any later configuration source can still
			// override them.
			this.DefaultSettings["Logging:File:Path"] = System.IO.Path.Combine(@"c:\logging\", name.MakeValidFilePath('_'));
			this.DefaultSettings["Logging:File:Filename"] = name.MakeValidFileName('_');
			this.EnvironmentName = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
		}

		public String Id { get; }
		public String Name { get; }
		public String EnvironmentName { get; }
		public String[] Arguments { get; }
		public String Folder { get; set; }
		public String Instance { get; protected set; }
		public Microsoft.Extensions.Configuration.IConfigurationRoot Configuration { get; protected set; }
		public System.IServiceProvider Provider { get; protected set; }
		public bool IsRunningInteractive { get; set; }

		/// <summary>
		/// Only the observer side of the Subject is exposed, and a Subject replays nothing, so
		/// subscribers see only transitions that happen after they subscribe.
		/// </summary>
		public IObservable<ModuleHostState> StateObservable => this.StateSubject.AsObservable();

		IConfigurationProvider IInteractiveSettingsService.GetProvider()
		{
			return this._InteractiveConfiguration;
		}

		public Action<IConfigurationBuilder> BuildConfigurationCallback { get; set; }
		/// <summary>
		/// A later source overrides an earlier one on the same key: defaults, then Name.json, then
		/// the environment file, database, environment variables, command line, and last an empty
		/// in-memory collection that becomes the interactive provider. Arguments starting with "-"
		/// or "/" are dropped before AddCommandLine sees them. If the callback adds another
		/// in-memory collection, InitializeProvider picks that one instead.
		/// </summary>
		protected virtual void BuildConfiguration(Microsoft.Extensions.Configuration.IConfigurationBuilder builder)
		{
			builder
				.SetBasePath(Folder)
				.AddInMemoryCollection(this.DefaultSettings)
				.AddJsonFile((Name + ".json").MakeValidFilePath('_'), true, true)
				.AddJsonFile(Name + "." + EnvironmentName + ".json", true, true)
				.AddDatabaseConfiguration()
				.AddEnvironmentVariables()
				.AddCommandLine(Arguments.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToArray())
				.AddInMemoryCollection();

			BuildConfigurationCallback?.Invoke(builder);
		}

		public Action<IServiceCollection> BuildServicesCallback { get; set; }
		protected virtual void BuildServices(IServiceCollection builder)
		{
			builder.AddOptions();
			builder.AddLogging(this.BuildLogging);
			builder.AddSingleton<IModuleHost>(this);
			builder.AddSingleton<IInteractiveSettingsService>(this);
			// Needs Configuration to be built already, which Initialize makes sure of by building
			// configuration first.
			builder.AddSingleton<IConfiguration>(this.Configuration);
			builder.AddTransient<ModuleSingleInstance>();

			foreach (IModule module in this._Modules)
			{
				module.Initialize(this, builder);
			}

			// A temporary provider is built only to resolve IServiceCollectionConfigurationTask
			// services, which may add further registrations. The final provider comes later in
			// InitializeProvider, so singletons created here are not shared with it.
			var provider = builder.BuildServiceProvider();
			foreach (var task in provider.GetServices<IServiceCollectionConfigurationTask>())
			{
				task.Configure(provider, builder, this.Configuration);
			}

			BuildServicesCallback?.Invoke(builder);
		}

		public Action<ILoggingBuilder> BuildLoggingCallback { get; set; }
		/// <summary>
		/// AddLogging runs this immediately during BuildServices, so it reads Configuration as it
		/// stood at Initialize.
		/// </summary>
		protected virtual void BuildLogging(ILoggingBuilder builder)
		{
			var logging = Configuration.GetSection("Logging");
			builder.AddConfiguration(logging);

			builder.AddPlatformConsoleLogger(Configuration);
			builder.AddPlatformFileLogger(Configuration);
			builder.AddPlatformDatabaseLogger(Configuration);
			builder.AddPlatformHttpLogger(Configuration);
			builder.AddPlatformInteractiveLogger(Configuration);

			builder.AddDebug();

			BuildLoggingCallback?.Invoke(builder);
		}

		protected virtual void InitializeProvider()
		{
			// Last() throws if there is no in-memory provider; BuildConfiguration normally adds
			// two.
			this._InteractiveConfiguration = Configuration.Providers.OfType<Microsoft.Extensions.Configuration.Memory.MemoryConfigurationProvider>().Last();

			var services = new ServiceCollection();

			this.BuildServices(services);

			this.Provider = services.BuildServiceProvider();
		}

		public virtual void Initialize()
		{
			var configurationBuilder = new ConfigurationBuilder();
			this.BuildConfiguration(configurationBuilder);
			this.Configuration = configurationBuilder.Build();

			// Falls back to the machine name when "InstanceName" is absent.
			this.Instance = this.Configuration["InstanceName"] ?? System.Environment.MachineName;

			this.InitializeProvider();

			LoggingProvider.Initialize(this.Provider);
			ServiceLocator.Provider = this.Provider;

			if ((Boolean.TryParse(this.Configuration["SingleInstance"], out var singleInstance)) && singleInstance)
			{
				this.SingleInstance = this.Provider.GetService<ModuleSingleInstance>();
			}

			this.StateSubject.OnNext(ModuleHostState.Initialized);
		}
		#endregion

		public void AddModule(IModule module)
		{
			this._Modules.Add(module);
		}
		public IModule GetModule(String name)
		{
			return this._Modules.FirstOrDefault(m => m.Name == name);
		}

		public Task BackgroundTask { get; private set; }
		protected CancellationTokenSource CancellationTokenSource { get; private set; }
		public virtual async Task StartAsync(CancellationToken cancellationToken = default)
		{
			var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
			var mode = this.IsRunningInteractive ? "INTERACTIVE" : "SERVICE";
			logger.Critical($"STARTING {mode} {this.Name}");
			await this.InternalStartAsync(cancellationToken);
		}
		public virtual async Task StopAsync()
		{
			var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
			var mode = this.IsRunningInteractive ? "INTERACTIVE" : "SERVICE";
			logger.Critical($"STOPPING {mode} {this.Name}");
			await this.InternalStopAsync();
		}

		#region Start
		protected virtual async Task InternalStartAsync(CancellationToken cancellationToken)
		{
			// A fresh source for every start. The caller's token controls only the startup steps;
			// this one controls the background tasks and is cancelled by Exit and by stop.
			this.CancellationTokenSource = new CancellationTokenSource();

			var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
			var mode = this.IsRunningInteractive ? "INTERACTIVE" : "SERVICE";

			try
			{
				if (this.SingleInstance != null)
				{
					logger.Information("Waiting for other intances to exit");
					await this.SingleInstance.StartAsync(this.Name, this.SingleInstanceTimeout, cancellationToken);
				}

				this.StateSubject.OnNext(ModuleHostState.Starting);
				foreach (var module in _Modules)
				{
					await module.StartAsync();
				}

				// For example, tasks with Order 0, 0 and 5: both Order 0 tasks run together, and
				// the Order 5 task starts after both finish. Any failure leaves through the catch
				// blocks below, which stop the host.
				var tasks = this.Provider.GetServices<IInitializeTask>().ToList();
				var groups = tasks.GroupBy(i => i.Order);
				var order = groups.OrderBy(i => i.Key);
				foreach (var group in order)
				{
					await Task.WhenAll(group.Select(t => t.RunAsync(cancellationToken)));
				}

				// Not awaited, so start returns while the tasks run. BackgroundTask completes only
				// when every module task has ended.
				this.BackgroundTask = Task.WhenAll(this.StartBackgroundTasks(CancellationTokenSource.Token));

				this.StateSubject.OnNext(ModuleHostState.Started);

				logger.Information($"STARTED {mode} {this.Name}");
			}
			catch (ModuleExitException e)
			{
				await this.InternalStopAsync();
				// An exit request is not logged as an error; the host is stopped and the exception
				// is rethrown with its original stack trace.
				ExceptionDispatchInfo.Capture(e).Throw();
			}
			catch (Exception e)
			{
				// Failures that happen while the caller is cancelling are not logged, but the host
				// is still stopped and the exception rethrown.
				if (!cancellationToken.IsCancellationRequested)
				{
					logger.Error(e, "Failed to start module host");
				}

				// StopAsync is called on every added module, including any that startup never
				// reached.
				await this.InternalStopAsync();
				ExceptionDispatchInfo.Capture(e).Throw();
			}
		}
		protected virtual IEnumerable<Task> StartBackgroundTasks(CancellationToken cancellationToken)
		{
			// ToList fixes the filtered set before Select runs. The lazy Select starts each
			// RunAsync when Task.WhenAll enumerates it. Types marked NoStart are resolved but
			// never run.
			return this.Provider.GetServices<IModuleTask>()
				.Where(t => t.GetType().GetCustomAttribute<ModuleTaskStartAttribute>()?.NoStart != true)
				.ToList()
				.Select(t => t.RunAsync(cancellationToken));
		}
		#endregion

		#region Stop
		protected virtual async Task InternalStopAsync()
		{
			var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
			var mode = this.IsRunningInteractive ? "INTERACTIVE" : "SERVICE";

			try
			{
				this.StateSubject.OnNext(ModuleHostState.Stopping);
				// Cancelling first lets the background tasks see their token. A cancellation from
				// awaiting them is swallowed and other errors are only warned about, so the
				// modules are still stopped.
				this.CancellationTokenSource.Cancel();

				try
				{
					logger.Trace("Waiting for background tasks to finish");

					if (this.BackgroundTask != null)
						await this.BackgroundTask;
					this.BackgroundTask = null;

					logger.Trace("Background tasks finished");
				}
				catch (OperationCanceledException) { }
				catch (Exception e)
				{
					logger.Warning(e, "Failed to stop module tasks");
				}

				this.CancellationTokenSource.Dispose();
				// Exit and any later stop need a started host, because this is null until the next
				// start.
				this.CancellationTokenSource = null;

				logger.Trace("Waiting for modules to finish");

				foreach (var module in _Modules)
				{
					await module.StopAsync();
				}

				logger.Trace("Modules finished");

				this.StateSubject.OnNext(ModuleHostState.Stopped);

				// The single-instance guard is released only after the modules have stopped and
				// Stopped has been published.
				if (SingleInstance != null)
				{
					await SingleInstance.StopAsync();
				}

				logger.Information($"STOPPED {mode} {this.Name}");
			}
			catch (Exception e)
			{
				logger.Error(e, "Failed to stop module host");
				throw;
			}
		}
		#endregion

		#region Restart
		/// <summary>
		/// Reuses the same modules, configuration and provider, because Initialize is not run
		/// again.
		/// </summary>
		public virtual async Task RestartAsync(CancellationToken cancellationToken = default)
		{
			var logger = ServiceLocator.Provider.GetService<ILogger<ModuleHost>>();
			var mode = this.IsRunningInteractive ? "INTERACTIVE" : "SERVICE";
			logger.Critical($"RESTARTING {mode} {this.Name}");

			await this.InternalStopAsync();
			await this.InternalStartAsync(cancellationToken);
		}
		#endregion

		/// <summary>
		/// Cancels only the background tasks; the modules stay started until a stop.
		/// </summary>
		public void Exit()
		{
			CancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Returns true when BackgroundTask finishes first, rethrowing its exception if it faulted.
		/// Returns false when the timeout or cancellation ends the delay first, without throwing.
		/// With no timeout, it waits until the background tasks end or the token is cancelled.
		/// BackgroundTask must be set by a start, because WhenAny rejects a null task.
		/// </summary>
		public virtual async Task<Boolean> WaitAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
		{
			var tasks = new[]
			{
				BackgroundTask,
				Task.Delay(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken)
			};
			
			if (await Task.WhenAny(tasks) != BackgroundTask)
				return false;

			await BackgroundTask;

			return true;
		}
	}
}
