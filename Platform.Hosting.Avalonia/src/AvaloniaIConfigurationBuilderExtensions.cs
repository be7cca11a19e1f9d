namespace Platform.Hosting;

using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Configuration;




/// <summary>
/// Provides mechanisms to configure an application's configuration sources.
/// </summary>
public static class AvaloniaIConfigurationBuilderExtensions
{
    /// <summary>
    /// Adds the default settings, the json settings files, user secrets, environment variables and command line arguments to a builder.
    /// </summary>
    /// <param name="builder">The builder to configure.</param>
    /// <param name="settings">The default settings, or null.</param>
    /// <param name="mainAssembly">The assembly that may embed the default settings file.</param>
    /// <returns>The same builder for chaining.</returns>
    public static IConfigurationBuilder InitializePlatformAvaloniaConfiguration(this IConfigurationBuilder builder, DefaultSettingsConfigurationSource settings, Assembly mainAssembly)
    {
        // Default settings go in first so every later source overrides them.
        if (settings != null) builder.Add(settings);
 
        var mainprovider = new EmbeddedResourceFileProvider(mainAssembly);
        // The embedded file is matched by suffix because embedded resource names carry a namespace
        // prefix.
        var defaultfile = mainprovider.GetDirectoryContents(null)
                        .FirstOrDefault(i => i.Name.EndsWith( "appsettings.Default.json"));

        if (defaultfile == null)
        {
            builder.AddJsonFile("appsettings.Default.json", true, true);
        }
        else
        {
            // The embedded copy is not reloaded on change, since resources cannot change at run
            // time.
            builder.AddJsonFile(mainprovider, defaultfile.Name, true, false);
        }


        builder.AddJsonFile("appsettings.json", true, true);

        if (settings?.TryGet("App:EnvironmentName", out var envname) == true && !string.IsNullOrEmpty(envname))
        {
            // Names built from settings are made file-name safe by replacing invalid characters
            // with '_'; a missing file is allowed.
            builder.AddJsonFile(StringExtensions.MakeValidFileName("appsettings." + envname + ".json", '_'), true, true);
        }
        else
        {
            // Clearing envname keeps the Development check below false when no environment name is
            // set.
            envname = null;
        }


        // add a computer-specific file if it exists
        if (settings?.TryGet("App:ComputerName", out var computername) == true && !string.IsNullOrEmpty(computername))
        {
            builder.AddJsonFile(StringExtensions.MakeValidFileName("appsettings." + computername + ".json", '_'), true, true);
        }


        //Environment Test
        if (settings?.TryGet("App:TestEnvironmentName", out var testenvname) == true && !string.IsNullOrEmpty(testenvname))
        {
            builder.AddJsonFile(StringExtensions.MakeValidFileName("appsettings." + testenvname + ".json", '_'), true, true);
        }

        // User secrets are loaded only in a Development environment, and a missing secrets id is
        // tolerated.
        if (envname != null && envname.IsLike("Development"))
        {
            builder.AddUserSecrets(mainAssembly, true, true);
        }



        //usersettings.json
        if (settings?.TryGet("App:LocalDataPath", out var localdatadir) == true)
        {
            // The directory is created up front so the file provider and reload watcher have a
            // root to watch.
            if (!Directory.Exists(localdatadir)) Directory.CreateDirectory(localdatadir);
            var appprovider = new PhysicalFileProvider(localdatadir);
             builder.AddJsonFile(appprovider, "usersettings.json", true, true);
        }

        if (settings?.TryGet("App:SharedDataPath", out var shareddatadir) == true)
        {
            if (!Directory.Exists(shareddatadir)) Directory.CreateDirectory(shareddatadir); 
            var appprovider = new PhysicalFileProvider(shareddatadir);
            // The shared usersettings.json is added after the local one, so shared values win on
            // conflicting keys.
            builder.AddJsonFile(appprovider, "usersettings.json", true, true);            
        }


        //environment variables overrides
        builder.AddEnvironmentVariables();
 
     

        //command line overrides
        var args = Environment.GetCommandLineArgs();


        // Arguments starting with '-' or '/' are dropped, so only key=value style arguments reach
        // configuration.
        if (args != null) builder.AddCommandLine(args.Where(a=> !a.StartsWith("-") && !a.StartsWith("/")).ToArray()); //skip switch-style arguments


        return builder;

    }
}
