/*
 * Keeps the registry of entity metadata and navigations, and drives its two-phase setup.
 * RunFactories loops in rounds over all entities until each one reports its stages finished. Build
 * then runs each entity's Build once; flags make repeated calls do nothing further. The extension
 * methods create navigations from lambda expressions: they reduce each lambda to a property name
 * and match the names against registered property metadata. They then construct a
 * MetadataNavigation, naming it from the two table names and the foreign key names when no name is
 * given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Platform.DependencyInjection;
using Platform.Metadata.Models;


namespace Platform.Metadata;

[ServiceAlias<IMetadataService>]
[ServiceAlias<IMetadataServiceBuilder>]
public abstract class MetadataServiceBase : IMetadataService, IMetadataServiceBuilder
{
    /// <summary>
    /// Makes the factory loop run once per service; the next flag does the same for Build.
    /// </summary>
    private bool FactoriesRan;
    private bool IsBuild;
    
    public virtual void RunFactories()
    {
        if ( !FactoriesRan )
        {
            List<bool> results;
            do
            {
                // Select followed by ToList calls every entity each round, even those already
                // finished, so all entities advance in step. With four stages, the loop ends on
                // the fifth round, when every call returns true.
                results   = Entities.Values.Cast<IMetadataEntityBuilder>().Select(v => v.RunFactories(this)).ToList();
            } while ( results.Any( v => !v ) );
            FactoriesRan = true;
        }
    }

    /// <inheritdoc />
    public virtual IMetadataService Build()
    {
        // Build runs the factories first, so calling Build alone is enough.
        RunFactories();
        if ( !IsBuild )
        {
            foreach ( IMetadataEntityBuilder entity in Entities.Values )
            {
                entity.Build();
            }

            IsBuild = true;
        }
        return this;
    }
    
    /// <inheritdoc />
    public Dictionary<System.Type, IMetadataEntity> Entities { get; } = new();
    
    /// <inheritdoc />
    public Dictionary<string, MetadataNavigation> Navigations { get; } = new();

    /// <inheritdoc />
    public IEnumerable<IMetadataEntity> GetMetadata() => Entities.Values;

    /// <summary>
    /// Use this for types that may not be registered; the GetMetadata overloads index the
    /// dictionary directly and throw KeyNotFoundException for an unknown type.
    /// </summary>
    public bool TryGetMetadata( Type type, [MaybeNullWhen( false )] out IMetadataEntity metadata ) => Entities.TryGetValue( type, out metadata );

    /// <inheritdoc />
    public IMetadataEntity GetMetadata( System.Type type ) => Entities[ type ];

    /// <inheritdoc />
    public IMetadataEntity GetMetadata<TEntity>() => Entities[ typeof( TEntity ) ];

    protected MetadataServiceBase()
    {
    }
}

public static class IMetadataServiceExtensions
{
    public static MetadataNavigation CreateNavigation<TPrimary, TForeign>( this IMetadataService service,
                                                                           IEnumerable<Expression<Func<TForeign, object>>> foreignKey,
                                                                           MetadataNavigationCascadeAction cascadeAction = MetadataNavigationCascadeAction.None,
                                                                           MetadataNavigationMultiplicity multiplicity = MetadataNavigationMultiplicity.None )
    {
        // Passing null for both navigation expressions gives a navigation with key properties but
        // no navigation properties.
        return CreateNavigation<TPrimary, TForeign>( service, foreignKey, null, null, cascadeAction, multiplicity );
    }

    public static MetadataNavigation CreateNavigation<TPrimary, TForeign>( this IMetadataService service,
                                                                           IEnumerable<Expression<Func<TForeign, object>>> foreignKey,
                                                                           Expression<Func<TForeign, TPrimary>>? foreignNavigation,
                                                                           Expression<Func<TPrimary, ICollection<TForeign>>>? primaryNavigation,
                                                                           MetadataNavigationCascadeAction cascadeAction = MetadataNavigationCascadeAction.None,
                                                                           MetadataNavigationMultiplicity multiplicity = MetadataNavigationMultiplicity.None )
    {
        // A null name makes the core overload build a name from the table and key names.
        return CreateNavigation<TPrimary, TForeign>( service, null, foreignKey, foreignNavigation, primaryNavigation, cascadeAction, multiplicity );
    }

    public static MetadataNavigation CreateNavigation<TPrimary, TForeign>( this IMetadataService service,
                                                                           string?   name,
                                                                           IEnumerable<Expression<Func<TForeign, object>>> foreignKey,
                                                                           Expression<Func<TForeign, TPrimary>>?      foreignNavigation,
                                                                           Expression<Func<TPrimary, ICollection<TForeign>>>? principalNavigation,
                                                                           MetadataNavigationCascadeAction cascadeDeleteAction,
                                                                           MetadataNavigationMultiplicity multiplicity )
    {
        var foreign = service.GetMetadata<TForeign>();
        var principal = service.GetMetadata<TPrimary>();
        // Each lambda is reduced to a member name; for example, o => o.CustomerId gives
        // CustomerId.
        string[] foreignKeyNames = foreignKey.Select( k => GetPropertyName( k ) ).ToArray();

        // Names are matched exactly against PropertyName in the foreign entity's Properties, which
        // must already be filled by the property stage.
        var
            foreignKeyProperties = foreignKeyNames.Select( k => service.GetMetadata<TForeign>().Properties.Values.FirstOrDefault( p => p.PropertyName == k ) )
                                                  .WhereNotNull().ToArray();

        // Example: principal table Customers, foreign table Orders and key CustomerId give
        // Customers_Orders_CustomerId.
        name ??= $"{principal.TableName}_{foreign.TableName}_{string.Join( "_", foreignKeyNames )}";
        // The principal side uses the principal entity's KeyProperties, so those must already
        // exist. The update cascade is fixed at None, and the given action is used for delete.
        return new MetadataNavigation( name, foreignKeyProperties, service.GetMetadata<TPrimary>().KeyProperties, service.GetMetadata<TForeign>(), service.GetMetadata<TPrimary>(), service.GetProperty( foreignNavigation ), service.GetProperty( principalNavigation ), MetadataNavigationCascadeAction.None, cascadeDeleteAction, multiplicity );
    }

    public static MetadataNavigation CreateNavigation<TPrimary, TForeign>( this IMetadataService service,
                                                                           string?   name,
                                                                           IEnumerable<Expression<Func<TForeign, object>>> foreignKey,
                                                                           IEnumerable<Expression<Func<TForeign, object>>> principalKey,
                                                                           Expression<Func<TForeign, TPrimary>>?      foreignNavigation,
                                                                           Expression<Func<TPrimary, ICollection<TForeign>>>? principalNavigation,
                                                                           MetadataNavigationCascadeAction cascadeUpdateAction,
                                                                           MetadataNavigationCascadeAction cascadeDeleteAction,
                                                                           MetadataNavigationMultiplicity multiplicity )
    {
        var foreign = service.GetMetadata<TForeign>();
        var principal = service.GetMetadata<TPrimary>();
        string[] foreignKeyNames = foreignKey.Select( k => GetPropertyName( k ) ).ToArray();
        // Principal key lambdas are typed on TForeign, but their names are looked up among
        // TPrimary's properties below.
        string[] principalKeyNames = principalKey.Select( k => GetPropertyName( k ) ).ToArray();

        var foreignKeyProperties = foreignKeyNames.Select( k => service.GetMetadata<TForeign>().Properties.Values.FirstOrDefault( p => p.PropertyName == k ) )
                                                  .WhereNotNull().ToArray();
        var principalKeyProperties = principalKeyNames.Select( k => service.GetMetadata<TPrimary>().Properties.Values.FirstOrDefault( p => p.PropertyName == k ) )
                                                      .WhereNotNull().ToArray();
        
        name ??= $"{principal.TableName}_{foreign.TableName}_{string.Join( "_", foreignKeyNames )}";
        return new MetadataNavigation( name, foreignKeyProperties, principalKeyProperties, service.GetMetadata<TForeign>(), service.GetMetadata<TPrimary>(), service.GetProperty( foreignNavigation ), service.GetProperty( principalNavigation ), cascadeUpdateAction, cascadeDeleteAction, multiplicity );
    }

    /// <summary>
    /// Strips the lambda, then one Convert node (added when a value-type property is boxed to
    /// object), then reads the member name. For example, k =&gt; k.A.B gives B, while anything
    /// else, such as k =&gt; k.A + k.B, throws.
    /// </summary>
    static string GetPropertyName( Expression expression )
    {
        if ( expression is LambdaExpression lambdaExpression )
        {
            expression = lambdaExpression.Body;
        }

        if ( expression is UnaryExpression unaryExpression )
        {
            expression = unaryExpression.Operand;
        }

        if ( expression is MemberExpression memberExpression )
        {
            return memberExpression.Member.Name;
        }

        throw new Exception( "Cannot get property name from expression" );
    }
    
    
    
    /// <summary>
    /// Unlike GetPropertyName, this casts the body straight to MemberExpression with no Convert
    /// stripping, so a non-member body throws InvalidCastException. A null expression gives null,
    /// and a name that matches no property throws MissingMemberException.
    /// </summary>
    private  static IMetadataProperty? GetProperty<TEntity, TValue>( this IMetadataService service, Expression<Func<TEntity, TValue>>? property )
    {
        if ( property == null )
        {
            return null;
        }
        
        IMetadataEntity entity = service.GetMetadata<TEntity>();
        string name = ( ( MemberExpression )property.Body ).Member.Name;
        IMetadataProperty? metadataProperty = entity.Properties.Values.FirstOrDefault( p => p.PropertyName == name );
        if ( metadataProperty is null )
        {
            throw new MissingMemberException( "Property " + name + " does not exist on entity " + entity.EntityName );
        }

        return metadataProperty;
    }
}
