/*
 * Wires WPF hosting onto the platform host builder. UseWpf applies the platform defaults, computed
 * default settings, the configuration chain and logging, enables scope validation in Development,
 * and registers WpfExit and WpfHostBackgroundTask. UsePlatformWpfSettings derives the app's
 * identity, paths and environment names from the main assembly, the process and environment
 * variables, and stores them as default settings. UsePlatformWpfConfiguration then hands those
 * settings, read from builder.Properties, to the configuration chain. RunPlatformAsync builds the
 * host and passes it to the IHost overload, which binds it to the WPF Application.
 */
using Microsoft.Extensions.Hosting;
using Platform.Hosting.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Hosting;

public static class WpfIHostBuilderExtensions
{
	/// <summary>
	/// Start a Wrapped ServiceHost 
	/// </summary>
	/// <remarks>Creates a Host for WPF but does not actually host it, Your Program.cs must also call <see cref="RunPlatformAsync{TWindow}"/></remarks>
	/// <param name="hostBuilder">The <see cref="IHostBuilder"/> to start</param>
	/// <returns>Returns the <see cref="IHostBuilder"/> for easy chaining</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static IHostBuilder UseWpf(this IHostBuilder hostBuilder, Assembly? mainAssembly = default)
	{
		// Runs first because the later steps read MainAssembly and DefaultSettings from
		// builder.Properties.
		hostBuilder.UsePlatform(mainAssembly);

		hostBuilder.UsePlatformWpfSettings();
		hostBuilder.UsePlatformWpfConfiguration(mainAssembly);
		hostBuilder.UsePlatformWpfLogging();

		hostBuilder.UseDefaultServiceProvider((context, options) =>
		{
			// Scope validation is on only when the hosting environment is Development.
			options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
		});

		hostBuilder.ConfigureServices((context, services) =>
		{
			services.AddSingleton<IHostExit, WpfExit>();
			// As a hosted service, the background task takes the single-instance lock while the
			// host starts.
			services.AddHostedService<WpfHostBackgroundTask>();
		});

		return hostBuilder;
	}

	public static IHostBuilder UsePlatformWpfConfiguration(this IHostBuilder hostBuilder, Assembly? mainAssembly)
	{

		// The settings object is captured now but read only when the configuration callback runs
		// at build time. A null entry is allowed and limits the chain to the fixed sources.
		var settings = (DefaultSettingsConfigurationSource?)hostBuilder.Properties["DefaultSettings"];
		hostBuilder.ConfigureAppConfiguration(builder =>
		{
			builder.InitializePlatformWpfConfiguration(settings, mainAssembly);
		});

		return hostBuilder;
	}

	public static IHostBuilder UsePlatformWpfLogging(this IHostBuilder hostBuilder)
	{
		hostBuilder.ConfigureLogging((context, services) =>
		{
			services.InitializePlatformWpfLogging(context);
		});
		return hostBuilder;
	}

	/// <summary>
	/// Uses the directory of the process's main module file, not the current directory. Throws
	/// NullReferenceException if the file name or its directory cannot be found.
	/// </summary>
	public static string GetContentRoot()
	{
		var filename = Process.GetCurrentProcess().MainModule?.FileName;
		if (filename is null)
		{
			throw new NullReferenceException("Cannot get content root. There is no known MainModule filename");
		}

		return Path.GetDirectoryName(filename) ?? throw new NullReferenceException("Cannot get content root. Directory name is null");
	}

	public static IHostBuilder UsePlatformWpfSettings(this IHostBuilder builder)
	{
		// The cast throws if the entry is absent or is not an Assembly.
		var mainAssembly = (Assembly)builder.Properties["MainAssembly"];

		// Default Logging
		builder.SetDefaultSetting("Logging:IncludeScopes", "false");
		builder.SetDefaultSetting("Logging:LogLevel:Default", "Information");
		builder.SetDefaultSetting("Logging:Http:IsEnabled", "false");
		builder.SetDefaultSetting("Logging:Database:IsEnabled", "false");
		builder.SetDefaultSetting("Logging:Database:RetentionInDays", "0");

		builder.SetDefaultSetting("Logging:Debug:IsEnabled", "true");
		builder.SetDefaultSetting("Logging:Console:IsEnabled", "true");
		builder.SetDefaultSetting("Logging:Interactive:IsEnabled", "false");
		builder.SetDefaultSetting("Logging:File:IsEnabled", "true");

		var mainAssemblyName = mainAssembly.GetName();
		// Without a version this falls back to new Version(), which prints as "0.0".
		var mainAssemblyVersion = mainAssemblyName.Version ?? new();
		var mainAssemblyPath = Path.GetFullPath(mainAssembly.Location).MakeValidFilePath();
		var mainAssemblyFileName = Path.GetFileNameWithoutExtension(mainAssemblyPath).MakeValidFileName();

		var companyName = mainAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
		var productName = mainAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
		var titleName = mainAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
		var descriptionName = mainAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
		// Without HostIdAttribute, the host type is the first dot-separated segment of the
		// assembly name, for example "Alpha.Desk.App" gives "Alpha".
		var hostType = mainAssembly.GetCustomAttribute<HostIdAttribute>()?.HostType ?? mainAssemblyName.Name?.Split('.').FirstOrDefault();

		var hostSpecifier = hostType ?? "";
		var applicationCompanyName = companyName ?? "";
		var applicationProductName = productName ?? mainAssemblyName.Name ?? "";
		var applicationName = mainAssemblyName.Name;
		var applicationTitle = $"{titleName ?? applicationProductName} v{mainAssemblyVersion}";
		var applicationDescription = $"{descriptionName ?? applicationProductName} v{mainAssemblyVersion}";

		var arguments = Environment.GetCommandLineArgs();
		// Starts at 1 so arguments[i - 1] is always valid; "-Environment NAME=VALUE" sets a
		// process variable and "-Environment NAME" removes it.
		for (var i = 1; i < arguments.Length; i++)
		{
			if (arguments[i - 1].IsLike("-Environment"))
			{
				// A value holding more than one '=' splits into three or more parts and is
				// ignored.
				var kv = arguments[i].Split('=');
				if (kv.Length == 2)
				{
					Environment.SetEnvironmentVariable(kv[0], kv[1], EnvironmentVariableTarget.Process);
				}
				if (kv.Length == 1)
				{
					Environment.SetEnvironmentVariable(kv[0], null, EnvironmentVariableTarget.Process);
				}
			}
		}

		// Read after the loop, so an argument pair such as -Environment
		// ASPNETCORE_ENVIRONMENT=Development takes effect here.
		var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
		var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
		var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
		var hostName = Environment.GetEnvironmentVariable("LocalHostname");
		var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");

		// An empty LocalHostname falls back to the COMPUTERNAME variable.
		if (string.IsNullOrEmpty(hostName))
		{
			hostName = computerName;
		}

		// Blank parts are dropped. For example, host type "Alpha", host name "PC1" and no instance
		// name give "Alpha:PC1".
		var hostId = string.Join(":"
			, new[] { hostType, hostName, instanceName }
			.Where(i => !string.IsNullOrWhiteSpace(i))
		);

		// Each of the four data roots is a special folder followed by company and product
		// subfolders.
		var localDataPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
				, applicationCompanyName.MakeValidFilePath()
				, applicationProductName.MakeValidFilePath()
			);

		var sharedDataPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
				, applicationCompanyName.MakeValidFilePath()
				, applicationProductName.MakeValidFilePath()
			);

		var personalDocuments = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
				, applicationCompanyName.MakeValidFilePath()
				, applicationProductName.MakeValidFilePath()
			);

		var commonDocuments = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)
				, applicationCompanyName.MakeValidFilePath()
				, applicationProductName.MakeValidFilePath()
			);

		// Update Some setting Paths
		var loggingPath = Path.Combine(commonDocuments, "Logging");

		// Logger Paths
		builder.SetDefaultSetting("Logging:Path", loggingPath);
		// Both logging path keys point to a Logging folder under the common documents path.
		builder.SetDefaultSetting("Logging:File:Path", loggingPath);

		// Application Properties
		builder.SetDefaultSetting("App:FilePath", mainAssemblyPath);
		builder.SetDefaultSetting("App:FileName", mainAssemblyFileName);
		builder.SetDefaultSetting("App:Version", mainAssemblyVersion.ToString());

		// Set only when the variable exists. Without it the configuration chain finds no name and
		// skips the matching appsettings file.
		if (environmentName is not null) { builder.SetDefaultSetting("App:EnvironmentName", environmentName); }
		if (testEnvironmentName is not null) { builder.SetDefaultSetting("App:TestEnvironmentName", testEnvironmentName); }
		if (computerName is not null) { builder.SetDefaultSetting("App:ComputerName", computerName); }

		builder.SetDefaultSetting("App:LocalDataPath", localDataPath);
		builder.SetDefaultSetting("App:SharedDataPath", sharedDataPath);
		builder.SetDefaultSetting("App:PersonalDocuments", personalDocuments);
		builder.SetDefaultSetting("App:CommonDocuments", commonDocuments);

		if (applicationName is not null)
		{
			builder.SetDefaultSetting("App:ApplicationName", applicationName);
			builder.SetDefaultSetting("App:OSServiceName", applicationName);
			builder.SetDefaultSetting("App:ServiceName", applicationName); // Compatibility
		}

		builder.SetDefaultSetting("App:CompanyName", applicationCompanyName);
		builder.SetDefaultSetting("App:ProductName", applicationProductName);
		builder.SetDefaultSetting("App:OSServiceDescription", applicationDescription);
		builder.SetDefaultSetting("App:OSServiceDisplayName", applicationTitle);
		if (!string.IsNullOrWhiteSpace(hostSpecifier)) { builder.SetDefaultSetting("App:HostType", hostSpecifier); }
		if (!string.IsNullOrWhiteSpace(hostName)) { builder.SetDefaultSetting("App:HostName", hostName); }
		if (!string.IsNullOrWhiteSpace(instanceName)) { builder.SetDefaultSetting("App:InstanceName", instanceName); }
		if (!string.IsNullOrWhiteSpace(hostId)) { builder.SetDefaultSetting("App:HostId", hostId); }

		var applicationExecutable = Process.GetCurrentProcess().MainModule?.FileName;
		var applicationDirectory = applicationExecutable is null ? null : Path.GetDirectoryName(applicationExecutable);

		// Redirected console input is taken to mean the process runs as a service.
		var isService = Console.IsInputRedirected;

		if (applicationExecutable is not null) { builder.SetDefaultSetting("App:ApplicationExecutable", applicationExecutable); }
		if (applicationDirectory is not null) { builder.SetDefaultSetting("App:ApplicationDirectory", applicationDirectory); }

		builder.SetDefaultSetting("App:StartupDirectory", Directory.GetCurrentDirectory());
		builder.SetDefaultSetting("App:ContentDirectory", GetContentRoot());

		builder.SetDefaultSetting("App:IsService", isService ? "true" : "false");

		// Each check sets App:OSPlatform only on its own platform. On any other OS the key stays
		// unset.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { builder.SetDefaultSetting("App:OSPlatform", "Linux"); }
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { builder.SetDefaultSetting("App:OSPlatform", "Windows"); }

		return builder;
	}

	public static async Task<IHost> RunPlatformAsync<TWindow>(this IHostBuilder builder, System.Windows.Application app, CancellationToken cancellationToken = default)
		where TWindow : System.Windows.Window
	{
		// Builds with the platform builder, then hands over to the IHost overload that binds the
		// host to the Application's events.
		var host = builder.BuildPlatform(default);

		return await host.RunPlatformAsync<TWindow>(app, cancellationToken);
	}
}
