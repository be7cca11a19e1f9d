/*
 * Builds entity metadata for TEntity from the OData EDM entity set whose entity type name matches
 * the CLR type name. The constructor binds the set and type and takes TableName and EntityName
 * from them. The overrides then derive properties, keys and navigations from that EDM type.
 * Properties must be filled before keys and navigations, because both index Properties by EDM
 * name. Navigations also need the principal entity to be registered in MetadataService already.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.OData.Edm;
using Platform.Metadata.Models;

namespace Platform.Metadata.Edm.Models;

public class EdmMetadataEntity<TEntity> : MetadataEntityBase<TEntity> where TEntity : class, new()
{
    protected internal readonly IEdmModel EdmModel;
    protected internal readonly IEdmEntitySet EdmEntitySet;
    protected internal readonly IEdmEntityType EdmEntityType;

    public EdmMetadataEntity(IEdmModel model)
    {
        EdmModel = model;
        // Matching uses the short type name only, so namespaces are ignored. First throws if no
        // entity set matches.
        EdmEntitySet = EdmModel.EntityContainer.EntitySets().First(set => set.EntityType().Name == EntityType.Name);
        EdmEntityType = EdmEntitySet.EntityType();
        TableName = EdmEntitySet.Name;
        EntityName = EdmEntitySet.EntityType().Name;
    }

    protected override void CreateProperties()
    {
        foreach (IEdmProperty? property in EdmEntityType.Properties())
        {
            // An EDM property gets metadata only when a CLR property has exactly the same name;
            // EDM-only properties are left out.
            PropertyInfo? info = AllProperties.FirstOrDefault(p => p.Name == property.Name);
            if (info == null)
            {
                continue;
            }

            Properties[property.Name] = CreateProperty(info);
        }
    }

    protected override void CreateKeyProperties()
    {
        KeyProperties = EdmEntityType.DeclaredKey
            .Select(e => Properties[e.Name])
            .ToArray();

        // Key flags are set through the builder interface because IMetadataProperty does not
        // expose a setter here.
        foreach (IMetadataProperty? key in KeyProperties)
        {
            ((IMetadataPropertyBuilder)key).IsPrimaryKeyProperty = true;
        }
    }

    protected override void CreateNavigations()
    {
        IEnumerable<IMetadataPropertyBuilder> properties = EdmEntityType
            .NavigationProperties()
            .Select(n => (IMetadataPropertyBuilder)Properties[n.Name]);

        foreach (IMetadataPropertyBuilder? property in properties)
        {
            // Only navigations with a referential constraint yield a MetadataNavigation, and a
            // repeated name replaces the earlier entry.
            if (IsNavigationProperty(property, out MetadataNavigation? navigation))
            {
                MetadataService.Navigations[navigation.Name] = navigation;
            }
        }
    }

    private bool IsNavigationProperty(
        IMetadataPropertyBuilder property,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)]
        out MetadataNavigation navigation
    )
    {
        navigation = null;
        IEdmNavigationProperty? nav = EdmEntityType.NavigationProperties().FirstOrDefault(p => p.Name == property.PropertyName);
        if (nav == null)
        {
            return false;
        }

        // A navigation without a referential constraint carries no foreign-key pairs, so it is not
        // registered from this side.
        if (nav.ReferentialConstraint is not { } constraint)
        {
            return false;
        }

        // The principal is found by matching EntityName against the name of the type that declares
        // the first principal property.
        IMetadataEntity? principalEntity = MetadataService
            .GetMetadata()
            .FirstOrDefault(e => e.EntityName == ((IEdmNamedElement)constraint.PropertyPairs.First().PrincipalProperty.DeclaringType).Name);

        if (principalEntity == null)
        {
            return false;
        }

        // Both selections are lazy. They are evaluated by the All checks and again by ToArray
        // below.
        IEnumerable<IMetadataProperty> properties =
            constraint.PropertyPairs.Select(p => Properties[p.DependentProperty.Name]);

        IEnumerable<IMetadataProperty> principalProperties =
            constraint.PropertyPairs.Select(
                p =>
                {
                    return principalEntity.Properties[p.PrincipalProperty.Name];
                });

        IMetadataProperty? reverseProperty = nav.Partner?.Name == null
            ? null
            : principalEntity.Properties[nav.Partner.Name];

        bool isRequired = properties.All(k => k.IsRequiredProperty);

        bool isUnique = properties.All(k => k.IsUniqueProperty);
        bool isPrimaryKey = properties.All(k => k.IsPrimaryKeyProperty);

        MetadataNavigationCascadeAction cascadeAction = MetadataNavigationCascadeAction.None;
        MetadataNavigationMultiplicity multiplicity = MetadataNavigationMultiplicity.None;

        // Not required gives SetNull. Required but not key gives Cascade. Required and key leaves
        // None.
        if (!isRequired)
        {
            cascadeAction |= MetadataNavigationCascadeAction.SetNull;
        }
        else if (!isPrimaryKey)
        {
            cascadeAction |= MetadataNavigationCascadeAction.Cascade;
        }

        // Flags combine, for example required and unique non-key gives One|Many. Being a primary
        // key overrides both to OneOrMany.
        if (isRequired)
        {
            multiplicity |= MetadataNavigationMultiplicity.One;
        }

        if (isUnique)
        {
            multiplicity |= MetadataNavigationMultiplicity.Many;
        }

        if (isPrimaryKey)
        {
            multiplicity = MetadataNavigationMultiplicity.OneOrMany;
        }

        // For example, principal table Customers, dependent table Orders and column CustomerId
        // give "Customers_Orders_CustomerId".
        string name = $"{principalEntity.TableName}_{TableName}_{string.Join(
            "_", constraint.PropertyPairs.Select(f => f.DependentProperty.Name)
        )}";

        navigation = new MetadataNavigation(
            name,
            properties.ToArray(),
            principalProperties.ToArray(),
            this,
            principalEntity,
            (IMetadataProperty)property,
            reverseProperty,
            MetadataNavigationCascadeAction.Cascade,
            cascadeAction,
            multiplicity
        );

        return true;
    }

    protected override IMetadataProperty CreateProperty(PropertyInfo property)
    {
        // Closing the generic type over the property's own CLR type lets Activator call the public
        // (entity, PropertyInfo) constructor, which also looks up the matching EDM property.
        Type type = typeof(EdmMetadataProperty<,>).MakeGenericType(typeof(TEntity), property.PropertyType);

        return (IMetadataProperty)Activator.CreateInstance(type, this, property)!;
    }
}
