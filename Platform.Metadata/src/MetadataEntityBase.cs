/*
 * Holds the reflected metadata for one entity class and moves data between entity instances and
 * composite keys. The constructor reads the type's name and public properties. The owning service
 * then calls RunFactories repeatedly; each call runs one stage: store the service, create
 * properties, create key properties, then create navigations. Build afterwards sets the role flags
 * on each property. GetKey and SetKey move values by position between an entity and a list of
 * property metadata, and the explicit interface members route primary, foreign and principal keys
 * through them. The principal collection helpers read, create and edit the collection that a
 * principal entity holds of this entity type.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Platform.DependencyInjection;
using Platform.Metadata.Models;

using PluralizeService.Core;

namespace Platform.Metadata;

/// <summary>
///     Provides the metadata for an entity in the data source.
/// </summary>
[ServiceAlias<IMetadataEntity>]
public abstract class MetadataEntityBase<TEntity> : IMetadataEntity, IMetadataEntityBuilder 
    where TEntity : class, new()
{
    /// <summary>
    /// Assigned at stage 0 of RunFactories and read by InitializeNavigations, so Build must run
    /// after the factories.
    /// </summary>
    protected IMetadataService      MetadataService;
    protected readonly PropertyInfo[] AllProperties;

    /// <summary>
    /// Counts completed factory stages from 0 to 4; RunFactories advances it by one per call and
    /// reports done from 4 onward.
    /// </summary>
    private int      FactoryState;
    /// <summary>
    ///     Provides a dictionary of the properties available to the entity.
    /// </summary>
    public Dictionary<string, IMetadataProperty> Properties { get; } = new();

    /// <summary>
    ///     Provides a dictionary of the navigation properties that describe a foreign key structure.
    /// </summary>
    public MetadataNavigation[] Navigations { get; set; } = Array.Empty<MetadataNavigation>();
    

    public MetadataEntityBase()
    {
        EntityName = EntityType.Name;
        // The table name is the pluralized type name, while EntityName keeps the type name
        // unchanged.
        TableName  = PluralizationProvider.Pluralize(EntityType.Name);
        AllProperties = EntityType.GetProperties().ToArray();
    }

    /// <inheritdoc />
    public Type EntityType => typeof( TEntity );

    /// <inheritdoc />
    public string TableName { get; set; }

    /// <inheritdoc />
    public string EntityName { get; set; }

    /// <inheritdoc />
    public IMetadataProperty[] KeyProperties { get; set; } = null!;

    protected abstract void CreateProperties();

    /// <summary>
    /// Must assign KeyProperties, because InitializeKeyProperties and the primary key accessors
    /// iterate it without checking for null.
    /// </summary>
    protected abstract void CreateKeyProperties();

    protected abstract void CreateNavigations();

    protected abstract IMetadataProperty CreateProperty(PropertyInfo property);

    /// <summary>
    /// Runs one stage per call and returns false, so the caller keeps looping. The service calls
    /// every entity once per round. As a result, all entities have their properties before any
    /// creates keys, and all have keys before any creates navigations, so navigation code can look
    /// up other entities' properties and KeyProperties. The fifth and later calls return true.
    /// </summary>
    public virtual bool RunFactories( IMetadataService service )
    {
        switch (FactoryState)
        {
            case 0:
               MetadataService = service;
               ++FactoryState;
               return false;
            case 1:
                CreateProperties();
                ++FactoryState;
                return false;
            case 2:
                CreateKeyProperties();
                ++FactoryState;
                return false;
            case 3:
                CreateNavigations();
                ++FactoryState;
                return false;
            default:
                return true;
        }
    }

    /// <inheritdoc />
    public virtual IMetadataEntity Build()
    {
        // The order matters: InitializeProperties marks every property as a value property, and
        // InitializeNavigations then clears that flag on foreign key and navigation properties.
        // Reversing the two would leave those properties flagged as plain values.
        InitializeProperties();
        InitializeKeyProperties();
        InitializeNavigations();
        return this;
    }

    protected virtual void InitializeProperties()
    {

        foreach (var property in Properties.Values)
        {
            ((IMetadataPropertyBuilder)property).IsValueProperty = true;
        }
    }

    protected virtual void InitializeKeyProperties()
    {
        foreach (var property in KeyProperties)
        {
            ((IMetadataPropertyBuilder)property).IsPrimaryKeyProperty = true;
        }
    }

    protected virtual void InitializeNavigations()
    {
        // Picks the navigations in the service's shared registry where this entity is either side;
        // a self-referencing navigation matches both sides and runs both branches below.
        Navigations = MetadataService.Navigations.Values.Where( n => n.ForeignEntity == this || n.PrincipalEntity == this ).ToArray();
        foreach (var navigation in Navigations)
        {
            if (navigation.ForeignEntity == this)
            {
                if ( navigation.ForeignKeyNavigation is not null )
                {
                    ((IMetadataPropertyBuilder)navigation.ForeignKeyNavigation).IsValueProperty = false;
                    ((IMetadataPropertyBuilder)navigation.ForeignKeyNavigation).IsForeignKeyNavigation = true;
                    ((IMetadataPropertyBuilder)navigation.ForeignKeyNavigation).Navigation = navigation;
                }

                // When a property takes part in several navigations, its Navigation ends up
                // pointing at the last one processed.
                foreach (var property in navigation.ForeignKey)
                {
                    ((IMetadataPropertyBuilder)property).IsValueProperty = false;
                    ((IMetadataPropertyBuilder)property).IsForeignKeyProperty = true;
                    ((IMetadataPropertyBuilder)property).Navigation = navigation;
                }
            }

            if (navigation.PrincipalEntity == this)
            {
                if ( navigation.PrincipalKeyNavigation is not null )
                {
                    ((IMetadataPropertyBuilder)navigation.PrincipalKeyNavigation).IsValueProperty = false;
                    ((IMetadataPropertyBuilder)navigation.PrincipalKeyNavigation).IsPrincipalKeyNavigation = true;
                    ((IMetadataPropertyBuilder)navigation.PrincipalKeyNavigation).Navigation = navigation;
                }

                // Principal key properties keep IsValueProperty, unlike foreign key properties,
                // which have it cleared above.
                foreach (var property in navigation.PrincipalKey)
                {
                    ((IMetadataPropertyBuilder)property).IsPrincapleKeyProperty = true;
                    ((IMetadataPropertyBuilder)property).Navigation = navigation;
                }
            }
        }
    }

    /// <inheritdoc />
    public EntityKey GetKey( TEntity? entity, IMetadataProperty[] properties )
    {
        // A null entity yields a key of nulls with one slot per property, not an empty key; for
        // example, two key properties give [null, null].
        if ( entity == null )
        {
            return new EntityKey(new object[properties.Length]);
        }

        return new EntityKey(properties.Select(p => p.GetValue(entity)));
    }

    /// <inheritdoc />
    public void SetKey( TEntity? entity, IMetadataProperty[] properties, EntityKey key )
    {
        int i;
        // Values are matched by position. Surplus key values are ignored, and properties beyond
        // the key's length fall through to the second loop. Example: key [7] with two properties
        // sets the first property to 7 and the second to its sentinel.
        for (i = 0; i < Math.Min(key.Values.Length, properties.Length); i++)
        {
            properties[i].SetValue(entity!, key[i]);
        }
        for (; i < properties.Length; i++)
        {
            // This overload writes the property's Sentinel, which is default(TProperty) unless
            // changed, so an empty key resets every property.
            properties[i].SetValue(entity!);
        }
    }

    EntityKey IMetadataEntity.GetPrimaryKey( object entity ) => GetKey( ( TEntity )entity, KeyProperties );

    void IMetadataEntity.SetPrimaryKey( object entity, EntityKey key ) => SetKey( ( TEntity )entity, KeyProperties, key );

    EntityKey IMetadataEntity.GetForeignKey( MetadataNavigation navigation, object entity ) => GetKey( ( TEntity )entity, navigation.ForeignKey );

    /// <summary>
    /// A null key becomes an empty key, which SetKey turns into resetting every foreign key
    /// property to its sentinel.
    /// </summary>
    void IMetadataEntity.SetForeignKey( MetadataNavigation navigation, object entity, EntityKey key ) => SetKey( ( TEntity )entity, navigation.ForeignKey, key ?? new EntityKey( Array.Empty<object>() ) );

    EntityKey IMetadataEntity.GetPrincipalKey( MetadataNavigation navigation, object entity ) => GetKey( ( TEntity )entity, navigation.PrincipalKey );

    void IMetadataEntity.SetPrincipalKey( MetadataNavigation navigation, object entity, EntityKey key ) => SetKey( ( TEntity )entity, navigation.PrincipalKey, key ?? new EntityKey( Array.Empty<object>() ) );

    IEnumerable IMetadataEntity.GetPrincipalCollection( MetadataNavigation navigation, object primaryEntity ) => GetPrincipalCollection( navigation, primaryEntity );

    void IMetadataEntity.AddToPrincipalCollection( MetadataNavigation navigation, object primaryEntity, object foreignEntity ) => AddToPrincipalColletion( navigation, primaryEntity, ( TEntity )foreignEntity );

    void IMetadataEntity.RemoveFromPrincipalCollection( MetadataNavigation navigation, object primaryEntity, object foreignEntity ) => RemoveFromPrincipalCollection( navigation, primaryEntity, ( TEntity )foreignEntity );
    
    /// <summary>
    /// The collection lives on the principal entity but holds this entity type, so only the foreign
    /// side's metadata can serve it. The result is never null: a missing value, or one that is not
    /// an ICollection&lt;TEntity&gt;, is replaced by a new HashSet that is written back onto the
    /// principal.
    /// </summary>
    public ICollection<TEntity>? GetPrincipalCollection( MetadataNavigation navigation, object primaryEntity )
    {
        if ( navigation.PrincipalKeyNavigation == null )
        {
            throw new Exception( $"Primary collection is not available on {navigation.PrincipalEntity}" );
        }

        if ( navigation.ForeignEntity != this )
        {
            throw new Exception( $"Primary collection on {navigation.PrincipalEntity} can only be requested from foreign key entity {navigation.ForeignEntity} metadata" );
        }

        var items = navigation.PrincipalKeyNavigation.GetValue( primaryEntity ) as ICollection<TEntity>;
        if ( items is null )
        {
            var created = new HashSet<TEntity>();
            items = created;
            navigation.PrincipalKeyNavigation.SetValue( primaryEntity, created );
        }
        return items;
    }

    public void AddToPrincipalColletion( MetadataNavigation navigation, object primaryEntity, TEntity foreignEntity )
    {
        var collection = GetPrincipalCollection( navigation, primaryEntity );
        // The Contains check keeps a collection that is not a set from receiving the same entity
        // twice.
        if ( collection is not null && !collection.Contains( foreignEntity ) )
        {
            collection.Add( foreignEntity );
        }
    }

    public void RemoveFromPrincipalCollection( MetadataNavigation navigation, object primaryEntity, TEntity foreignEntity )
    {
        var collection = GetPrincipalCollection( navigation, primaryEntity );
        if ( collection is not null && collection.Contains( foreignEntity ) )
        {
            collection.Remove( foreignEntity );
        }
    }

    /// <summary>
    /// The origins are not used here; this virtual method returns a plain new instance.
    /// </summary>
    public virtual TEntity CreateEntity( params EntityOrigin[] origins ) => new();

    object IMetadataEntity.CreateEntity( EntityOrigin[] origins ) => CreateEntity( origins );

    public void Copy( object source, object target )
    {

        // Copies each value through the metadata getters and setters, so reference-type values are
        // shared between source and target, not cloned.
        foreach (var property in Properties.Values)
        {

            property.SetValue(target, property.GetValue(source));
        }
    }
}
