/*
 * Builds entity metadata from an OData EDM model for a CLR entity type. The constructor picks the
 * entity set whose entity type name matches the CLR type, and records the set, its entity type and
 * the set name as the table name. The overrides then fill Properties only with EDM properties that
 * have a same-named CLR property, attach each one's EDM property, take the keys from the declared
 * key, and flag navigation, foreign-key and principal-key properties. The key and navigation steps
 * look up Properties by name, so they need CreateProperties to have run first.
 */
namespace Platform.Metadata.Edm;

using Microsoft.OData.Edm;
using Platform.Metadata.Models;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

public abstract class EdmMetadataEntityBase<TEntity> : MetadataEntityBase<TEntity>
    where TEntity : class, new()
{
    protected readonly IEdmModel EdmModel;
    protected readonly IEdmEntitySet EdmEntitySet;
    protected readonly IEdmEntityType EdmEntityType;

    public EdmMetadataEntityBase(IEdmModel model) : base()
    {
        EdmModel = model;
        // Sets are matched on the simple type name only. First throws InvalidOperationException
        // when no set matches.
        EdmEntitySet = EdmModel.EntityContainer.EntitySets().First(set => set.EntityType().Name == EntityType.Name);
        EdmEntityType = EdmEntitySet.EntityType();
        TableName = EdmEntitySet.Name;
    }

    protected override void CreateProperties(IMetadataService service)
    {
        foreach (var property in EdmEntityType.Properties())
        {
            // EDM properties with no same-named CLR property are skipped.
            var type = AllProperties.FirstOrDefault(p => p.Name == property.Name);
            if (type == null)
            {
                continue;
            }
            Properties[property.Name] = CreateProperty(type);
        }
    }

    protected override void InitializeProperties()
    {
        foreach (var property in Properties.Values)
        {
            // This cast holds because CreateProperty below always builds an EdmMetadataProperty.
            var edmProp = (EdmMetadataProperty<TEntity>)property;
            edmProp.EdmProperty = EdmEntityType.FindProperty(edmProp.Name);
        }
    }

    protected override void InitializeKeyProperties()
    {
        // Keys keep the order of the EDM declared key.
        KeyProperties = EdmEntityType.DeclaredKey.Select(e => Properties[e.Name]).ToArray();
    }

    protected override void InitializeNavigations()
    {
        var properties = EdmEntityType.NavigationProperties().Select(n => Properties[n.Name]);
        foreach (var property in properties)
        {
            var edmProperty = (EdmMetadataProperty<TEntity>)property;
            // Navigations that yield no MetadataNavigation keep their existing flags.
            if (IsNavigationProperty(edmProperty, out var navigation))
            {
                edmProperty.IsValueProperty = false;
                edmProperty.IsForeignKeyNavigation = true;
                edmProperty.Navigation = navigation;
                // The foreign-key and principal-key properties are cleared as value properties
                // too, so they all point back at the same navigation.
                foreach(var fkProp in navigation.ForeignKey.Cast<MetadataProperty<TEntity>>())
                {
                    fkProp.IsForeignKeyProperty = true;
                    fkProp.Navigation = navigation;
                    fkProp.IsValueProperty = false;
                }
                if(navigation.PrimaryKeyNavigation != null)
                {
                    var p = (MetadataProperty<TEntity>)navigation.PrimaryKeyNavigation;
                    p.IsPrimaryKeyNavigation = true;
                    p.Navigation = navigation;
                    p.IsValueProperty = false;
                }
            }
        }
    }

    protected override bool IsNavigationProperty(IMetadataProperty property, [MaybeNullWhen(false)] out MetadataNavigation navigation)
    {
        navigation = null;

        var edmProperty = EdmEntityType.NavigationProperties().FirstOrDefault(p => p.Name == property.Name);
        if (edmProperty == null)
        {
            return false;
        }

        // Principal-side navigations build no navigation here.
        if (edmProperty.IsPrincipal())
        {
            return false;
        }

        var dependentProperties = edmProperty.Partner.DependentProperties().Select(p => Properties[p.Name]);
        // The partner entity is found by its name among all metadata from the service. If none
        // matches, this is not treated as a navigation.
        var partnerEntity = MetadataService.GetMetadata().FirstOrDefault(e => e.Name == edmProperty.Partner.DeclaringEntityType().Name);
        if (partnerEntity == null)
        {
            return false;
        }
        // The partner entity's property that has the same name as the partner navigation becomes
        // the primary-key side.
        var primaryKey = partnerEntity.Properties[edmProperty.Partner.Name];
        navigation = new MetadataNavigation(dependentProperties.ToArray(), partnerEntity, property, primaryKey, 2);
        return true;
    }

    protected override IMetadataProperty CreateProperty(PropertyInfo property)
    {
        return new EdmMetadataProperty<TEntity>(this, property);
    }
}
