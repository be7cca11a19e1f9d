/*
 * Finds model properties whose CLR property carries a given attribute, and sets each one's column
 * type or default-value SQL from a lambda over that attribute. SetPropertyValue gathers (property,
 * attribute) pairs across all entity types in the model. Each public helper then applies a single
 * setter to every pair. CustomDataTypeAttributeConvention applies this to DataTypeAttribute. Only
 * entity types already in the model when Apply runs are affected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework.Conventions
{
    public static class ConventionBehaviors
    {
        /// <summary>
        /// Uses the lambda's string, computed from the attribute, as the column type of every
        /// matched property.
        /// </summary>
        public static void SetTypeForPropertiesWithAttribute<TAttribute>(ModelBuilder builder, Func<TAttribute, string> lambda)
            where TAttribute : class
        {
            SetPropertyValue<TAttribute>(builder)
                .ForEach(x => x.Item1.SetColumnType(lambda.Invoke(x.Item2)));
        }

        /// <summary>
        /// Same walk as above, but the lambda's string becomes default-value SQL rather than a
        /// column type.
        /// </summary>
        public static void SetSqlValueForPropertiesWithAttribute<TAttribute>(ModelBuilder builder, Func<TAttribute, string> lambda)
            where TAttribute : class
        {
            SetPropertyValue<TAttribute>(builder)
                .ForEach(x => x.Item1.SetDefaultValueSql(lambda.Invoke(x.Item2)));
        }

        /// <summary>
        /// Only gathers pairs and changes nothing in the model; a model with no marked properties
        /// yields an empty list, so the callers do nothing.
        /// </summary>
        private static List<Tuple<IMutableProperty, TAttribute>> SetPropertyValue<TAttribute>(ModelBuilder builder)
            where TAttribute : class
        {
            var list = new List<Tuple<IMutableProperty, TAttribute>>();

            foreach (var type in builder.Model.GetEntityTypes())
            {
                foreach (var property in type.GetProperties())
                {
                    // Shadow properties have no PropertyInfo and are skipped. Inherited attributes
                    // are not searched, and when the attribute is repeated only the first one is
                    // used.
                    var attribute = property.PropertyInfo?.GetCustomAttributes(typeof(TAttribute), false).FirstOrDefault() as TAttribute;

                    if (attribute != null)
                    {
                        list.Add(new Tuple<IMutableProperty, TAttribute>(property, attribute));
                    }
                }
            }

            return list;
        }
    }

    public class CustomDataTypeAttributeConvention
    {
        public static void Apply(ModelBuilder builder)
        {
            // A property marked [DataType("nvarchar(50)")] has CustomDataType "nvarchar(50)", and
            // that string becomes its column type.
            ConventionBehaviors.SetTypeForPropertiesWithAttribute<DataTypeAttribute>(builder, x => x.CustomDataType);
        }
    }
}
