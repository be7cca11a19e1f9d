using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

using Platform.Linq;
using Platform.Metadata.Models;

namespace Platform.Metadata;

/// <summary>
/// Describes one property of TEntity. The get and set accessors are compiled once from expressions,
/// so no reflection is needed on each access.
/// </summary>
public class MetadataPropertyBase<TEntity, TProperty> : IMetadataProperty, IMetadataPropertyBuilder
    where TEntity : class, new()
{
    protected readonly Func<TEntity, TProperty> Getter;
    protected readonly Func<TEntity, TProperty, TProperty> Setter;
    public MetadataPropertyBase( MetadataEntityBase<TEntity> metadata, PropertyInfo info )
    {
        Entity       = metadata;
        PropertyInfo = info;
        PropertyName = info.Name;
        PropertyType = info.PropertyType;
        Type = GetPropertyType(PropertyType);
        // The sentinel is the value written when a key is cleared. By default it is 0 for int and
        // null for reference types.
        Sentinel = default(TProperty);

        var parameterValue = Expression.Parameter( typeof( TProperty ), "value" );
        var parameterEntity = Expression.Parameter( typeof( TEntity ), "entity" );
        var property = Expression.Property( parameterEntity, info );
        var getter = Expression.Lambda( property, parameterEntity );
        // The compiled assignment returns the assigned value, which is why Setter is a Func and
        // not an Action.
        var setter = info.CanWrite ? Expression.Lambda( Expression.Assign( property, parameterValue ), parameterEntity, parameterValue ) : null;
        Getter = ( Func<TEntity, TProperty> )getter.Compile();
        Setter = setter != null ? ( Func<TEntity, TProperty, TProperty> )setter.Compile() : null!;

        IsValueProperty = true;
        IsReadOnlyProperty = !PropertyInfo.CanWrite;
        // Only non-nullable value types are required: int is required, while int? and string are
        // not.
        IsRequiredProperty = PropertyInfo.PropertyType.IsValueType && !PropertyInfo.PropertyType.IsNullableValueType();
        Label              = PropertyInfo.Name;
    }

    /// <summary>
    /// No accessors are compiled for this kind of property, and it is always read only.
    /// </summary>
    protected MetadataPropertyBase( MetadataEntityBase<TEntity> entity, string name, Type type )
    {
        Entity = entity;
        Getter = null!;
        Setter = null!;
        PropertyName = name;
        PropertyType = type;
        Type = GetPropertyType(PropertyType);
        IsVirtualProperty = true;
        IsReadOnlyProperty = true;
        Label = name;
    }

    IMetadataEntity IMetadataProperty.EntityMetadata => Entity;
    IMetadataEntity IMetadataPropertyBuilder.Entity => Entity;

    public MetadataEntityBase<TEntity> Entity { get; }

    public string PropertyName     { get; set; }
    public Type   PropertyType     { get; set; }
    public PropertyInfo PropertyInfo { get; set; }
    public MetadataPropertyType Type { get; set; }
    public TProperty Sentinel { get; set; }
    object IMetadataProperty.Sentinal => Sentinel;
    object IMetadataPropertyBuilder.Sentinal
    {
        get => Sentinel;
        set => Sentinel = ( TProperty )value;
    }

    public MetadataNavigation? Navigation { get; set; }

    /// <summary>
    ///     Property is a virutal property that has not data store 
    ///     this may required additional navigation hints.
    /// </summary>
    public bool IsVirtualProperty               { get; set; }
    /// <summary>
    ///     Property is a simple data value, it has no implicit or explicit
    ///     ralationship to other properties
    /// </summary>
    public bool IsValueProperty                 { get; set; }
    /// <summary>
    ///     Property is wholly or partly participating in a primary key.
    /// </summary>
    public bool IsPrimaryKeyProperty            { get; set; }
    /// <summary>
    ///     Property is wholly or partly participating in a principle key
    ///     or has a primary navigation representing the pricinple key.
    /// </summary>
    public bool IsPrincapleKeyProperty          { get; set; }
    /// <summary>
    ///     Property is used for direct or indiret access to the
    ///     principle (or foreign key directed) collection or primary
    ///     foreign key directed collection of items.
    /// </summary>
    public bool IsPrincipalKeyNavigation          { get; set; }
    /// <summary>
    ///     Property is a simple value that is the foreign key
    /// </summary>
    public bool IsForeignKeyProperty            { get; set; }
    /// <summary>
    ///     Property is used to set or access the underlying foreign key
    ///     represented by another property.
    /// </summary>
    public bool IsForeignKeyNavigation            { get; set; }
    /// <summary>
    ///     Property should be presented as read only.
    /// </summary>
    public bool IsReadOnlyProperty              { get; set; }
    /// <summary>
    ///     Property is required.
    /// </summary>
    public bool IsRequiredProperty              { get; set; }
    public bool IsUniqueProperty                { get; set; }
    public bool IsDefaultSearchProperty         { get; set; }
    public bool IsTextProperty                  { get; set; }
    public bool IsNumericProperty               { get; set; }
    public bool IsDateTimeProperty              { get; set; }

    /// <summary>
    ///     Gets or sets a friendly label for the property value.
    /// </summary>
    public virtual string? Label { get; set; }
    /// <summary>
    ///     Gets or sets the watermark
    /// </summary>
    public virtual string? Watermark { get; set; }
    /// <summary>
    ///     for properties of a well defined type, provides the string representation format that should be used.
    /// </summary>
    public virtual string? FormatString { get; set; }

    // Get\Set
    public virtual TProperty GetValue( TEntity entity ) => Getter( entity );
    public virtual string? GetText( TEntity entity ) => Getter( entity )?.ToString();
    /// <summary>
    ///     Same as setting the property value on the entity, however it is done through
    ///     the metadata accessors allowing entity branching logic, etc.
    /// </summary>
    /// <param name="entity">the entity in which to set the property</param>
    /// <param name="value">the value to which the property shoudl be set</param>
    public virtual void SetValue( TEntity entity, TProperty value ) => Setter( entity, value );
    /// <summary>
    ///     Sets the value from its text representation; the base implementation does not support this.
    /// </summary>
    /// <param name="entity">the entity in which to set the property</param>
    /// <param name="value">the text representation of the value.</param>
    public virtual void SetText( TEntity entity, string value ) => throw new NotImplementedException();

    // the IMetadataProperty versions
    object? IMetadataProperty.GetValue( object entity ) => GetValue( ( TEntity )entity );
    string? IMetadataProperty.GetText( object entity ) => GetText( ( TEntity )entity );
    void IMetadataProperty.SetText( object entity, string text ) => SetText( ( TEntity )entity, text );
    /// <summary>
    /// The value must be of type TProperty.
    /// </summary>
    void IMetadataProperty.SetValue( object entity, object? value ) => SetValue( ( TEntity )entity, ( TProperty )value! );
    /// <summary>
    /// Writes the sentinel; SetKey uses this to clear the parts of a key.
    /// </summary>
    void IMetadataProperty.SetValue( object entity ) => SetValue( ( TEntity )entity, Sentinel );

    /// <summary>
    /// The nullable wrapper is removed first, so int? is classed the same as int.
    /// </summary>
    protected virtual MetadataPropertyType GetPropertyType( Type type )
    {
        // remove the nuallable type component.
        var underlying = Nullable.GetUnderlyingType(type);
        if(underlying != null)
        {
            type = underlying;
        }

        if ( type == typeof( string ) )
        {
            return MetadataPropertyType.Text;
        }

        // Enums are checked before numbers, so an enum becomes Choice.
        if ( type.IsEnum )
        {
            return MetadataPropertyType.Choice;
        }

        if ( type == typeof( decimal ) || type == typeof( decimal? ) ||
             type == typeof( double )  || type == typeof( double? ) ||
             type == typeof( float )   || type == typeof( float? ) ||
             type == typeof( long )    || type == typeof( long? ) ||
             type == typeof( int )     || type == typeof( int? ) ||
             type == typeof( short )   || type == typeof( short? ) )
        {
            return MetadataPropertyType.Number;
        }

        if ( type == typeof( DateTimeOffset ) || type == typeof( DateTimeOffset? ) ||
             type == typeof( DateTime )       || type == typeof( DateTime? ) )
        {
            return MetadataPropertyType.DateTime;
        }


        // Types such as bool or Guid end up here.
        return MetadataPropertyType.Other;
    }

    object? IMetadataProperty.GetValue( object entity, IMetadataProperty? destination, EntityOrigin[]? origin ) => GetValue( ( TEntity )entity, destination, origin );

    public virtual object? GetValue( TEntity entity, IMetadataProperty? destination = null, EntityOrigin[]? origin = null ) => GetValue( entity );

    public Dictionary<string, bool>? GetSortExpressions( IMetadataProperty? destination = null, EntityOrigin[]? origin = null ) => null;

    public string[] GetExpandPaths( IMetadataProperty? destination = null, EntityOrigin[]? origin = null ) => Array.Empty<string>();
}
