/*
 * Registry of entity metadata keyed by CLR type, plus the navigation dictionary that entities fill
 * during setup. Setup runs in order: construction registers the entities, RunFactories drives
 * their staged creation, then Build lets each entity mark its property roles.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Platform.DependencyInjection;
using Platform.Metadata.Models;

namespace Platform.Metadata.Services;

[Singleton]
[ServiceAlias(typeof(IMetadataService))]
[ServiceAlias(typeof(IMetadataServiceBuilder))]
public class MetadataService : IMetadataService, IMetadataServiceBuilder
{
	public Dictionary<string, MetadataNavigation> Navigations { get; } = new Dictionary<string, MetadataNavigation>();

	public Dictionary<Type, IMetadataEntity> Entities { get; } = new Dictionary<Type, IMetadataEntity>();

	/// <summary>
	/// An entity with an EntityType already seen replaces the earlier one.
	/// </summary>
	public MetadataService(IEnumerable<IMetadataEntity> entities)
	{
		// Convert entities to dictonary... but defer assotiation...
		foreach (var entity in entities)
			Entities[entity.EntityType] = entity;
	}

	/// <summary>
	/// Each round advances every entity by one stage, so all entities finish a stage before any
	/// starts the next. Base entities take five rounds, the last one returning true for all.
	/// </summary>
	public virtual void RunFactories()
	{
		List<bool> selectList;
		do
		{
			selectList = Entities.Values.Cast<IMetadataEntityBuilder>().Select(v => v.RunFactories(this)).ToList();
		} while (selectList.Any(v => !v));
	}

	public virtual IMetadataService Build()
	{
		// Return Readonly instance ...

		foreach (var entity in Entities.Values.Cast<IMetadataEntityBuilder>())
			entity.Build();

		return this;
	}

	public IEnumerable<IMetadataEntity> GetMetadata() => Entities.Values;

	public bool TryGetMetadata(Type type, [MaybeNullWhen(false)] out IMetadataEntity metadata) => Entities.TryGetValue(type, out metadata);

	/// <summary>
	/// The indexer throws for an unregistered type, unlike TryGetMetadata.
	/// </summary>
	public IMetadataEntity GetMetadata(Type type) => Entities[type];

	public IMetadataEntity GetMetadata<TEntity>() => Entities[typeof(TEntity)];
}
