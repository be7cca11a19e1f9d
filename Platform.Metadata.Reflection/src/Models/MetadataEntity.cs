using System.Linq.Expressions;
using System.Reflection;
using Platform.Metadata;

namespace Platform.Metadata.Models;

    /// <summary>
    /// Represents the metadata for an entity type, including its properties, keys, and navigations.
    /// This class builds metadata information based on the provided entity type and is used to enable schema
    /// introspection and manipulation at runtime.
    /// </summary>
    /// <typeparam name="TEntity">The type of the entity for which metadata is being built.</typeparam>
    public class MetadataEntity<TEntity> : MetadataEntityBase<TEntity> where TEntity : class, new()
    {
        /// <summary>
        /// Creates a metadata property for the specified PropertyInfo.
        /// </summary>
        /// <param name="property">The property to create metadata for.</param>
        /// <returns>The created metadata property.</returns>
        protected override IMetadataProperty CreateProperty(PropertyInfo property)
        {
            // MetadataProperty is closed over TEntity and the property's own type at runtime, so
            // every property, including value and nullable types, gets a strongly typed wrapper
            // built through its public (metadata, info) constructor.
            var result = (IMetadataProperty?)Activator.CreateInstance(typeof(MetadataProperty<,>).MakeGenericType(typeof(TEntity), property.PropertyType), new object[]{ this, property });
            if (result == null)
            {
                throw new Exception($"Failed to create metadata property for {EntityName}.{property.Name}");
            }

            return result;
        }

        /// <summary>
        /// Initializes the properties for the entity type, enumerating all the properties
        /// and creating a metadata property for each one, keyed by the property name.
        /// </summary>
        protected override void CreateProperties()
        {
            // Properties are keyed by name with the indexer, so a later property with the same
            // name overwrites the earlier entry instead of failing.
            foreach (var property in AllProperties)
            {
                Properties[property.Name] = CreateProperty(property);
            }
        }

        /// <summary>
        /// Determines the key properties for the entity type by evaluating each property
        /// with the key convention, orders them and marks them as primary key properties.
        /// </summary>
        protected override void CreateKeyProperties()
        {
            // Only a property named exactly "Id" gets order 0 and counts as a key. Key lookup goes
            // through Properties by name, so CreateProperties must have run first.
            KeyProperties = AllProperties.Select(p => new { order = IsKeyProperty(p), p })
                .Where(p => p.order >= 0)
                .OrderBy(p => p.order)
                .Select(p => Properties[p.p.Name])
                .ToArray();
            foreach (var property in KeyProperties)
            {
                ((IMetadataPropertyBuilder)property).IsPrimaryKeyProperty = true;
            }
        }

        /// <summary>
        /// Builds navigation properties for the entity type by identifying and processing
        /// properties that represent relationships to other entities. The method uses
        /// reflection to detect navigation properties based on their characteristics and 
        /// integrates them into the metadata system, enabling relationship management.
        /// </summary>
        protected override void CreateNavigations()
        {
            // Distinct drops repeated navigation instances, and the registry is keyed by
            // navigation name, so a later navigation with the same name replaces the earlier one.
            foreach (var navigation in Properties.Values.Select(p => IsNavigationProperty((IMetadataPropertyBuilder)p, out var n) ? n : null)
                         .WhereNotNull()
                         .Distinct())
            {
                MetadataService.Navigations[navigation.Name] = navigation;
            }
        }

        private bool IsNavigationProperty(IMetadataPropertyBuilder property, out MetadataNavigation? navigation)
        {
            navigation = null;
            // Only reference-typed properties can point at another entity, and the target type
            // must already have metadata registered in MetadataService.
            if (!property.PropertyType.IsClass)
            {
                return false;
            }

            if (!MetadataService.TryGetMetadata(property.PropertyType, out var metadata))
            {
                return false;
            }

            var navigationKeys = new List<IMetadataProperty>();
            // Find the corresponding key properties on this metadata for the keys on the target metadata
            foreach (var key in metadata.KeyProperties)
            {
                // A foreign key is found by the naming convention target entity name plus key
                // name. For example, target "Order" with key "Id" needs a property "OrderId" on
                // this entity.
                if (Properties.TryGetValue($"{metadata.EntityName}{key.PropertyName}", out var thisKey))
                {
                    navigationKeys.Add(thisKey);
                }
            }

            // Validate that all key properties were found on both entities
            if (navigationKeys.Count != metadata.KeyProperties.Length)
            {
                return false;
            }

            // The target must expose exactly one single-argument generic enumerable of this entity
            // type as the inverse collection. With none, or with two, no navigation is inferred.
            var backwardsProperties =
                metadata.Properties.Values.Where(property =>
                {
                    if (!property.PropertyType.IsClass && !property.PropertyType.IsInterface)
                    {
                        return false;
                    }
                    if (!property.PropertyType.IsConstructedGenericType)
                    {
                        return false;
                    }
                    if (property.PropertyType.GenericTypeArguments.Length != 1)
                    {
                        return false;
                    }
                    if (!property.PropertyType.IsAssignableTo(typeof(System.Collections.IEnumerable)))
                    {
                        return false;
                    }
                    var target = property.PropertyType.GenericTypeArguments[0];
                    if (target != EntityType)
                    {
                        return false;
                    }
                    return true;
                });
            if (backwardsProperties.Count() != 1)
            {
                return false;
            }

            // Over an empty key list All returns true, so a target with no keys would count as
            // required, unique and primary.
            var isRequired = navigationKeys.All(k => k.IsRequiredProperty);
            var isUnique = navigationKeys.All(k => k.IsUniqueProperty);
            var isPrimary = navigationKeys.All(k => k.IsPrimaryKeyProperty);

            MetadataNavigationCascadeAction cascadeAction = 0;
            MetadataNavigationCascadeAction nullAction = 0;
            MetadataNavigationMultiplicity multiplicity = 0;
            // Optional keys set the dependent to null on delete. Required keys that are not
            // primary cascade. Required primary keys get neither flag.
            if (!isRequired)
            {
                cascadeAction |= MetadataNavigationCascadeAction.SetNull;
            }
            else if (!isPrimary)
            {
                cascadeAction |= MetadataNavigationCascadeAction.Cascade;
            }
            if (isRequired)
            {
                multiplicity |= MetadataNavigationMultiplicity.Required;
            }
            if (isUnique)
            {
                multiplicity |= MetadataNavigationMultiplicity.Unique;
            }
            // A foreign key that is also this entity's primary key means a one-to-one
            // relationship, so multiplicity is forced to UniqueRequired whatever the flags above
            // produced.
            if (isPrimary)
            {
                multiplicity = MetadataNavigationMultiplicity.UniqueRequired;
            }


            // The name joins target table, this table and the key names. For example, Orders,
            // Lines and OrderId give "Orders_Lines_OrderId".
            navigation = new MetadataNavigation($"{metadata.TableName}_{TableName}_{string.Join("_", navigationKeys.Select(f => f.PropertyName))}", navigationKeys.ToArray(), metadata.KeyProperties.ToArray(), this, metadata, (IMetadataProperty)property, backwardsProperties.First(), nullAction, cascadeAction, multiplicity);

            return true;
        }

        /// <summary>
        /// The returned value is a sort position for composite keys, and -1 means the property is
        /// not a key.
        /// </summary>
        private int IsKeyProperty(PropertyInfo info) 
        {
            if (info.Name == "Id")
            {
                return 0;
            }
            return -1;
        }
    }
