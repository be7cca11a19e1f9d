/*
 * Wraps one property of an entity type with compiled getter and setter delegates, a type category,
 * and flags describing its role. The public constructor reads a real PropertyInfo and sets the
 * initial flags. The protected one makes a virtual, read-only property with no accessors.
 * MetadataEntity later sets the key and navigation flags through IMetadataPropertyBuilder. The
 * untyped interface members cast their arguments and forward to the typed delegates.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Platform.Metadata.Models;

public class MetadataProperty<TEntity, TProperty> : IMetadataProperty, IMetadataPropertyBuilder where TEntity : class, new()
{
	private readonly PropertyInfo PropertyInfo;

	private readonly Func<TEntity, TProperty> Getter;
	/// <summary>
	/// Returns the assigned value because an assignment expression yields it, which is why this is
	/// a Func rather than an Action.
	/// </summary>
	private readonly Func<TEntity, TProperty, TProperty> Setter;

	public MetadataProperty(MetadataEntity<TEntity> metadata, PropertyInfo info)
	{
		Entity = metadata;

		PropertyInfo = info;

		PropertyName = info.Name;
		PropertyType = info.PropertyType;

		Type = GetPropertyType(PropertyType);

		// Sentinel is the type's default, such as null or 0. SetValue with no value writes it, and
		// key resets rely on that.
		Sentinel = default!;

		var value = Expression.Parameter(typeof(TProperty), "value");
		var entity = Expression.Parameter(typeof(TEntity), "entity");
		var property = Expression.Property(entity, info);
		var getter = Expression.Lambda(property, entity);
		// A property without a setter gets no setter expression.
		var setter = info.CanWrite ? Expression.Lambda(Expression.Assign(property, value), entity, value) : null;

		Getter = (Func<TEntity, TProperty>)getter.Compile();
		Setter = setter != null ? (Func<TEntity, TProperty, TProperty>)setter.Compile() : null!;

		IsValueProperty = true;
		IsReadOnlyProperty = !PropertyInfo.CanWrite;
		// Only non-nullable value types count as required: int is required, while int? and string
		// are not.
		IsRequiredProperty = PropertyInfo.PropertyType.IsValueType && !PropertyInfo.PropertyType.IsNullableValueType();

		Label = PropertyInfo.Name;
	}

	protected MetadataProperty(MetadataEntity<TEntity> entity, string name, Type type)
	{
		Entity = entity;

		// Virtual properties have no backing member, so no delegates exist.
		PropertyInfo = null!;
		Getter = null!;
		Setter = null!;

		PropertyName = name;
		PropertyType = type;

		Type = GetPropertyType(PropertyType);

		IsVirtualProperty = true;
		IsReadOnlyProperty = true;

		Label = name;
	}

	IMetadataEntity IMetadataProperty.Entity => Entity;
	IMetadataEntity IMetadataPropertyBuilder.Entity { get => Entity; set => Entity = (MetadataEntity<TEntity>)value; }

	public MetadataEntity<TEntity> Entity { get; set; }
	public string PropertyName { get; set; }

	public Type PropertyType { get; set; }
	
	public MetadataPropertyType Type { get; set; }
	public TProperty Sentinel { get; set; }
	
	object IMetadataProperty.Sentinal => Sentinel;
	object IMetadataPropertyBuilder.Sentinal { get => Sentinel; set => Sentinel = (TProperty)value; }



	public MetadataNavigation Navigation { get; set; }

	public bool IsVirtualProperty { get; set;}
	public bool IsValueProperty { get; set; }
	public bool IsPrimaryKeyProperty { get; set; }
	public bool IsPrimaryKeyNavigation { get; set; }
	public bool IsForeignKeyProperty { get; set; }
	public bool IsForeignKeyNavigation { get; set; }

	public bool IsReadOnlyProperty { get; set; }
	public bool IsRequiredProperty { get; set; }
	public bool IsUniqueProperty { get; set; }
	
	public bool IsDefaultSearchProperty { get; set; }
	public bool IsTextProperty { get; set; }
	public bool IsNumericProperty { get; set; }
	public bool IsDateTimeProperty { get; set; }
	
	public virtual string Label { get; set; }
	public virtual string Watermark { get; set; }
	public virtual string FormatString { get; set; }


	public virtual TProperty GetValue(TEntity entity) => Getter(entity);

	public virtual void SetValue(TEntity entity, TProperty value) => Setter(entity, value);

	object IMetadataProperty.GetValue(object entity) => GetValue((TEntity)entity);
	
	void IMetadataProperty.SetValue(object entity, object value) => Setter((TEntity)entity, (TProperty)value);

	/// <summary>
	/// Resets the property to Sentinel; SetKey uses this to clear key columns it has no value for.
	/// </summary>
	void IMetadataProperty.SetValue(object entity) => Setter((TEntity)entity, Sentinel);

	/// <summary>
	/// The nullable wrapper is removed first, so int? is classed like int as Number and a nullable
	/// enum as Choice. Types not listed, such as byte or bool, fall to Other.
	/// </summary>
	protected virtual MetadataPropertyType GetPropertyType(Type type)
	{
		var underlyingType = Nullable.GetUnderlyingType(type);
		if (underlyingType != null) type = underlyingType;

		if (type == typeof(String)) return MetadataPropertyType.Text;
		if (type.IsEnum) return MetadataPropertyType.Choice;

		if (type == typeof(decimal) || type == typeof(decimal?) ||
			type == typeof(double) || type == typeof(double?) ||
			type == typeof(float) || type == typeof(float?) ||
			type == typeof(long) || type == typeof(long?) ||
			type == typeof(int) || type == typeof(int?) ||
			type == typeof(short) || type == typeof(short?)) return MetadataPropertyType.Number;

		if (type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?) ||
			type == typeof(DateTime) || type == typeof(DateTime?)) return MetadataPropertyType.DateTime;

		return MetadataPropertyType.Other;
	}

	object? IMetadataProperty.GetValue(object entity, IMetadataProperty? destination, EntityOrigin[] origin) => GetValue((TEntity)entity, destination, origin);

	/// <summary>
	/// The base ignores destination and origin and returns the plain value, boxed.
	/// </summary>
	public virtual object? GetValue(TEntity entity, IMetadataProperty? destination = null, EntityOrigin[] origin = null)
	{
		return GetValue(entity);
	}

	/// <summary>
	/// Null means the property supplies no sort expressions.
	/// </summary>
	public Dictionary<string,bool>? GetSortExpressions(IMetadataProperty? destination = null, EntityOrigin[]? origin = null)
	{
		return null;
	}
	
	public string[] GetExpandPaths(IMetadataProperty? destination = null, EntityOrigin[]? origin = null)
	{
		return Array.Empty<string>();
	}

}
