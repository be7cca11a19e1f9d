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

/// <summary>
/// Host builder wiring for WPF: default settings must be registered before configuration reads
/// them.
/// </summary>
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
		// Must run first; it fills the builder properties MainAssembly and DefaultSettings read by
		// the following calls.
		hostBuilder.UsePlatform(mainAssembly);

		hostBuilder.UsePlatformWpfSettings();
		hostBuilder.UsePlatformWpfConfiguration(mainAssembly);
		hostBuilder.UsePlatformWpfLogging();

		hostBuilder.UseDefaultServiceProvider((context, options) =>
		{
			// Scope validation is on only in Development to catch captive scoped services early.
			options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
		});

		hostBuilder.ConfigureServices((context, services) =>
		{
			// Exit and restart requests go through the host lifetime rather than closing windows
			// directly.
			services.AddSingleton<IHostExit, WpfExit>();
			services.AddHostedService<WpfHostBackgroundTask>();
		});

		return hostBuilder;
	}

	public static IHostBuilder UsePlatformWpfConfiguration(this IHostBuilder hostBuilder, Assembly? mainAssembly)
	{

		// Read once at configure time; the indexer throws if UsePlatform did not set the property.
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
	/// Uses the process executable folder, not the current directory, so shortcuts with another
	/// start folder find the same content.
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
		// Throws if MainAssembly was not stored in the builder properties beforehand.
		var MainAssembly = (Assembly)builder.Properties["MainAssembly"];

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

		var AssemblyName = MainAssembly.GetName();
		var AssemblyVersion = AssemblyName.Version ?? new();
		var AssemblyFilePath = Path.GetFullPath(MainAssembly.Location).MakeValidFilePath();
		var AssemblyFileName = Path.GetFileNameWithoutExtension(AssemblyFilePath).MakeValidFileName();

		var Company = MainAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
		var Product = MainAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
		var Title = MainAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
		var Description = MainAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
		// Falls back to the first dotted segment of the assembly name, e.g. Contoso.Tools.App
		// gives Contoso.
		var HostType = MainAssembly.GetCustomAttribute<HostIdAttribute>()?.HostType ?? AssemblyName.Name?.Split('.').FirstOrDefault();

		var hostSpecifier = HostType ?? "";
		var Company_Specifier = Company ?? "";
		var Product_Id = Product ?? AssemblyName.Name ?? "";
		var Application_Name = AssemblyName.Name;
		var Os_Service_Name___Display_Name = $"{Title ?? Product_Id} v{AssemblyVersion}";
		var OS_Service_Name___Description = $"{Description ?? Product_Id} v{AssemblyVersion}";

		var argsarray = Environment.GetCommandLineArgs();
		// Starts at 1 so argsarray[i - 1] is always valid; "-Environment NAME=VALUE" sets a
		// process variable and "-Environment NAME" removes it.
		for (var i = 1; i < argsarray.Length; i++)
		{
			// Runs before the variables are read below so command-line overrides take effect.
			if (argsarray[i - 1].IsLike("-Environment"))
			{
				var kv = argsarray[i].Split('=');
				// A value containing = splits into more than two parts and is ignored.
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

		var environment_name = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
		var test_environment = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
		var computer_name = Environment.GetEnvironmentVariable("COMPUTERNAME");
		var local_hostname = Environment.GetEnvironmentVariable("LocalHostname");
		var local_instancename = Environment.GetEnvironmentVariable("LocalInstanceName");

		// LocalHostname overrides the machine name when set.
		if (string.IsNullOrEmpty(local_hostname))
		{
			local_hostname = computer_name;
		}

		// Empty parts are skipped, e.g. HostType Acme, host PC1 and no instance give "Acme:PC1".
		var hostid = string.Join(":"
			, new[] { HostType, local_hostname, local_instancename }
			.Where(i => !string.IsNullOrWhiteSpace(i))
		);

		// Per-user data path, e.g. %LOCALAPPDATA%\Company\Product; an empty company is dropped by
		// Path.Combine.
		var user_data = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
				, ((string)Company_Specifier).MakeValidFilePath()
				, Product_Id.MakeValidFilePath()
			);

		var machine_data = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
				, ((string)Company_Specifier).MakeValidFilePath()
				, Product_Id.MakeValidFilePath()
			);

		var user_documents = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
				, ((string)Company_Specifier).MakeValidFilePath()
				, Product_Id.MakeValidFilePath()
			);

		var machine_documents = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)
				, ((string)Company_Specifier).MakeValidFilePath()
				, Product_Id.MakeValidFilePath()
			);

		// Update Some setting Paths
		var machine_log_path = Path.Combine(machine_documents, "Logging");

		// Logger Paths
		builder.SetDefaultSetting("Logging:Path", machine_log_path);
		builder.SetDefaultSetting("Logging:File:Path", machine_log_path);

		// Application Properties
		builder.SetDefaultSetting("App:FilePath", AssemblyFilePath);
		builder.SetDefaultSetting("App:FileName", AssemblyFileName);
		builder.SetDefaultSetting("App:Version", AssemblyVersion.ToString());

		if (environment_name is not null) { builder.SetDefaultSetting("App:EnvironmentName", environment_name); }
		if (test_environment is not null) { builder.SetDefaultSetting("App:TestEnvironmentName", test_environment); }
		if (computer_name is not null) { builder.SetDefaultSetting("App:ComputerName", computer_name); }

		builder.SetDefaultSetting("App:LocalDataPath", user_data);
		builder.SetDefaultSetting("App:SharedDataPath", machine_data);
		builder.SetDefaultSetting("App:PersonalDocuments", user_documents);
		builder.SetDefaultSetting("App:CommonDocuments", machine_documents);

		if (Application_Name is not null)
		{
			builder.SetDefaultSetting("App:ApplicationName", Application_Name);
			builder.SetDefaultSetting("App:OSServiceName", Application_Name);
			builder.SetDefaultSetting("App:ServiceName", Application_Name); // Compatibility
		}

		builder.SetDefaultSetting("App:CompanyName", Company_Specifier);
		builder.SetDefaultSetting("App:ProductName", Product_Id);
		builder.SetDefaultSetting("App:OSServiceDescription", OS_Service_Name___Description);
		builder.SetDefaultSetting("App:OSServiceDisplayName", Os_Service_Name___Display_Name);
		if (!string.IsNullOrWhiteSpace(hostSpecifier)) { builder.SetDefaultSetting("App:HostType", hostSpecifier); }
		if (!string.IsNullOrWhiteSpace(local_hostname)) { builder.SetDefaultSetting("App:HostName", local_hostname); }
		if (!string.IsNullOrWhiteSpace(local_instancename)) { builder.SetDefaultSetting("App:InstanceName", local_instancename); }
		if (!string.IsNullOrWhiteSpace(hostid)) { builder.SetDefaultSetting("App:HostId", hostid); }

		var AppExecutablePath = Process.GetCurrentProcess().MainModule?.FileName;
		var AppExecutableFolder = AppExecutablePath is null ? null : Path.GetDirectoryName(AppExecutablePath);

		// Redirected input is taken as the service indicator.
		var is_service = Console.IsInputRedirected;

		if (AppExecutablePath is not null) { builder.SetDefaultSetting("App:ApplicationExecutable", AppExecutablePath); }
		if (AppExecutableFolder is not null) { builder.SetDefaultSetting("App:ApplicationDirectory", AppExecutableFolder); }

		builder.SetDefaultSetting("App:StartupDirectory", Directory.GetCurrentDirectory());
		builder.SetDefaultSetting("App:ContentDirectory", GetContentRoot());

		builder.SetDefaultSetting("App:IsService", is_service ? "true" : "false");

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { builder.SetDefaultSetting("App:OSPlatform", "Linux"); }
		// Checked after Linux so Windows wins if both ever reported true.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { builder.SetDefaultSetting("App:OSPlatform", "Windows"); }

		return builder;
	}

	public static async Task<IHost> RunPlatformAsync<TWindow>(this IHostBuilder builder, System.Windows.Application app, CancellationToken cancellationToken = default)
		where TWindow : System.Windows.Window
	{
		// Builds the host then waits until the WPF app exits and the host is disposed.
		var host = builder.BuildPlatform(default);

		return await host.RunPlatformAsync<TWindow>(app, cancellationToken);
	}
}
