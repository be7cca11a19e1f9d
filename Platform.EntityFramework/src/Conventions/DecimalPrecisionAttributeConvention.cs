/*
 * Builds a SQL decimal type string from each SqlDecimalPrecisionAttribute's precision and scale
 * for the model builder.
 */
using Platform.EntityFramework.Attributes;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Conventions
{
    public static class DecimalPrecisionAttributeConvention
    {
        public static void Apply(ModelBuilder builder)
        {
            // Precision 18 and Scale 2 produce "decimal(18, 2)".
            ConventionBehaviors.SetTypeForPropertiesWithAttribute<SqlDecimalPrecisionAttribute>(builder, x => $"decimal({x.Precision}, {x.Scale})");
        }
    }
}
