/*
 * Points Swagger generation at an assembly's XML documentation file, which is expected in the
 * application base directory under the assembly's simple name plus ".xml".
 */
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.IO;

namespace Platform.Asp.Extensions {
    public static class SwaggerGenOptionsExtensions {
        public static void IncludeXmlComments(this SwaggerGenOptions options, System.Reflection.Assembly assembly) {
            // For example, an assembly named Sample.Api resolves to BaseDirectory/Sample.Api.xml.
            string assemblyFileName = assembly.GetName().Name + ".xml";
            string assemblyFileRoute = Path.Combine(AppContext.BaseDirectory, assemblyFileName);
            options.IncludeXmlComments(assemblyFileRoute);
        }
    }
}
