/*
 * Turns Entity Framework Core metadata into an OData EDM model. ToEdmModel creates a convention
 * builder, and the per-entity loop fills it in. For each entity type, the loop skips excluded
 * entities, resolves the entity-set name, and registers the type and set. It then configures the
 * type's properties, keys and navigations in that order. The ModelExclude callbacks are consulted
 * at every level. Navigations are configured only from the dependent side, which also registers
 * the principal's set. Failures are rethrown wrapped, naming the entity, property or navigation
 * involved.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.ModelBuilder.Core.V1;
using Platform.Linq;


namespace Platform.OpenData.Server
{
    public static class IModelExtensions
    {

        public static IEdmModel ToEdmModel(this IModel model, ModelExclude excludes, PropertyInfo[]? tables = null)
        {
            return model.ToODataConventionModelBuilder(excludes, tables).GetEdmModel();
        }

        public static ODataConventionModelBuilder ToODataConventionModelBuilder(this IModel model, ModelExclude excludes, PropertyInfo[]? tables = null)
        {
            var builder = new ODataConventionModelBuilder();
            model.ToODataConventionModelBuilder(builder, excludes, tables);
            return builder;
        }

        /// <summary>
        /// Callbacks deciding what is left out of the EDM model; each returns true to exclude the
        /// entity, property or navigation given.
        /// </summary>
        public record ModelExclude(
            Func<IEntityType, bool> SkipEntity,
            Func<IProperty, bool> SkipProperty,
            Func<INavigation, bool> SkipNavigation);

        /// <summary>
        /// A property in tables whose first generic argument matches the entity's CLR type
        /// overrides the relational table name. For example, a property named Orders of a generic
        /// type over Order yields set name "Orders". Every entry must be a generic type, or
        /// indexing GenericTypeArguments throws.
        /// </summary>
        private static string? GetTableName(this IEntityType entityType, PropertyInfo[]? tables)
        {
            var tableName = entityType.GetTableName();
            var table = tables?.FirstOrDefault(t => t.PropertyType.GenericTypeArguments[0] == entityType.ClrType);
            if (table != null)
                tableName = table.Name;
            return tableName;
        }

        public static void ToODataConventionModelBuilder(this IModel model, ODataConventionModelBuilder builder, ModelExclude excludes, PropertyInfo[]? tables = null)
        {
            foreach (IEntityType type in model.GetEntityTypes())
            {
                try
                {
                    // Excluded entities drop any set and structural type the builder already holds
                    // for them, so they are not exposed through convention discovery.
                    if (excludes.SkipEntity(type))
                    {
                        builder.RemoveEntitySet(type.GetTableName());
                        builder.RemoveStructuralType(type.ClrType);
                        continue;
                    }

                    var tableName = type.GetTableName(tables);
                    // With no table name and no matching tables entry, the entity gets no set,
                    // properties, keys or navigations here.
                    if (tableName == null)
                        continue;

                    var edmType = builder.AddEntityType(type.ClrType);
                    builder.AddEntitySet(tableName, edmType);

                    edmType.UpdateProperties(type, builder, excludes);
                    edmType.UpdateKeys(type, builder, excludes);

                    edmType.UpdateNavigations(type, builder, excludes, tables);

                }
                catch (Exception ex)
                {
                    // The property and navigation loops wrap their own failures, so the exception
                    // chain reads entity first, then the member.
                    throw new Exception($"Failed to get edm model for entity {type.Name}", ex);
                }
            }
        }



        public static void UpdateProperties(this EntityTypeConfiguration edmType, IEntityType entityType, ODataConventionModelBuilder builder, ModelExclude excludes)

        {
            foreach (var property in entityType.GetProperties())
            {
                try
                {
                    //不输出的属性
                    if (excludes.SkipProperty(property))
                    {
                        // Shadow properties have no PropertyInfo, so there is nothing on the CLR
                        // type to remove.
                        if (property.PropertyInfo != null)
                            edmType.RemoveProperty(property.PropertyInfo);
                        continue;
                    }

                    // Nullable enums are unwrapped first, so int-backed Status? is treated the
                    // same as Status. This check runs before the PropertyInfo null check below.
                    if (property.ClrType.UnwrapNullableType().IsEnum)
                    {
                        edmType.AddEnumProperty(property.PropertyInfo);
                        continue;
                    }

                    // Remaining shadow properties are not exposed.
                    if (property.PropertyInfo == null)
                        continue;

                    StructuralPropertyConfiguration propertyConfiguration;
                    if (IsComplexType(property.PropertyInfo.PropertyType, builder, entityType.Model))
                    {
                        // The complex type is placed in the builder's namespace so it sits
                        // alongside the entity types.
                        builder.AddComplexType(property.PropertyInfo.PropertyType).Namespace = builder.Namespace;
                        propertyConfiguration = edmType.AddComplexProperty(property.PropertyInfo);
                    }
                    else
                        propertyConfiguration = edmType.AddProperty(property.PropertyInfo);

                    if (property.IsConcurrencyToken)
                        propertyConfiguration.ConcurrencyToken = true;


                    // The MaxLength annotation value is cast to int. It only takes effect on
                    // length-capable configurations such as strings, so a MaxLength of 50 on a
                    // string column becomes Edm MaxLength 50.
                    var ann = property.GetAnnotations().FirstOrDefault(a => a.Name == "MaxLength");
                    if (ann != null && ann.Value != null)
                    {
                        int length = (int)ann.Value;

                        //设置为字符串
                        if (propertyConfiguration is LengthPropertyConfiguration stringProperty)
                        {
                            stringProperty.MaxLength = length;
                        }

                    }






                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to get edm model for property {entityType.Name}.{property.Name}", ex);
                }
            }
        }

        /// <summary>
        /// Value types are never complex. Classes accepted by IsSimpleType are not complex, nor are
        /// one-dimensional arrays whose element type IsSimpleType accepts. Every other class type
        /// is configured as a complex type.
        /// </summary>
        public static bool IsComplexType(Type type, ODataConventionModelBuilder builder, IModel model)
        {
            if (!type.IsClass)
                return false;

            if (type.IsSimpleType())
                return false;

            if (type.IsArray && type.GetArrayRank() == 1 && type.GetElementType().IsSimpleType())
                return false;

            return true;
        }


        public static void UpdateKeys(this EntityTypeConfiguration edmType, IEntityType entityType, ODataConventionModelBuilder builder, ModelExclude excludes)
        {

            // Each primary-key property is passed to HasKey in the order EF lists them, so
            // composite keys keep their column order.
            foreach (PropertyInfo item in entityType.GetKeys().Where(k => k.IsPrimaryKey()).SelectMany(k => k.Properties).Select(k => k.PropertyInfo))
            {
                edmType.HasKey(item);
            }


            // Each non-primary EF key becomes one OData alternate key, listing its properties by
            // CLR property name.
            foreach (var key in entityType.GetKeys().Where(k => !k.IsPrimaryKey()))
            {
                edmType.HasAlternateKeys(k =>
                {
                    return k.HasKey(p =>
                    {
                        key.Properties.Select(a => a.PropertyInfo?.Name).ForEach(n =>
                        {
                            p.HasName(new EdmPropertyPathExpression(n));
                        });
                        return p;
                    });
                });


            }


        }



        public static void UpdateNavigations(this EntityTypeConfiguration edmType, IEntityType entityType, ODataConventionModelBuilder builder, ModelExclude excludes, PropertyInfo[]? tables)
        {
            foreach (var navigation in entityType.GetNavigations())
            {
                try
                {
                    var principal = navigation.ForeignKey.PrincipalEntityType;
                    var principalProp = navigation.ForeignKey.PrincipalToDependent;
                    var principalKey = navigation.ForeignKey.PrincipalKey;

                    // When the navigation is on the dependent, the dependent is the entity being
                    // processed; otherwise it is the navigation's target.
                    var dependent = navigation.IsOnDependent ? entityType : navigation.TargetEntityType;
                    var dependentProp = navigation.ForeignKey.DependentToPrincipal;
                    var dependentKeys = navigation.ForeignKey.Properties;
                    // Only navigations declared on the dependent are handled. Each relationship is
                    // configured once, while the entity holding the foreign key is processed.
                    if (!navigation.IsOnDependent || dependent != entityType) continue;
                    if (excludes.SkipEntity(principal) && excludes.SkipEntity(dependent)) continue;
                    // If the navigation or either end is excluded, the navigation properties are
                    // removed from whichever ends remain. This stops the convention builder from
                    // exposing a half-excluded relationship.
                    if (excludes.SkipNavigation(navigation) || excludes.SkipEntity(principal) || excludes.SkipEntity(dependent))
                    {
                        if (!excludes.SkipEntity(principal) && principalProp?.PropertyInfo != null)
                            builder.AddEntityType(principal.ClrType).RemoveProperty(principalProp.PropertyInfo);
                        if (!excludes.SkipEntity(dependent))
                            builder.AddEntityType(dependent.ClrType).RemoveProperty(dependentProp?.PropertyInfo);
                        continue;
                    }

                    var principalUnique = navigation.ForeignKey.IsUnique;

                    var principalRequired = navigation.ForeignKey.IsRequired;
                    var principalDeleteBehavior = navigation.ForeignKey.DeleteBehavior;

                    // Both ends get their sets registered here, because the principal may not have
                    // been visited yet by the entity loop.
                    var pTable = builder.AddEntityType(principal.ClrType);
                    builder.AddEntitySet(principal.GetTableName(tables), pTable);

                    var dTable = builder.AddEntityType(dependent.ClrType);
                    builder.AddEntitySet(dependent.GetTableName(tables), dTable);

                    // A required foreign key gives each dependent exactly one principal, and an
                    // optional one gives zero or one. For example, with a required, non-unique
                    // Order.CustomerId, Order.Customer is One and Customer.Orders is Many.
                    var principalMultiplicity = principalRequired ? EdmMultiplicity.One : EdmMultiplicity.ZeroOrOne;
                    // A unique foreign key gives at most one dependent per principal; otherwise the
                    // principal sees a collection of dependents.
                    var dependentMultiplicity = principalUnique ? EdmMultiplicity.ZeroOrOne : EdmMultiplicity.Many;

                    // Relationships navigable from only one side get no explicit navigation
                    // configuration here.
                    if (principalProp != null && dependentProp != null)
                    {
                        var pNavigation = pTable.AddNavigationProperty(principalProp.PropertyInfo, dependentMultiplicity);

                        var dNavigation = dTable.AddNavigationProperty(dependentProp.PropertyInfo, principalMultiplicity);

                        // Referential constraints pair the i-th dependent foreign-key property
                        // with the i-th principal key property. No constraint is added when any
                        // foreign-key property is an enum.
                        if (!dependentKeys.Any(k => k.PropertyInfo?.PropertyType.UnwrapNullableType().IsEnum == true))
                        {
                            for (int i = 0; i < dependentKeys.Count; i++)
                            {
                                dNavigation.HasConstraint(dependentKeys[i].PropertyInfo, principalKey.Properties[i].PropertyInfo);
                            }
                        }

                        // `Partner`在被EF Core屏蔽,我这边想让外键出现在相同实体上
                        dNavigation.GetType().GetProperty("Partner", BindingFlags.Instance | BindingFlags.Public).SetValue(dNavigation, pNavigation);

                        //增加导航删除指令(与EF保持一致)
                        switch (principalDeleteBehavior)
                        {
                            case DeleteBehavior.Cascade:
                            case DeleteBehavior.ClientCascade:
                                dNavigation.OnDeleteAction = Microsoft.OData.Edm.EdmOnDeleteAction.Cascade;
                                break;
                            case DeleteBehavior.Restrict:
                            case DeleteBehavior.NoAction:
                            case DeleteBehavior.ClientNoAction:
                                dNavigation.OnDeleteAction = Microsoft.OData.Edm.EdmOnDeleteAction.None;
                                break;
                            // ClientSetNull, and any value not listed such as SetNull, leaves
                            // OnDeleteAction at the builder's default.
                            case DeleteBehavior.ClientSetNull:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to get edm model for navigation {entityType.Name}.{navigation.Name}", ex);
                }
            }
        }
    }
}
