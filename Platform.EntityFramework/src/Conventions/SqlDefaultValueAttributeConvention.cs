/*
 * Uses the DefaultValue of each property's SqlDefaultValueAttribute as that column's default-value
 * SQL.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Conventions
{
    public static class SqlDefaultValueAttributeConvention
    {
        public static void Apply(ModelBuilder builder)
        {
            ConventionBehaviors.SetSqlValueForPropertiesWithAttribute<SqlDefaultValueAttribute>(builder, x => x.DefaultValue);
        }
    }
}
