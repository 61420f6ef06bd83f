// Stand-in for the outside Libronix.Utility.Json library: JSON, compressed JSON and a persistent hash
// through Newtonsoft.Json, with only the members that the sync library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Libronix.Utility.Json
{
	public class JsonInputSettings
	{
		public IEnumerable<JsonConverter> Converters { get; set; }
		public bool IgnoresExtraProperties { get; set; }
	}

	public class JsonOutputSettings
	{
		public IEnumerable<JsonConverter> Converters { get; set; }
		public bool IsIndented { get; set; }
	}

	public static class JsonUtility
	{
		public static string ToJson(this object value) => ToJson(value, null);

		public static string ToJson(this object value, JsonOutputSettings settings)
		{
			var writer = new StringWriter();
			CreateSerializer(settings).Serialize(writer, value);
			return writer.ToString();
		}

		public static T FromJson<T>(string json, JsonInputSettings settings = null)
		{
			using (var reader = new JsonTextReader(new StringReader(json)))
				return CreateSerializer(settings).Deserialize<T>(reader);
		}

		public static JToken ToJToken(this object value, JsonOutputSettings settings = null) => JToken.FromObject(value, CreateSerializer(settings));

		public static T FromJToken<T>(JToken token, JsonInputSettings settings) => token.ToObject<T>(CreateSerializer(settings));

		public static int ToJsonByteCount(this object value) => Encoding.UTF8.GetByteCount(value.ToJson());

		public static byte[] ToCompressedJson(this object value, JsonOutputSettings settings = null)
		{
			var stream = new MemoryStream();
			using (var gzip = new GZipStream(stream, CompressionMode.Compress))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(value.ToJson(settings));
				gzip.Write(bytes, 0, bytes.Length);
			}
			return stream.ToArray();
		}

		public static T FromCompressedJson<T>(byte[] data, JsonInputSettings settings = null)
		{
			using (var reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
				return FromJson<T>(reader.ReadToEnd(), settings);
		}

		public static IEqualityComparer<JToken> JTokenEqualityComparer { get; } = new JTokenEqualityComparer();

		// The same on every machine and run; an object's properties are hashed in ordinal order of their names.
		public static int GetPersistentHashCode(this JToken token)
		{
			unchecked
			{
				int hash = (int) 2166136261;
				foreach (byte b in Encoding.UTF8.GetBytes(Normalize(token).ToString(Formatting.None)))
					hash = (hash ^ b) * 16777619;
				return hash;
			}
		}

		private static JToken Normalize(JToken token)
		{
			switch (token)
			{
			case JObject obj:
				return new JObject(obj.Properties().OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => new JProperty(x.Name, Normalize(x.Value))));
			case JArray array:
				return new JArray(array.Select(Normalize));
			default:
				return token;
			}
		}

		private static JsonSerializer CreateSerializer(JsonInputSettings settings) => JsonSerializer.Create(new JsonSerializerSettings
		{
			DateParseHandling = DateParseHandling.None,
			MissingMemberHandling = settings == null || !settings.IgnoresExtraProperties ? MissingMemberHandling.Error : MissingMemberHandling.Ignore,
			Converters = settings?.Converters?.ToList() ?? new List<JsonConverter>(),
		});

		private static JsonSerializer CreateSerializer(JsonOutputSettings settings) => JsonSerializer.Create(new JsonSerializerSettings
		{
			DateParseHandling = DateParseHandling.None,
			Formatting = settings != null && settings.IsIndented ? Formatting.Indented : Formatting.None,
			Converters = settings?.Converters?.ToList() ?? new List<JsonConverter>(),
		});
	}
}
