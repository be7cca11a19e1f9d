/*
 * Points Swagger generation at the XML documentation file named after the given assembly: assembly
 * Foo gives Foo.xml in the application's base directory.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerGen;
#nullable enable

namespace Platform.Asp;

public static class SwaggerGenOptionsExtensions
{
    public static void IncludeXmlComments(this SwaggerGenOptions options, Assembly assembly)
    {
        string xmlFile = $"{assembly.GetName().Name}.xml";
        string xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
        options.IncludeXmlComments(xmlPath);
    }
}
