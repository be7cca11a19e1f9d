/*
 * Builds the configuration source list in order of increasing precedence, since later sources
 * override earlier ones. The order is: default settings, appsettings.Default.json (embedded or on
 * disk), appsettings.json, environment, computer and test files, user secrets in Development,
 * usersettings.json from the local then the shared data path, environment variables and the
 * command line. The variable file names and paths come from the default settings source, so
 * without it only the fixed files, environment variables and command line are added.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.FileProviders;
using Platform.Hosting.Configuration;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Platform.Hosting;

public static class WpfIConfigurationBuilderExtensions
{
	public static IConfigurationBuilder InitializePlatformWpfConfiguration(this IConfigurationBuilder builder, DefaultSettingsConfigurationSource? settings, Assembly? mainAssembly)
	{
		var appinstancename = CommandLineArguments.GetFirstByName("App:InstanceName") ?? CommandLineArguments.GetFirstByName("InstanceName") ?? Environment.GetEnvironmentVariable("App:InstanceName") ?? Environment.GetEnvironmentVariable("InstanceName");

		// Add Default settings if enabled
		if (settings is not null)
		{
			builder.Add(settings);
		}

		// Search for embedded settings
		if (mainAssembly is not null)
		{
			EmbeddedResourceFileProvider assemblyContentFileProvider = new EmbeddedResourceFileProvider(mainAssembly);
			// Takes the first embedded resource whose name ends with appsettings.Default.json. If
			// there is none, a disk file of that name is tried. The embedded copy is not watched
			// because a resource cannot change.
			var defaultsettings = assemblyContentFileProvider.GetDirectoryContents(null).FirstOrDefault(i =>
				i.Name.EndsWith("appsettings.Default.json")
			);
			if (defaultsettings is null)
			{
				builder.AddJsonFile("appsettings.Default.json", true, true);
			}
			else
			{
				builder.AddJsonFile(assemblyContentFileProvider, defaultsettings.Name, true, false);
			}
		}

		builder.AddJsonFile("appsettings.json", true, true);

		var environment = appinstancename;
		// The environment name is kept only when the default settings hold a non-empty
		// App:EnvironmentName, for example "Staging" gives appsettings.Staging.json. Otherwise it
		// is null, which also skips user secrets.
		if (settings?.TryGet("App:EnvironmentName", out environment) == true && !String.IsNullOrEmpty(environment))
		{
			builder.AddJsonFile(@$"appsettings.{environment}.json".MakeValidFileName(), true, true);
		}
		else
		{
			environment = null;
		}

		if (settings?.TryGet("App:ComputerName", out var computer) == true && !String.IsNullOrEmpty(computer))
		{
			builder.AddJsonFile(@$"appsettings.{computer}.json".MakeValidFileName(), true, true);
		}

		if (settings?.TryGet("App:TestEnvironmentName", out var test) == true && !String.IsNullOrEmpty(test))
		{
			builder.AddJsonFile(@$"appsettings.{test}.json".MakeValidFileName(), true, true);
		}

		if (environment is not null && environment.IsLike("Development"))
		{
			// Add UserSecrets from the EntryAssemblyName
			builder.AddUserSecrets(Assembly.GetEntryAssembly(), true, true);
		}

		if (settings?.TryGet("App:LocalDataPath", out var local) == true)
		{
			// Created first because PhysicalFileProvider requires its root directory to exist.
			if (!Directory.Exists(local))
			{
				Directory.CreateDirectory(local);
			}

			IFileProvider user = new PhysicalFileProvider(local);
			builder.AddJsonFile(user, "usersettings.json", true, true);
		}


		if (settings?.TryGet("App:SharedDataPath", out var shared) == true)
		{
			if (!Directory.Exists(shared))
			{
				Directory.CreateDirectory(shared);
			}

			IFileProvider user = new PhysicalFileProvider(shared);
			// Added after the local file, so the shared usersettings.json wins for any key both
			// define.
			builder.AddJsonFile(user, "usersettings.json", true, true);
		}

		builder.AddEnvironmentVariables();

		var argsarray = Environment.GetCommandLineArgs();
		if (argsarray is not null)
		{
			// Only arguments not starting with - or / are passed on, so Key=Value pairs reach
			// configuration while switches such as -Environment are left out.
			builder.AddCommandLine(argsarray.Where(a => !(a.StartsWith("-") || a.StartsWith("/"))).ToArray());
		}

		return builder;
	}
}
