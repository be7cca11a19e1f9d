using System.IO.Enumeration;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Migrations;


namespace Platform.EntityFramework
{
    /// <summary>
    /// Adds typed extension methods to the <see cref="MigrationBuilder"/> to aid in composing Up() and Down() Migration actions.
    /// </summary>
    public static class MigrationBuilderExtensions
    {
        /// <summary>
        /// Extracts and executes SQL Resources from the calling Assembly whose names match the pattern.
        /// </summary>
        /// <param name="builder">
        /// An instance of <see cref="MigrationBuilder"/>
        /// </param>
        /// <param name="pattern">
        /// A pattern string that supports wildcards for matching resource names.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UseResources(this MigrationBuilder builder, string pattern)
        {
            // NoInlining on this method keeps GetCallingAssembly pointing at the migration's own
            // assembly rather than at this one.
            UseResources(builder, Assembly.GetCallingAssembly(), pattern);
        }

        /// <summary>
        /// Extracts and executes SQL Resources from the specified Assembly whose names match the pattern.
        /// </summary>
        /// <param name="builder">
        /// An instance of <see cref="MigrationBuilder"/>
        /// </param>
        /// <param name="assembly">
        /// An instance of <see cref="Assembly"/>
        /// </param>
        /// <param name="pattern">
        /// A pattern string that supports wildcards for matching resource names.
        /// </param>
        public static void UseResources(this MigrationBuilder builder, Assembly assembly, string pattern)
        {
            // The pattern is matched against the name without its .sql extension, using filesystem
            // wildcards; resources run in the order the assembly lists them.
            foreach (var stringResource in assembly.GetManifestResourceNames().Where(s => s.EndsLike(".sql")
                                                                                          && FileSystemName.MatchesSimpleExpression(pattern,
                                                                                              Path.GetFileNameWithoutExtension(s))).ToArray())
            {
                // Each script is read in full and queued into the migration as one Sql operation.
                using var stream = assembly.GetManifestResourceStream(stringResource);
                using var reader = new StreamReader(stream);
                builder.Sql(reader.ReadToEnd());
            }
        }
    }
}
