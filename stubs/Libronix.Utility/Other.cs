// Stand-in for the outside Libronix.Utility.IfNotNull and Sytato.Utility libraries: the extensions that
// the sync library calls, handing on to the Libronix.Utility code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;
using LibronixEnumerable = Libronix.Utility.EnumerableUtility;
using LibronixJson = Libronix.Utility.Json.JsonUtility;

namespace Libronix.Utility.IfNotNull
{
	public static class IfNotNullUtility
	{
		public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> func) where T : class => value == null ? default : func(value);

		public static TResult IfNotNull<T, TResult>(this T? value, Func<T, TResult> func) where T : struct => value.HasValue ? func(value.Value) : default;
	}
}

namespace Sytato.Utility
{
	public static class EnumerableUtility
	{
		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> sequence) => LibronixEnumerable.EmptyIfNull(sequence);

		public static ReadOnlyCollection<T> NullIfEmpty<T>(this IEnumerable<T> sequence) => LibronixEnumerable.NullIfEmpty(sequence);

		public static HashSet<T> ToSet<T>(this IEnumerable<T> sequence) => LibronixEnumerable.ToSet(sequence);

		public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> sequence, Func<T, TKey> keySelector)
		{
			var keys = new HashSet<TKey>();
			return sequence.Where(x => keys.Add(keySelector(x)));
		}
	}
}

namespace Sytato.Utility.Json
{
	public static class JsonUtility
	{
		public static JToken ToJToken(this object value) => LibronixJson.ToJToken(value);

		public static int ToJsonByteCount(this object value) => LibronixJson.ToJsonByteCount(value);

		public static byte[] ToCompressedJson(this object value) => LibronixJson.ToCompressedJson(value);

		public static T FromCompressedJson<T>(byte[] data) => LibronixJson.FromCompressedJson<T>(data);
	}
}
