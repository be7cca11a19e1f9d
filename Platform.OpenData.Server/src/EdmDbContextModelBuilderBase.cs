/*
 * Builds an OData EDM model from an Entity Framework Core context. OnUpdateModel creates a
 * context, stores its model and its map of CLR entity types to table properties in DbModel and
 * DbTables, and then runs AddEntityFrameworkModel. That method adds entity types with their
 * properties, keys and navigations, then adds one entity set per table property. The Skip*
 * predicates decide what is hidden, using ODataEntityAttribute, ODataPropertyAttribute and a
 * leading-underscore naming rule, and they hide everything while DbTables is null. Operations and
 * XML documentation are added after the entity model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.OData.ModelBuilder;
using Microsoft.AspNetCore.OData.Batch;
using Microsoft.Extensions.DependencyInjection;
using System.Xml.Linq;
using Platform.EntityFramework;
using Platform.Linq;
using Platform.WebApi.OData;
using System.Reflection;

namespace Platform.OpenData.Server
{
    /// <summary>
    /// Subclasses supply the context through CreateDbContext, and batch requests are handled by a
    /// transactional handler bound to the same TContext.
    /// </summary>
    public abstract class EdmDbContextModelBuilderBase<TContext> : EdmModelBuilderBase where TContext : DbContext
    {
        protected IModel DbModel { get; set; }

        /// <summary>
        /// Maps each entity CLR type to the context property that exposes it; that property's name
        /// is the default entity set name. It is null until OnUpdateModel has run.
        /// </summary>
        private Dictionary<Type, PropertyInfo> DbTables { get; set; }

        public override Action<IServiceCollection> ConfigureServices => s =>
        {
            s.AddSingleton((ODataBatchHandler)new ODataDbContextTransactionalBatchHandler<TContext>());
        };

        /// <summary>
        /// OnUpdateModel calls this and disposes the context when it returns, so only its Model and
        /// the table map are kept afterwards.
        /// </summary>
        protected abstract TContext CreateDbContext();

        private void SetDbContextModelAndTables(DbContext context)
        {
            DbModel = context.Model;
            DbTables = context.GetTableProperties();
        }

        /// <summary>
        /// Finds the table property by name with a linear scan. An unknown name returns false, so
        /// the endpoint is kept. A missing attribute also keeps it, because null == false is false,
        /// and only Enable set to false hides it. The attribute is read from the property, not from
        /// the entity type.
        /// </summary>
        protected override bool SkipEndpoint(string name)
        {
            if(DbTables == null)
            {
                return true;
            }
            var table = DbTables.Where(v => v.Value.Name == name).Select(v => v.Value).FirstOrDefault();
            if (table == null)
            {
                return false;
            }

            ODataEntityAttribute? a = table.GetCustomAttribute<ODataEntityAttribute>();
            return a?.Enable == false;
        }

        /// <summary>
        /// Types with no entry in DbTables are skipped, so only types exposed as a table property
        /// reach the EDM. Otherwise ODataEntityAttribute on the CLR type decides.
        /// </summary>
        protected override bool SkipEntity(IEntityType type)
        {
            if (DbTables == null)
            {
                return true;
            }
            if(!DbTables.TryGetValue(type.ClrType, out var t))
            {
                return true;
            }
            ODataEntityAttribute? a = type.ClrType.GetCustomAttribute<ODataEntityAttribute>();
            return a?.Enable == false;
        }

        /// <summary>
        /// An explicit attribute decides either way. Otherwise names starting with an underscore
        /// are hidden: "_hash" is skipped unless marked Enable = true. A shadow property has no
        /// PropertyInfo, so only the name rule applies to it.
        /// </summary>
        protected override bool SkipProperty(IProperty property)
        {
            if(DbTables == null)
            {
                return true;
            }
            ODataPropertyAttribute? a = property.PropertyInfo?.GetCustomAttribute<ODataPropertyAttribute>();
            if (a != null)
            {
                return !a.Enable;
            }

            return property.Name.StartsWith("_");
        }

        /// <summary>
        /// Same rules as SkipProperty, applied to navigation properties.
        /// </summary>
        protected override bool SkipNavigation(INavigation property)
        {
            if(DbTables == null)
            {
                return true;
            }
            ODataPropertyAttribute? a = property.PropertyInfo?.GetCustomAttribute<ODataPropertyAttribute>();
            if (a != null)
            {
                return !a.Enable;
            }

            return property.Name.StartsWith("_");
        }

        protected override void OnUpdateModel()
        {
            using TContext context = CreateDbContext();
            SetDbContextModelAndTables(context);
            if (Builder == null)
            {
                return;
            }
            if(DbTables == null)
            {
                return;
            }
            if(DbModel == null)
            {
                return;
            }
            // Steps run in a fixed order: the entity model, then the operations from each
            // assembly, then the documentation if any was loaded.
            AddEntityFrameworkModel();
            foreach (Assembly assembly in GetOperationAssemblies())
            {
                AddOperationsFromAssembly(assembly);
            }

            XDocument? doc = LoadXmlDocumentation(GetDocumentationAssemblies());
            if (doc != null)
            {
                UpdateDocumentation(doc);
            }
        }

        /// <summary>
        /// Makes two passes. The first configures or removes each entity type of the EF model. The
        /// second adds or removes one entity set per table property. Any failure is rethrown with
        /// the entity or endpoint name attached.
        /// </summary>
        protected void AddEntityFrameworkModel()
        {
            foreach (IEntityType type in DbModel.GetEntityTypes())
            {
                try
                {
                    if (SkipEntity(type))
                    {
                        // Removes whatever configuration the builder already holds for a skipped
                        // type, so that type does not appear in the model.
                        _ = Builder.RemoveStructuralType(type.ClrType);
                        continue;
                    }

                    EntityTypeConfiguration edmType = Builder.AddEntityType(type.ClrType);
                    ODataEntityAttribute a = type.ClrType.GetCustomAttribute<ODataEntityAttribute>();
                    // An attribute name replaces the EDM type name; otherwise the CLR name is
                    // kept.
                    if (a?.Name != null)
                    {
                        edmType.Name = a?.Name;
                    }

                    UpdateEntityProperties(edmType, type);
                    UpdateEntityKeys(edmType, type);
                    UpdateEntityNavigations(edmType, type);

                }
                catch (Exception e)
                {
                    throw new Exception("Failed to get edm model for entity " + type.Name, e);
                }

            }
            foreach(var kv in DbTables)
            {
                try
                {
                    if (SkipEndpoint(kv.Value.Name))
                    {
                        // Both the property name and the attribute name are removed, since either
                        // one may already be registered as a set.
                        _ = Builder.RemoveEntitySet(kv.Value.Name);
                        ODataEndpointAttribute skipped = kv.Value.GetCustomAttribute<ODataEndpointAttribute>();
                        if (!string.IsNullOrWhiteSpace(skipped?.Name))
                        {
                            _ = Builder.RemoveEntitySet(skipped.Name);
                        }
                        continue;
                    }

                    // AddEntityType returns the configuration for the type. The set name defaults
                    // to the property name, and a non-blank ODataEndpointAttribute.Name overrides
                    // it.
                    EntityTypeConfiguration edmType = Builder.AddEntityType(kv.Key);
                    string name = kv.Value.Name;
                    ODataEndpointAttribute a = kv.Value.GetCustomAttribute<ODataEndpointAttribute>();
                    if (!string.IsNullOrWhiteSpace(a?.Name))
                    {
                        name = a.Name;
                    }

                    _ = Builder.AddEntitySet(name, edmType);
                }catch (Exception e)
                {
                    throw new Exception("Failed to get edm model for endpoint " + kv.Value.Name, e);
                }
            }
        }
        /// <summary>
        /// Adds each visible scalar, enum or complex property to the EDM type, applying renames,
        /// concurrency tokens and max lengths. Hidden ones are removed from any configuration the
        /// builder already has.
        /// </summary>
        protected void UpdateEntityProperties(EntityTypeConfiguration edmType, IEntityType entityType)
        {
            foreach (IProperty prop in entityType.GetProperties())
            {
                try
                {
                    if (SkipProperty(prop))
                    {
                        // Shadow properties have no PropertyInfo, so there is nothing to remove.
                        if (prop.PropertyInfo != null)
                        {
                            edmType.RemoveProperty(prop.PropertyInfo);
                        }
                        continue;
                    }
                    ODataPropertyAttribute? ca = prop.PropertyInfo?.GetCustomAttribute<ODataPropertyAttribute>();
                    // UnwrapNullableType makes nullable enums take this path as well. Enum
                    // properties skip the complex-type, concurrency and max-length handling below.
                    if (prop.ClrType.UnwrapNullableType().IsEnum)
                    {
                        EnumPropertyConfiguration? enumProp = edmType.AddEnumProperty(prop.PropertyInfo);
                        if (!string.IsNullOrWhiteSpace(ca?.Name))
                        {
                            enumProp.Name = ca.Name;
                        }

                        continue;
                    }

                    // Non-enum shadow properties have no CLR member to map and are left out.
                    if (prop.PropertyInfo == null)
                    {
                        continue;
                    }
                    StructuralPropertyConfiguration edmProp;
                    if (IsComplexType(prop.PropertyInfo.PropertyType))
                    {
                        // The complex type is registered in the builder's namespace, so it sits
                        // beside the entity types.
                        Builder.AddComplexType(prop.PropertyInfo.PropertyType).Namespace = Builder.Namespace;
                        edmProp = edmType.AddComplexProperty(prop.PropertyInfo);
                    }
                    else
                    {
                        edmProp = edmType.AddProperty(prop.PropertyInfo);
                    }
                    if (prop.IsConcurrencyToken)
                    {
                        edmProp.ConcurrencyToken = true;
                    }
                    if (!string.IsNullOrWhiteSpace(ca?.Name))
                    {
                        edmProp.Name = ca.Name;
                    }
                    // The EF MaxLength annotation is cast to int and only applied when the
                    // configuration is a LengthPropertyConfiguration. For example, 50 on a string
                    // column becomes MaxLength 50, and other configurations ignore it.
                    var maxLength = prop.GetAnnotations().FirstOrDefault(a => a.Name == "MaxLength");
                    if (maxLength != null && maxLength.Value != null)
                    {
                        var length = (int)maxLength.Value;
                        if (edmProp is LengthPropertyConfiguration sp)
                        {
                            sp.MaxLength = length;
                        }
                    }
                }catch (Exception e)
                {
                    throw new Exception("Failed to get edm model for property " + entityType.Name + "." + prop.Name, e);
                }
            }
        }
        /// <summary>
        /// Returns false for value types, for types IsSimpleType accepts, and for one-dimensional
        /// arrays whose element type IsSimpleType accepts. Every other class returns true,
        /// including multi-dimensional arrays, which never reach the element check.
        /// </summary>
        protected bool IsComplexType(Type type)
        {
            if (!type.IsClass)
            {
                return false;
            }
            if (type.IsSimpleType())
            {
                return false;
            }
            if(type.IsArray && type.GetArrayRank() == 1)
            {
                var elementType = type.GetElementType();
                if(elementType?.IsSimpleType() == true)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Uses the same naming rule as the endpoint pass, so sets added for navigation ends match
        /// those sets. Example: table "tbl_orders" exposed by property Orders with endpoint
        /// attribute "SalesOrders" yields "SalesOrders"; a type without a table property keeps
        /// "tbl_orders".
        /// </summary>
        protected string GetTableName(IEntityType entityType)
        {
            string name = entityType.GetTableName();
            if(!DbTables.TryGetValue(entityType.ClrType, out var value))
            {
                return name;
            }
            if(value == null)
            {
                return name;
            }

            name = value.Name;
            ODataEndpointAttribute a = value.GetCustomAttribute<ODataEndpointAttribute>();
            if (!string.IsNullOrWhiteSpace(a?.Name))
            {
                name = a.Name;
            }
            return name;
        }
        /// <summary>
        /// Each primary-key property becomes an EDM key. Every other EF key becomes an alternate
        /// key, with one path expression per property built from the CLR property name.
        /// </summary>
        protected void UpdateEntityKeys(EntityTypeConfiguration edmType, IEntityType entityType)
        {
            foreach (PropertyInfo? prop in entityType.GetKeys().Where(k => k.IsPrimaryKey()).SelectMany(k => k.Properties).Select(k => k.PropertyInfo))
            {
                _ = edmType.HasKey(prop);
            }

            foreach (IKey? key in entityType.GetKeys().Where(k => !k.IsPrimaryKey()))
            {
                _ = edmType.HasAlternateKeys(
                    k => k.HasKey(
                        p =>
                        {
                            key.Properties.Select(a => a.PropertyInfo?.Name).ForEach(n => p.HasName(new EdmPropertyPathExpression(n!)));
                            return p;
                        }));
            }
        }

        /// <summary>
        /// Handles each relationship once, from its dependent side. It adds the navigation pair
        /// with multiplicities, referential constraints, the partner link and the delete action, or
        /// strips the navigation properties when either end is hidden.
        /// </summary>
        protected void UpdateEntityNavigations(EntityTypeConfiguration edmType, IEntityType entityType)
        {
            foreach (INavigation navigation in entityType.GetNavigations())
            {
                try
                {
                    IEntityType principalEntity = navigation.ForeignKey.PrincipalEntityType;
                    INavigation? principalNavigation = navigation.ForeignKey.PrincipalToDependent;
                    IKey pkey = navigation.ForeignKey.PrincipalKey;

                    IEntityType? dependentEntity = navigation.IsOnDependent ? entityType : navigation.TargetEntityType;
                    INavigation? dependentNavigation = navigation.ForeignKey.DependentToPrincipal;
                    IReadOnlyList<IProperty> properties = navigation.ForeignKey.Properties;
                    // Principal-side navigations are ignored here. The same foreign key is handled
                    // when its dependent entity is processed.
                    if (!navigation.IsOnDependent || dependentEntity != entityType)
                    {
                        continue;
                    }
                    if (SkipNavigation(navigation) || SkipEntity(principalEntity) || SkipEntity(dependentEntity))
                    {
                        // Navigation properties stay hidden on whichever end is still visible, so
                        // no navigation in the model points at a hidden type or relationship.
                        if (!SkipEntity(principalEntity) && principalNavigation != null)
                        {
                            var type = Builder.AddEntityType(principalEntity.ClrType);
                            type.RemoveProperty(principalNavigation?.PropertyInfo);
                        }
                        if (!SkipEntity(dependentEntity))
                        {
                            var type = Builder.AddEntityType(dependentEntity.ClrType);
                            type.RemoveProperty(dependentNavigation?.PropertyInfo);
                        }
                        continue;
                    }

                    bool isUnique = navigation.ForeignKey.IsUnique;
                    bool isRequired = navigation.ForeignKey.IsRequired;

                    EntityTypeConfiguration fromEntity = Builder.AddEntityType(principalEntity.ClrType);
                    // Both ends get an entity set, which the navigation bindings need.
                    _ = Builder.AddEntitySet(GetTableName(principalEntity), fromEntity);

                    EntityTypeConfiguration toEntity = Builder.AddEntityType(dependentEntity.ClrType);
                    _ = Builder.AddEntitySet(GetTableName(dependentEntity), toEntity);

                    // Example: a required, non-unique Order.CustomerId gives Customer.Orders the
                    // multiplicity Many and Order.Customer the multiplicity One. An optional key
                    // would make it ZeroOrOne.
                    EdmMultiplicity fromMultiplicity = isRequired ? EdmMultiplicity.One : EdmMultiplicity.ZeroOrOne;
                    // Multiplicity of the dependent as seen from the principal: a unique foreign
                    // key gives ZeroOrOne, otherwise Many.
                    EdmMultiplicity toMultiplicity = isUnique ? EdmMultiplicity.ZeroOrOne : EdmMultiplicity.Many;

                    // One-directional relationships stop here, after both sets exist, because a
                    // navigation is only added when both sides have one.
                    if (dependentNavigation == null || principalNavigation == null)
                    {
                        continue;
                    }

                    NavigationPropertyConfiguration fromNav = fromEntity.AddNavigationProperty(principalNavigation.PropertyInfo, toMultiplicity);
                    NavigationPropertyConfiguration toNav = toEntity.AddNavigationProperty(dependentNavigation.PropertyInfo, fromMultiplicity);

                    // Constraints pair foreign-key property i with principal-key property i by
                    // index. Relationships where any foreign-key property is an enum get no
                    // referential constraint.
                    if (!properties.Any(k =>
                        {
                            var p = k.PropertyInfo;
                            if (p == null)
                            {
                                return false;
                            }
                            return p.PropertyType.UnwrapNullableType().IsEnum == true;
                        }))
                    {
                        for (int i = 0; i < properties.Count; i++)
                        {
                            _ = toNav.HasConstraint(properties[i].PropertyInfo, pkey.Properties[i].PropertyInfo);
                        }
                    }
                    // The Partner property is set by reflection, looked up as a public instance
                    // property, which links the two navigations as partners in the EDM.
                    toNav.GetType().GetProperty("Partner", BindingFlags.Instance | BindingFlags.Public).SetValue(toNav, fromNav);

                    // SetNull and any other behavior not listed keep the existing OnDeleteAction.
                    toNav.OnDeleteAction = navigation.ForeignKey.DeleteBehavior switch
                    {
                        DeleteBehavior.Cascade => EdmOnDeleteAction.Cascade,
                        DeleteBehavior.ClientCascade => EdmOnDeleteAction.Cascade,
                        DeleteBehavior.Restrict => EdmOnDeleteAction.None,
                        DeleteBehavior.NoAction => EdmOnDeleteAction.None,
                        DeleteBehavior.ClientNoAction => EdmOnDeleteAction.None,
                        _ => toNav.OnDeleteAction
                    };
                }catch (Exception e)
                {
                    // Wraps the failure with the entity and navigation names, so the navigation
                    // that broke model building can be found.
                    throw new Exception("Failed to get edm model for navigation " + entityType.Name + "." + navigation.Name, e);
                }
            }
        }
    }
}
