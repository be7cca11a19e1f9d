/*
 * Builds metadata for TEntity from an OData EDM model. The constructor finds the entity set whose
 * element type name equals EntityType.Name and takes the table name from that set.
 * CreateProperties keeps only EDM properties that also exist in AllProperties. The key and
 * navigation hooks then look names up in the Properties map, so they rely on the entries
 * CreateProperties added.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Platform.Metadata.Models;
using Microsoft.OData.Edm;

// ReSharper disable ArrangeConstructorOrDestructorBody
// ReSharper disable RedundantTypeDeclarationBody
// ReSharper disable RedundantNameQualifier

namespace Platform.Metadata.Edm
{
    public abstract class EdmMetadataEntity<TEntity> : MetadataEntity<TEntity> where TEntity : class, new()
    {
        protected internal readonly IEdmModel EdmModel;
        protected internal readonly IEdmEntitySet EdmEntitySet;
        protected internal readonly IEdmEntityType EdmEntityType;

        public EdmMetadataEntity(IEdmModel model)
        {
            EdmModel = model;
            // First throws if no set matches. Matching uses the simple type name only, so types
            // with the same name in different namespaces resolve to the first matching set.
            EdmEntitySet = EdmModel.EntityContainer.EntitySets().First(set => set.EntityType().Name == EntityType.Name);
            EdmEntityType = EdmEntitySet.EntityType();
            TableName = EdmEntitySet.Name;
        }

        protected override void CreateProperties(IMetadataService service)
        {
            foreach (var property in EdmEntityType.Properties())
            {
                // EDM properties with no CLR counterpart are skipped, so Properties holds only
                // names present on both sides.
                var metaProperty = AllProperties.FirstOrDefault(p => p.Name == property.Name);

                if (metaProperty is null)
                {
                    continue;
                }
                Properties[property.Name] = CreateProperty(metaProperty);
            }
        }

        protected override void InitializeKeyProperties()
        {
            // Keys keep the EDM declared-key order, and any key name skipped in CreateProperties
            // fails this lookup.
            KeyProperties = EdmEntityType.DeclaredKey.Select(e => Properties[e.Name]).ToArray();
        }

        protected override void InitializeNavigations()
        {
            foreach (var prop in EdmEntityType.NavigationProperties().Select(n => Properties[n.Name]))
            {
                // Each navigation entry must implement IMetadataPropertyBuilder, or this cast
                // throws InvalidCastException.
                var property = (IMetadataPropertyBuilder)prop;

                if (IsNavigationProperty(property, out var navigation))
                {
                    property.IsValueProperty = false;
                    property.IsForeignKeyNavigation = true;
                    property.Navigation = navigation;

                    // Every foreign-key column points at the same navigation and stops counting as
                    // a value property.
                    foreach (var foreignKey in navigation.ForeignKey)
                    {
                        ((IMetadataPropertyBuilder)foreignKey).IsForeignKeyProperty = true;
                        ((IMetadataPropertyBuilder)foreignKey).Navigation = navigation;
                        ((IMetadataPropertyBuilder)foreignKey).IsValueProperty = false;
                    }

                    if (navigation.PrimaryKeyNavigation is not null)
                    {
                        ((IMetadataPropertyBuilder)navigation.PrimaryKeyNavigation).IsPrimaryKeyNavigation = true;
                        ((IMetadataPropertyBuilder)navigation.PrimaryKeyNavigation).Navigation = navigation;
                        ((IMetadataPropertyBuilder)navigation.PrimaryKeyNavigation).IsValueProperty = false;
                    }
                }
            }
        }

        protected override bool IsNavigationProperty(IMetadataPropertyBuilder property, [MaybeNullWhen(false)] out MetadataNavigation navigation)
        {
            navigation = null;
            var edmProperty = EdmEntityType.NavigationProperties().FirstOrDefault(p => p.Name == property.PropertyName);
            
            if (edmProperty is null)
            {
                return false;
            }
            
            // Only the dependent end produces a navigation, and principal ends keep their default
            // flags.
            if (edmProperty.IsPrincipal())
            {
                return false;
            }

            // The Select is lazy, so a missing dependent name only throws at ToArray, after the
            // principal entity has been found.
            var foreignKey = edmProperty.Partner.DependentProperties().Select(p => Properties[p.Name]);
            var principalMetaEntity = MetadataService.GetMetadata().FirstOrDefault(e => e.EntityName == edmProperty.Partner.DeclaringEntityType().Name);
            
            if (principalMetaEntity is null)
            {
                return false;
            }
            
            // The principal entity's property named after the partner navigation becomes the
            // primary-key navigation argument.
            var primarKey = principalMetaEntity.Properties[edmProperty.Partner.Name];

            navigation = new MetadataNavigation(foreignKey.ToArray(), this, principalMetaEntity, (IMetadataProperty)property, primarKey, MetadataNavigation.PrimaryKey);
            
            return true;
        }

        protected override IMetadataProperty CreateProperty(PropertyInfo property)
        {
            // The generic property type is closed over TEntity and the CLR property type, and its
            // constructor receives this entity and the PropertyInfo.
            return (IMetadataProperty)Activator.CreateInstance(typeof(EdmMetadataProperty<,>).MakeGenericType(typeof(TEntity), property.PropertyType), this, property);
        }
    }
}
