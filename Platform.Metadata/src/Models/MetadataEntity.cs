/*
 * Describes one entity class by reflection, so the rest of the program can read and write its
 * properties, keys and links to other entities without knowing the type. Setup happens in two
 * phases. RunFactories does one stage per call: store the service, create a metadata property per
 * public property, choose the key properties, then detect navigations and publish them in the
 * service's shared Navigations dictionary. Build then marks each property's role, which needs
 * every entity's navigations to exist already. After that, GetKey/SetKey and the
 * primary-collection helpers read and change entity instances through those metadata properties.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Platform.DependencyInjection;
using Platform.Metadata.Mappers;

namespace Platform.Metadata.Models;

[Singleton(typeof(IMetadataEntity))]
public class MetadataEntity<TEntity> : IMetadataEntity, IMetadataEntityBuilder where TEntity : class, new()
{
	/// <summary>
	/// Assigned in factory stage 0 and null before the first RunFactories call, so
	/// CreateNavigations and IsNavigationProperty can only run after that stage.
	/// </summary>
	protected IMetadataService MetadataService;

	public Type EntityType => typeof(TEntity);

	public string TableName { get; set; }

	public string EntityName { get; set; }

	/// <summary>
	/// Keyed by the CLR property name and filled in CreateProperties.
	/// </summary>
	public Dictionary<string, IMetadataProperty> Properties { get; }  = new Dictionary<string, IMetadataProperty>();

	/// <summary>
	/// Taken once in the constructor; the create and initialize loops walk this array, not the
	/// Properties dictionary.
	/// </summary>
	protected readonly PropertyInfo[] AllProperties;

	/// <summary>
	/// Null until factory stage 2 has run.
	/// </summary>
	public IMetadataProperty[] KeyProperties { get; set; }

	public MetadataNavigation[] Navigations { get; set; } = Array.Empty<MetadataNavigation>();

	public MetadataEntity()
	{
		// The default table name appends "s" to the type name, e.g. Order gives "Orders".
		TableName = EntityType.Name + "s";
		EntityName = EntityType.Name;
		AllProperties = EntityType.GetProperties().ToArray();
	}

	private int FactoryState = 0;
	/// <summary>
	/// FactoryState counts finished stages. A call at states 0 to 3 runs one stage and returns
	/// false, and any later call returns true, so a new entity needs four calls returning false and
	/// a fifth returning true.
	/// </summary>
	public virtual bool RunFactories(IMetadataService service)
	{
		switch (FactoryState)
		{
			case 0:
				MetadataService = service;
				FactoryState++;
				break;
			case 1:
				CreateProperties();
				FactoryState++;
				break;
			case 2:
				CreateKeyProperties();
				FactoryState++;
				break;
			case 3:
				CreateNavigations();
				FactoryState++;
				break;
			default:
				return true;
		}
		return false;
	}

	/// <summary>
	/// Order matters: every property is first marked as a value property, then
	/// InitializeNavigations clears that flag on key and navigation properties. Reversing the steps
	/// would leave foreign keys marked as value properties.
	/// </summary>
	public virtual IMetadataEntity Build()
	{
		InitializeProperties();

		InitializeKeyProperties();

		InitializeNavigations();

		return this;
	}

	protected virtual void CreateProperties()
	{
		foreach (var info in AllProperties)
		{
			// Assigned through the indexer, so if two properties share a name the later one wins.
			this.Properties[info.Name] = CreateProperty(info);
		}
	}

	protected virtual void InitializeProperties()
	{
		foreach (var info in AllProperties)
		{
			var property = (IMetadataPropertyBuilder)this.Properties[info.Name];
			property.IsValueProperty = true;
		}
	}

	protected virtual void CreateKeyProperties()
	{
		// IsKeyProperty returns a rank; a negative rank excludes the property and the rest are
		// sorted by rank. With the base rule, a property named Id gives [Id], and a type without
		// one gets an empty array.
		this.KeyProperties = AllProperties.Select(p => (p, IsKeyProperty(p)))
			.Where(p => p.Item2 >= 0)
			.OrderBy(p => p.Item2)
			.Select(p => Properties[p.p.Name])
			.ToArray();

		// Flagged at this stage so that, in the following navigation stage, IsNavigationProperty
		// can read IsPrimaryKeyProperty on this entity's own properties.
		foreach (var property in KeyProperties)
		{
			var builder = (IMetadataPropertyBuilder)property;
			builder.IsPrimaryKeyProperty = true;
		}
	}

	protected virtual void InitializeKeyProperties()
	{
		foreach (var property in this.KeyProperties)
		{
			var builder = (IMetadataPropertyBuilder)property;
			builder.IsPrimaryKeyProperty = true;
		}
	}

	protected virtual void CreateNavigations()
	{
		// Non-navigation properties yield null and are dropped. Results are stored by name in the
		// shared dictionary, so a navigation with the same name replaces the earlier one.
		foreach (var navigation in this.Properties.Values.Select(p =>
		         {
			         var property = (IMetadataPropertyBuilder)p;
			         if(!IsNavigationProperty(property, out var navigation)) return default;

			         return navigation;
		         }).WhereNotNull().Distinct())
		   MetadataService.Navigations[navigation.Name] = navigation;
	}

	protected virtual void InitializeNavigations()
	{
		// Initialize navigations that are of navigation designation...
		Navigations = MetadataService.Navigations.Values.Where(n => n.ForeignEntity == this || n.PrimaryEntity == this).ToArray();

		foreach (var navigation in Navigations)
		{
			if (navigation.ForeignEntity == this)
			{
				if (navigation.ForeignKeyNavigation != null)
				{
					var property = (IMetadataPropertyBuilder)navigation.ForeignKeyNavigation;
					property.IsValueProperty = false;
					property.IsForeignKeyNavigation = true;
					property.Navigation = navigation;
				}

				// The local key columns, such as a CustomerId on an order, stop being plain value
				// properties and point at their navigation.
				foreach (var foreignKeyProperty in navigation.ForeignKey)
				{
					var property = (IMetadataPropertyBuilder)foreignKeyProperty;

					property.IsValueProperty = false;
					property.IsForeignKeyProperty = true;
					property.Navigation = navigation;
				}
			}

			if (navigation.PrimaryEntity == this)
			{
				if (navigation.PrimaryKeyNavigation != null)
				{
					var property = (IMetadataPropertyBuilder)navigation.PrimaryKeyNavigation;
					property.IsValueProperty = false;
					property.IsPrimaryKeyNavigation = true;
					property.Navigation = navigation;
				}
			}
		}
	}

	/// <summary>
	/// A property is a navigation when three things hold. Its type is a registered entity. This
	/// entity has a property named after each of that entity's keys with its EntityName in front,
	/// e.g. Customer with key Id needs CustomerId here. The other entity also has exactly one
	/// generic collection whose single type argument is this entity type.
	/// </summary>
	protected virtual bool IsNavigationProperty(IMetadataPropertyBuilder property,
	   [MaybeNullWhen(false)] out MetadataNavigation navigation)
	{
		navigation = null;

		// A string property is a class too; it is rejected one step later because it is not
		// registered.
		if (!property.PropertyType.IsClass) return false;

		if (!MetadataService.TryGetMetadata(property.PropertyType, out var foreignMetadata)) return false;

		var keyProperties = new List<IMetadataProperty>();
		foreach (var keyProperty in foreignMetadata.KeyProperties)
		{
			if (!this.Properties.TryGetValue(foreignMetadata.EntityName + keyProperty.PropertyName, out var localProperty)) continue;
			keyProperties.Add(localProperty);
		}

		// Any missing key column rejects the navigation.
		if (keyProperties.Count != foreignMetadata.KeyProperties.Length) return false;

		// Predict primary collection...
		var primaryCollectionProperties = foreignMetadata.Properties.Values.Where(f =>
		{
			if (!f.PropertyType.IsClass && !f.PropertyType.IsInterface) return false;
			if(!f.PropertyType.IsConstructedGenericType) return false;
			if (f.PropertyType.GenericTypeArguments.Length != 1) return false;
			if (!f.PropertyType.IsAssignableTo(typeof(System.Collections.IEnumerable))) return false;
			if (f.PropertyType.GenericTypeArguments[0] != this.EntityType) return false;
			return true;
		});

		// No matching collection, or more than one, rejects the navigation.
		if (primaryCollectionProperties.Count() != 1) return false;
		
		// If the other entity has no keys, keyProperties is empty and each All call returns true.
		var isRequired = keyProperties.All(k => k.IsRequiredProperty);
		var isUnique = keyProperties.All(k => k.IsUniqueProperty);
		var isPrimary = keyProperties.All(k => k.IsPrimaryKeyProperty);

		var cascadeActionn = MetadataNavigationCascadeAction.None;

		var multiplicity = MetadataNavigationMultiplicity.None;

		// Optional keys give SetNull. Required keys that are not primary give Cascade. Required
		// primary keys keep None. For example, a required int CustomerId that is not a key gives
		// Cascade with Required multiplicity.
		if (!isRequired)
			cascadeActionn |= MetadataNavigationCascadeAction.SetNull;
		else if (!isPrimary) // Prevent cascade of primary property
			cascadeActionn |= MetadataNavigationCascadeAction.Cascade;

		if (isRequired)
			multiplicity |= MetadataNavigationMultiplicity.Required;

		if (isUnique)
			multiplicity |= MetadataNavigationMultiplicity.Unique;

		// Primary replaces the Required and Unique bits instead of adding to them.
		if (isPrimary)
			multiplicity = MetadataNavigationMultiplicity.Primary;

		// The name joins both table names and the key names, e.g. "Customers_Orders_CustomerId".
		navigation = new MetadataNavigation(
		                                    $"{foreignMetadata.TableName}_{this.TableName}_" + String.Join("_", keyProperties.Select(f => f.PropertyName)),
		                                    keyProperties.ToArray(),
		                                    this,
		                                    foreignMetadata,
		                                    (IMetadataProperty)property,
		                                    primaryCollectionProperties.First(),
		                                    cascadeActionn,
		                                    multiplicity
		                                   );
		return true;
	}

	/// <summary>
	/// Builds the closed generic MetadataProperty for this entity and the property's type, and
	/// calls its public constructor that takes the entity and the PropertyInfo.
	/// </summary>
	protected virtual IMetadataProperty CreateProperty(PropertyInfo property)
	{
		// Construct IMetadataProperty
		var type = typeof(MetadataProperty<,>).MakeGenericType(typeof(TEntity), property.PropertyType);
		var metadata = (IMetadataProperty)Activator.CreateInstance(type, this, property);
		if (metadata == null)
			throw new Exception("Failed to create metadata property for " + EntityName + "." + property.Name);

		return metadata;
	}

	protected virtual int IsKeyProperty(PropertyInfo info)
	{
		// The match is exact and case-sensitive; overrides can return higher ranks to order
		// composite keys.
		if (info.Name == "Id") return 0;

		return -1;
	}

	public EntityKey GetKey(TEntity entity, IMetadataProperty[] properties)
	{
		// A null entity gives a key of nulls, with one slot per property.
		if (entity == null)
			return new EntityKey(new object[properties.Length]);

		return new EntityKey(properties.Select(p => p.GetValue(entity)));
	}
	
	public void SetKey(TEntity entity, IMetadataProperty[] properties, EntityKey key)
	{
		int i =0;
		// Copies as many values as both sides have, then resets the remaining properties to their
		// Sentinel. For example, two properties and a one-value key set the first property and
		// reset the second.
		for (; i < Math.Min(key.Values.Length, properties.Length); i++)
			properties[i].SetValue(entity,key[i]);
		for (; i < properties.Length; i++)
			properties[i].SetValue(entity);
	}

	EntityKey IMetadataEntity.GetPrimaryKey(object entity) => this.GetKey((TEntity)entity, KeyProperties);

	void IMetadataEntity.SetPrimaryKey(object entity, EntityKey key) => SetKey((TEntity)entity, KeyProperties, key);

	EntityKey IMetadataEntity.GetForeignKey(MetadataNavigation navigation, object entity) => this.GetKey((TEntity)entity, navigation.ForeignKey);

	/// <summary>
	/// A null key becomes an empty key, which resets every foreign key property to its Sentinel.
	/// </summary>
	void IMetadataEntity.SetForeignKey(MetadataNavigation navigation, object entity, EntityKey key) => SetKey((TEntity)entity, navigation.ForeignKey, key ?? new EntityKey(Array.Empty<object>()));

	IEnumerable IMetadataEntity.GetPrimaryCollection(MetadataNavigation navigation, object primaryEntity) => this.GetPrimaryCollection(navigation, primaryEntity);
	void IMetadataEntity.AddToPrimaryCollection(MetadataNavigation navigation, object primaryEntity, object foreignEntity) => this.AddToPrimaryColletion(navigation, primaryEntity, (TEntity)foreignEntity);
	void IMetadataEntity.RemoveFromPrimaryCollection(MetadataNavigation navigation, object primaryEntity, object foreignEntity) => this.RemoveFromPrimaryCollection(navigation, primaryEntity, (TEntity)foreignEntity);

	public ICollection<TEntity> GetPrimaryCollection(MetadataNavigation navigation, object primaryEntity)
	{
		if(navigation.PrimaryKeyNavigation == null)
			throw new Exception($"Primary collection is not available on {navigation.PrimaryEntity}");

		if(navigation.ForeignEntity != this)
			throw new Exception($"Primary collection on {navigation.PrimaryEntity} can only be requested from foreign key entity {navigation.ForeignEntity} metadata");

		// A null value, or one that is not an ICollection of this type, is replaced with a new
		// HashSet stored on the primary entity.
		var collection = navigation.PrimaryKeyNavigation.GetValue(primaryEntity) as ICollection<TEntity>;
		if (collection == null)
			navigation.PrimaryKeyNavigation.SetValue(primaryEntity, collection = new HashSet<TEntity>());

		return collection;
	}

	public void AddToPrimaryColletion(MetadataNavigation navigation, object primaryEntity, TEntity foreignEntity)
	{
		var collection = this.GetPrimaryCollection(navigation, primaryEntity);
		// The Contains check keeps an entity from being added twice when the property holds a
		// list.
		if (collection != null && !collection.Contains(foreignEntity))
		{
			collection.Add(foreignEntity);
		}
	}

	public void RemoveFromPrimaryCollection(MetadataNavigation navigation, object primaryEntity, TEntity foreignEntity)
	{
		var collection = this.GetPrimaryCollection(navigation, primaryEntity);
		if (collection != null && collection.Contains(foreignEntity))
		{
			collection.Remove(foreignEntity);
		}
	}

	/// <summary>
	/// The base ignores origins and uses the parameterless constructor required by the new()
	/// constraint.
	/// </summary>
	public virtual TEntity CreateEntity(EntityOrigin[] origins)
	{
		return new TEntity();
	}

	object IMetadataEntity.CreateEntity(EntityOrigin[] origins) => this.CreateEntity(origins);
	
	/// <summary>
	/// Copies each property's value from source to target by assignment, so reference-typed values
	/// end up shared.
	/// </summary>
	public void Copy(object source, object target)
	{
		foreach(var property in this.Properties.Values)
			property.SetValue(target, property.GetValue(source));
	}
}
