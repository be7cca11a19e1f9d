using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;

namespace Platform.EntityFramework.Extensions
{
    /// <summary>
    /// The other half of IQueryableSqlExtensions (Extensions.cs): the reflection paths that the
    /// query's internal layout selects.
    /// </summary>
    public static partial class IQueryableSqlExtensions
    {
        /// <summary>Reads the context through the non-relational query context factory's dependencies.</summary>
        private static DbContext GetDbContext1(this IQueryable query)
        {
            var queryCompiler = QueryCompilerField.GetValue(query.Provider)!;
            var queryContextFactory = queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(queryCompiler)!;
            var dependencies = (QueryContextDependencies)queryContextFactory.GetType().GetProperty("Dependencies", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(queryContextFactory)!;
            return dependencies.CurrentContext.Context;
        }

        private static string GetSql1<TEntity>(IQueryable<TEntity> query) where TEntity : class => query.ToQueryString();

        private static string GetSql2<TEntity>(IQueryable<TEntity> query) where TEntity : class => query.ToQueryString();
    }
}
