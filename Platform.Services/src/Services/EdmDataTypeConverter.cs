/*
 * Parses and formats values through EdmSimpleDataTypeConverter. It converts between types in one
 * of two ways: a small table of direct converters keyed by source and target type, or else a round
 * trip that formats the value as text and parses that text as the target type. The Try methods
 * turn failures into a false result instead of an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Platform.Converters;
using Platform.DependencyInjection;
using Platform.Linq;
using Platform.Logging;

namespace Platform.Services
{
	[Singleton(typeof(IEdmDataTypeConverter))]
	internal class EdmDataTypeConverter : IEdmDataTypeConverter
	{
		/// <summary>
		/// The direct converters treat a decimal as a number of days, so 1.5m becomes a TimeSpan of
		/// 1 day 12 hours, and back again.
		/// </summary>
		private static Dictionary<(Type type, Type target), Func<object, object>> ConvertObject;

		static EdmDataTypeConverter()
		{
			ConvertObject = new();
			ConvertObject[(typeof(decimal), typeof(TimeSpan))] = o => TimeSpan.FromDays((double)(decimal)o);
			ConvertObject[(typeof(TimeSpan), typeof(decimal))] = o => (decimal)((TimeSpan)o).TotalDays;
		}

		public bool TryParseValue(string source, Type type, out object value)
			=> EdmSimpleDataTypeConverter.TryParse(source, type, out value);

		public object ParseValue(string source, Type type)
		{
			if (!EdmSimpleDataTypeConverter.TryParse(source, type, out var value))
				throw new NotSupportedException("Failed to convert '" + source + "' to type " + type.Name);

			return value;
		}

		public string FormatValue(object value)
			=> EdmSimpleDataTypeConverter.Format(value);

		public TValue ParseValue<TValue>(string source)
			=> (TValue)ParseValue(source, typeof(TValue));

		public bool TryParseValue<TValue>(string source, out TValue value)
		{
			var result = TryParseValue(source, typeof(TValue), out var parsed);
			// On failure the out value is default rather than a cast of the parsed object.
			value = (result) ? (TValue)parsed : default(TValue);

			return result;
		}

		public object Convert(object value, Type type)
		{
			if (value == null)
				return null;

			var valueType = value.GetType();

			if (valueType.IsNullableValueType())
				valueType = Nullable.GetUnderlyingType(valueType);

			var targetType = type;

			// Both sides of the key use underlying types, so a nullable target such as TimeSpan?
			// still finds the direct converter.
			if (targetType.IsNullableValueType())
				targetType = Nullable.GetUnderlyingType(targetType);

			if (ConvertObject.TryGetValue((valueType, targetType), out var convert))
				return convert(value);

			return ParseValue(FormatValue(value), type);
		}

		/// <summary>
		/// The value is converted from its own type, so direct converters apply as in the non-generic overload.
		/// </summary>
		public TValue Convert<TValue>(object value)
			=> (TValue)Convert(value, typeof(TValue));

		public bool TryConvert<TValue>(object source, out TValue value)
		{
			var result = TryConvert(source, typeof(TValue), out var converted);

			value = (result) ? (TValue)converted : default(TValue);

			return result;
		}

		public bool TryConvert(object source, Type type, out object value)
		{
			// A null source counts as success, with a null value.
			if (source == null)
			{
				value = null;
				return true;
			}

			try
			{
				value = Convert(source, type);

				return true;
			}
			catch (Exception)
			{
				value = null;

				return false;
			}
		}
	}
}
