// Stand-in for the outside Libronix.Utility.Json.Converters library: a typed converter base and the
// ISO 8601 DateTimeOffset converter that the sync library names.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Libronix.Utility.Json.Converters
{
	public abstract class JsonConverterBase<T> : JsonConverter
	{
		protected abstract void WriteCore(JsonWriter writer, T value, JsonSerializer serializer);

		protected abstract T ReadCore(JsonReader reader, JsonSerializer serializer);

		public override bool CanConvert(Type objectType) => objectType == typeof(T) || Nullable.GetUnderlyingType(objectType) == typeof(T);

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value == null)
				writer.WriteNull();
			else
				WriteCore(writer, (T) value, serializer);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null && (!objectType.IsValueType || Nullable.GetUnderlyingType(objectType) != null))
				return null;
			return ReadCore(reader, serializer);
		}
	}

	public sealed class IsoDateTimeOffsetJsonConverter : JsonConverterBase<DateTimeOffset>
	{
		protected override void WriteCore(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer) =>
			writer.WriteValue(value.ToString("o", CultureInfo.InvariantCulture));

		protected override DateTimeOffset ReadCore(JsonReader reader, JsonSerializer serializer)
		{
			if (reader.Value is DateTimeOffset value)
				return value;
			if (reader.Value is DateTime dateTime)
				return new DateTimeOffset(dateTime);
			if (reader.TokenType != JsonToken.String)
				throw new JsonSerializationException("Expected an ISO 8601 date string.");
			return DateTimeOffset.Parse((string) reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}
	}
}
