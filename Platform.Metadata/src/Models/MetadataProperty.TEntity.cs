/*
 * Describes one property of TEntity for metadata consumers. The public constructor compiles
 * expression-tree getter and setter delegates from a PropertyInfo, so reading and writing values
 * needs no reflection per call. The protected constructor builds a virtual, read-only property
 * with no accessors, so subclasses must supply its value by overriding GetValue. The property's
 * kind is derived once from its CLR type. The untyped IMetadataProperty members cast the entity to
 * TEntity and forward to the typed overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Platform.Metadata.Models
{
    public class MetadataProperty<TEntity> : IMetadataProperty where TEntity : class, new()
    {
        private readonly PropertyInfo PropertyInfo;
        private readonly Func<TEntity, object> Getter;
        private readonly Func<TEntity, object, object> Setter;
        private readonly MetadataEntityBase<TEntity> Metadata;

        public MetadataProperty(MetadataEntityBase<TEntity> metadata, PropertyInfo info)
        {
            Metadata = metadata;
            PropertyInfo = info;
            PropertyName = info.Name;
            PropertyType = info.PropertyType;
            // GetPropertyType is virtual and runs during construction, so an override executes
            // before any derived constructor body and cannot rely on that class's fields.
            Type = GetPropertyType(PropertyType);

            ParameterExpression valueParameter = Expression.Parameter(typeof(object));
            ParameterExpression entityParameter = Expression.Parameter(typeof(TEntity));

            MemberExpression memberAccess = Expression.Property(entityParameter, info);
            // Compiles to entity => (object)entity.Prop, which boxes value types.
            LambdaExpression getter = Expression.Lambda(Expression.Convert(memberAccess, typeof(object)), entityParameter);
            // Compiles to (entity, value) => (object)(entity.Prop = (PropType)value), boxing the
            // assignment's result to fit Func<TEntity, object, object>. A value of the wrong type
            // throws InvalidCastException when invoked.
            LambdaExpression? setter = info.CanWrite
                ? Expression.Lambda(Expression.Convert(Expression.Assign(memberAccess, Expression.Convert(valueParameter, info.PropertyType)), typeof(object)), entityParameter, valueParameter)
                : null;

            Getter = (Func<TEntity, object>) getter.Compile();
            // Setter stays null for read-only properties; IsReadOnlyProperty signals that SetValue
            // must not be used on them.
            Setter = (Func<TEntity, object, object>) setter?.Compile();

            IsValueProperty = true;
            IsReadOnlyProperty = !PropertyInfo.CanWrite;
            // Only non-nullable value types are required: int is required, while int? and string
            // are not.
            IsRequiredProperty = PropertyInfo.PropertyType.IsValueType && !PropertyInfo.PropertyType.IsNullableValueType();
            Label = PropertyInfo.Name;
        }

        /// <summary>
        /// Getter and Setter stay null here and IsValueProperty stays false, so the base GetValue
        /// cannot serve this kind of property.
        /// </summary>
        protected MetadataProperty(MetadataEntityBase<TEntity> metadata, string name, Type type)
        {
            Metadata = metadata;
            PropertyInfo = null;
            Getter = null;
            Setter = null;

            PropertyName = name;
            PropertyType = type;
            Type = GetPropertyType(PropertyType);

            IsVirtualProperty = true;
            IsReadOnlyProperty = true;
            Label = name;
        }

        public string PropertyName { get; }

        public Type PropertyType { get; }

        public MetadataPropertyType Type { get; }
        
        public MetadataNavigation? Navigation { get; set; }

        public bool IsVirtualProperty { get; set; }

        public bool IsValueProperty { get; set; }

        public bool IsForeignKeyProperty { get; set; }

        public bool IsForeignKeyNavigation { get; set; }

        public bool IsPrimaryKeyNavigation { get; set; }

        public bool IsReadOnlyProperty { get; set; }

        public bool IsRequiredProperty { get; set; }

        public bool IsDefaultSearchProperty { get; set; }

        public bool IsTextProperty { get; set; }

        public bool IsNumericProperty { get; set; }

        public bool IsDateTimeProperty { get; set; }

        public virtual string? Label { get; set; }

        public virtual string? Watermark { get; set; }

        public virtual string? FormatString { get; set; }

        public virtual object? GetValue(TEntity entity) => Getter.Invoke(entity);

        public virtual void SetValue(TEntity entity, object? value) => Setter.Invoke(entity, value);

        /// <summary>
        /// The cast throws InvalidCastException when entity is not a TEntity.
        /// </summary>
        object? IMetadataProperty.GetValue(object entity) => GetValue((TEntity) entity);

        void IMetadataProperty.SetValue(object entity, object? value) => SetValue((TEntity) entity, value);

        /// <summary>
        /// Nullable&lt;T&gt; is unwrapped first, so int? maps to Number like int and a nullable
        /// enum maps to Choice. Types not listed, such as byte, bool or Guid, fall through to
        /// Other.
        /// </summary>
        protected virtual MetadataPropertyType GetPropertyType(Type type)
        {
            Type? underlying = Nullable.GetUnderlyingType(type);

            if (underlying != null)
                type = underlying;

            if (type == typeof(string))
                return MetadataPropertyType.Text;

            if (type.IsEnum)
                return MetadataPropertyType.Choice;

            if (
                type == typeof(decimal) || type == typeof(decimal?) ||
                type == typeof(double) || type == typeof(double?) ||
                type == typeof(float) || type == typeof(float?) ||
                type == typeof(long) || type == typeof(long?) ||
                type == typeof(int) || type == typeof(int?) ||
                type == typeof(short) || type == typeof(short?)
            )
                return MetadataPropertyType.Number;

            if (
                type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?) ||
                type == typeof(DateTime) || type == typeof(DateTime?)
            )
                return MetadataPropertyType.DateTime;

            return MetadataPropertyType.Other;
        }

        object? IMetadataProperty.GetValue(object entity, IMetadataProperty destination, EntityOrigin[] origin) => GetValue((TEntity) entity, destination, origin);

        /// <summary>
        /// Destination and origin are ignored here; an override can use them to compute a value in
        /// context.
        /// </summary>
        public virtual object? GetValue(TEntity entity, IMetadataProperty? destination = null, EntityOrigin[]? origin = null) => GetValue(entity);

        /// <summary>
        /// Plain properties contribute no sort expressions and no expand paths; both results are
        /// fixed.
        /// </summary>
        public Dictionary<string, bool>? GetSortExpressions(IMetadataProperty? destination = null, EntityOrigin[]? origin = null) => null;

        public string[] GetExpandPaths(IMetadataProperty? destination = null, EntityOrigin[]? origin = null) => Array.Empty<string>();
    }
}
