/*
 * Contracts for per-type entity metadata. An entity description exposes its name, table, key and
 * property maps and its navigations, and it copies, reads and writes keys on plain object
 * instances. A builder holds the same settings in mutable form, runs factories against an
 * IMetadataService and produces the finished entity through Build.
 */
using System.Collections;
using System.Diagnostics.Metrics;

namespace Platform.Metadata
{
    public interface IMetadataEntity
    {
        Type EntityType { get; }
        string EntityName { get; }
        string TableName { get; }
        IMetadataProperty[] KeyProperties { get; }
        Dictionary<string, IMetadataProperty> Properties { get; }
        Models.MetadataNavigation[] Navigations { get; }
        void Copy(object source, object target);
        /// <summary>
        /// Primary, foreign and principal keys all travel as EntityKey values. The foreign and
        /// principal variants take the MetadataNavigation that names which key properties to use.
        /// </summary>
        Models.EntityKey GetPrimaryKey(object entity);
        void SetPrimaryKey(object entity, Models.EntityKey key);
        Models.EntityKey GetForeignKey(Models.MetadataNavigation navigation, object entity);
        /// <summary>
        /// The key defaults to null, so callers may pass only the navigation and the entity.
        /// </summary>
        void SetForeignKey(Models.MetadataNavigation navigation, object entity, Models.EntityKey? key = null);
        Models.EntityKey GetPrincipalKey(Models.MetadataNavigation navigation, object entity);
        void SetPrincipalKey(Models.MetadataNavigation navigation, object entity, Models.EntityKey? key = null);
        IEnumerable GetPrincipalCollection(Models.MetadataNavigation navigation, object primaryEntity);
        void AddToPrincipalCollection(Models.MetadataNavigation navigation, object primaryEntity, object foreignEntity);
        void RemoveFromPrincipalCollection(Models.MetadataNavigation navigation, object primaryEntity, object foreignEntity);
        object CreateEntity(Models.EntityOrigin[] origins);
    }
    public interface IMetadataEntityBuilder
    {
        Type EntityType { get; }
        string EntityName { get; set; }
        string TableName { get; set; }
        Dictionary<string, IMetadataProperty> Properties { get; }
        IMetadataProperty[] KeyProperties { get; set; }
        bool RunFactories(IMetadataService service);

        IMetadataEntity Build();
    }
}
