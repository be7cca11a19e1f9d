/*
 * Sets each property marked with SqlDecimalPrecisionAttribute to a decimal column type; for
 * example, Precision 18 and Scale 2 give "decimal(18, 2)".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework.Conventions
{
    public static class SqlDecimalPrecisionAttributeConvention
    {
        public static void Apply(ModelBuilder builder)
        {
            ConventionBehaviors.SetTypeForPropertiesWithAttribute<SqlDecimalPrecisionAttribute>(builder, x => $"decimal({x.Precision}, {x.Scale})");
        }
    }
}
