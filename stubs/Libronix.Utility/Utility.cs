// Stand-in for the outside Libronix.Utility library: the general helpers that the sync library
// calls, with only the members it calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Libronix.Utility.Logging;

namespace Libronix.Utility
{
	public static class StringUtility
	{
		public static string FormatInvariant(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

		public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);

		public static bool IsNullOrWhiteSpace(string value) => string.IsNullOrWhiteSpace(value);

		public static string Join(this IEnumerable<string> values, string separator) => string.Join(separator, values);

		public static string Truncate(this string value, int maxLength) => value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
	}

	public static class ListUtility
	{
		public static ReadOnlyCollection<T> CreateReadOnlyCollection<T>(params T[] items) => new ReadOnlyCollection<T>((T[]) items.Clone());
	}

	public static class EnumerableUtility
	{
		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> sequence) => sequence ?? Enumerable.Empty<T>();

		public static ReadOnlyCollection<T> NullIfEmpty<T>(this IEnumerable<T> sequence)
		{
			var list = sequence?.ToReadOnlyCollection();
			return list == null || list.Count == 0 ? null : list;
		}

		public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> sequence) => sequence.ToList().AsReadOnly();

		public static HashSet<T> ToSet<T>(this IEnumerable<T> sequence) => new HashSet<T>(sequence);

		public static IEnumerable<string> ToStrings<T>(this IEnumerable<T> sequence) => sequence.Select(x => x?.ToString());

		public static IEnumerable<ReadOnlyCollection<T>> EnumerateBatches<T>(this IEnumerable<T> sequence, Func<T, bool> startsNewBatch)
		{
			var batch = new List<T>();
			foreach (var item in sequence)
			{
				if (startsNewBatch(item) && batch.Count != 0)
				{
					yield return batch.AsReadOnly();
					batch = new List<T>();
				}
				batch.Add(item);
			}
			if (batch.Count != 0)
				yield return batch.AsReadOnly();
		}

		public static IEnumerable<ReadOnlyCollection<T>> EnumerateBatches<T>(this IEnumerable<T> sequence, int batchSize)
		{
			int count = 0;
			return sequence.EnumerateBatches(_ => count++ % batchSize == 0);
		}

		public static int RemoveWhere<T>(this IList<T> list, Func<T, bool> predicate)
		{
			int removed = 0;
			for (int index = list.Count - 1; index >= 0; index--)
			{
				if (predicate(list[index]))
				{
					list.RemoveAt(index);
					removed++;
				}
			}
			return removed;
		}

		public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}

		public static ReadOnlyCollection<TResult> AsReadOnly<TSource, TResult>(this IList<TSource> list, Func<TSource, TResult> selector) => list.Select(selector).ToReadOnlyCollection();

		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
	}

	public sealed class Scope : IDisposable
	{
		public static Scope Create(Action onDispose) => new Scope(onDispose);

		public void Dispose()
		{
			var onDispose = m_onDispose;
			m_onDispose = null;
			onDispose?.Invoke();
		}

		private Scope(Action onDispose) => m_onDispose = onDispose;

		private Action m_onDispose;
	}

	public static class DisposableUtility
	{
		public static void Dispose<T>(ref T obj) where T : class, IDisposable
		{
			var disposable = obj;
			obj = null;
			disposable?.Dispose();
		}
	}

	public static class HashCodeUtility
	{
		public static int CombineHashCodes(int first, int second) => unchecked((first * 397) ^ second);
	}

	public static class ObjectUtility
	{
		public static int GetHashCode<T>(T value) => value == null ? 0 : value.GetHashCode();
	}

	public static class ComparableImpl
	{
		public static int CompareToObject<T>(T self, object obj) where T : IComparable<T>
		{
			if (obj == null)
				return 1;
			if (!(obj is T other))
				throw new ArgumentException("Object is not a " + typeof(T).Name + ".", nameof(obj));
			return self.CompareTo(other);
		}
	}

	public interface IHasEquivalence<T>
	{
		bool IsEquivalentTo(T other);
	}

	public static class Equivalence
	{
		public static bool AreEquivalent<T>(T first, T second) where T : class, IHasEquivalence<T> =>
			first == null ? second == null : second != null && first.IsEquivalentTo(second);
	}

	public class MergeTriple<T>
	{
		public T Original { get; set; }
		public T Newer { get; set; }
		public T Older { get; set; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class ObjectiveCVisibleAttribute : Attribute
	{
	}

	public abstract class DisposableService : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public static class EnumUtility
	{
		public static bool TryParse<T>(string value, out T result) where T : struct => Enum.TryParse(value, out result);
	}

	public class BatchTracker<T>
	{
		public int MaxCountPerBatch { get; set; }
		public int MaxSizePerBatch { get; set; }
		public Func<T, int> ItemSizeGetter { get; set; }

		// Returns true when the item does not fit in the current batch; it then starts the next one.
		public bool StartsNewBatch(T item)
		{
			int size = ItemSizeGetter?.Invoke(item) ?? 0;
			bool startsNew = m_count != 0 &&
				((MaxCountPerBatch > 0 && m_count >= MaxCountPerBatch) || (MaxSizePerBatch > 0 && m_size + size > MaxSizePerBatch));
			if (startsNew)
				m_count = m_size = 0;
			m_count++;
			m_size += size;
			return startsNew;
		}

		private int m_count;
		private int m_size;
	}

	public sealed class UrlEncodingSettings
	{
		public char EncodedBytePrefixChar { get; set; }
		public char EncodedSpaceChar { get; set; }
		public Func<char, bool> ShouldEncodeChar { get; set; }
	}

	public static class UrlEncoding
	{
		public static string Encode(string text, UrlEncodingSettings settings)
		{
			var builder = new StringBuilder();
			for (int index = 0; index < text.Length; index++)
			{
				char ch = text[index];
				if (!settings.ShouldEncodeChar(ch))
					builder.Append(ch);
				else if (ch == ' ')
					builder.Append(settings.EncodedSpaceChar);
				else
				{
					int length = char.IsHighSurrogate(ch) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
					foreach (byte b in Encoding.UTF8.GetBytes(text.Substring(index, length)))
						builder.Append(settings.EncodedBytePrefixChar).Append(b.ToString("X2", CultureInfo.InvariantCulture));
					index += length - 1;
				}
			}
			return builder.ToString();
		}
	}

	public static class ByteUtility
	{
		public static string ToString(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
	}

	public static class GuidUtility
	{
		public static string ToLowerNoDashString(this Guid guid) => guid.ToString("N");
	}

	public class GenericEventArgs<T> : EventArgs
	{
		public GenericEventArgs(T value) => Value = value;

		public T Value { get; }
	}

	public static class EventHandlerUtility
	{
		public static void Raise(this EventHandler handler, object sender) => handler?.Invoke(sender, EventArgs.Empty);

		public static void Raise<TArgs>(this EventHandler<TArgs> handler, object sender, TArgs e) => handler?.Invoke(sender, e);

		public static void Raise<T>(this EventHandler<GenericEventArgs<T>> handler, object sender, T value) => handler?.Invoke(sender, new GenericEventArgs<T>(value));
	}

	public static class Verify
	{
		public static void IsNotNull(object value)
		{
			if (value == null)
				throw new InvalidOperationException("Value must not be null.");
		}
	}

	public static class EnvironmentUtility
	{
		public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
	}

	public static class ApplicationUtility
	{
		public static void LogException(Exception exception, string message) => s_log.Error("{0}: {1}", message, exception);

		public static void LogError(string message) => s_log.Error(message);

		private static readonly Logger s_log = LogManager.GetLogger("Application");
	}
}
