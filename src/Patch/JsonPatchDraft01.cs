/*
 * Builds, reads and applies JSON patches of add, remove and replace operations on slash-separated
 * pointer paths. Create diffs two objects through AddDifferences and measures the UTF-8 bytes the
 * patch saves, and FromJArray checks each entry with ReadOperation. ApplyTo walks each decoded
 * path to its parent with GetChild. Apply then changes that object or array in place once the
 * member's existence suits the operation, so when one operation throws, the earlier ones stay
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Libronix.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync.Patch
{
	/// <summary>
	/// A JSON patch (draft 01): add, remove and replace operations whose paths are JSON pointers.
	/// An add fails where the member already exists; a remove or replace fails where it does not.
	/// </summary>
	public sealed class JsonPatchDraft01
	{
		/// <summary>
		/// Creates the patch that turns <paramref name="from"/> into <paramref name="to"/>.
		/// </summary>
		public static JsonPatchDraft01 Create(JObject from, JObject to)
		{
			var operations = new List<Operation>();
			AddDifferences("", from, to, operations);
			var patch = new JsonPatchDraft01(operations);
			// The saving is negative when the operations outgrow the target: for a target of
			// {"a":1}, which is 7 bytes, a single replace of /a already takes far more than 7
			// bytes.
			patch.ByteCountSaved = GetByteCount(to) - GetByteCount(patch.ToJArray());
			return patch;
		}

		/// <summary>
		/// Reads the operations of a patch.
		/// </summary>
		public static JsonPatchDraft01 FromJArray(JArray operations)
		{
			if (operations == null)
				throw new ArgumentNullException(nameof(operations));

			// The first entry that does not read throws JsonPatchException, so no patch comes back
			// for a partly valid array.
			return new JsonPatchDraft01(operations.Select(ReadOperation).ToList());
		}

		/// <summary>
		/// The UTF-8 JSON size of the patched object less that of the operations; null if the patch was read.
		/// </summary>
		public int? ByteCountSaved { get; private set; }

		public JArray ToJArray()
		{
			return new JArray(m_operations.Select(x =>
			{
				var obj = new JObject
				{
					{ "op", x.Kind.ToString().ToLowerInvariant() },
					{ "path", x.Path },
				};
				// Remove operations carry no value, so only the others get one; the clone keeps
				// edits to the returned array away from the stored value.
				if (x.Kind != JsonPatchOperationKind.Remove)
					obj.Add("value", x.Value.DeepClone());
				return obj;
			}));
		}

		/// <summary>
		/// Applies the operations in order; throws <see cref="JsonPatchException"/> when one does not apply.
		/// </summary>
		public void ApplyTo(ref JToken token)
		{
			foreach (var operation in m_operations)
			{
				// Skipping one segment drops the empty text before the leading slash, and "~1" is
				// decoded before "~0" so that "~01" gives "~1" rather than "/". Thus "/a~1b/c"
				// gives a/b then c, "" gives no segment, and "/" gives one empty name.
				var names = operation.Path.Split('/').Skip(1).Select(x => x.Replace("~1", "/").Replace("~0", "~")).ToList();
				if (names.Count == 0)
				{
					// An empty path names the whole document; the replace swaps the caller's token
					// through the ref parameter.
					if (operation.Kind != JsonPatchOperationKind.Replace)
						throw new JsonPatchException("Only replace applies to the whole document.");
					token = operation.Value.DeepClone();
					continue;
				}

				var parent = token;
				foreach (string name in names.Take(names.Count - 1))
					parent = GetChild(parent, name) ?? throw new JsonPatchException(StringUtility.FormatInvariant("The path '{0}' does not exist.", operation.Path));
				Apply(operation, parent, names[names.Count - 1]);
			}
		}

		private static void Apply(Operation operation, JToken parent, string name)
		{
			bool exists = GetChild(parent, name) != null;
			// For an add into an array, any index from 0 to Count, or "-" for the end, is a free
			// insertion point: with two elements, "2" appends and "3" throws. Otherwise add needs
			// a missing member, and remove or replace need an existing one.
			if (parent is JArray array && operation.Kind == JsonPatchOperationKind.Add)
				exists = !(name == "-" || TryGetIndex(name, array.Count + 1, out _));
			if (exists != (operation.Kind != JsonPatchOperationKind.Add))
				throw new JsonPatchException(StringUtility.FormatInvariant("The {0} operation does not apply at '{1}'.", operation.Kind, operation.Path));

			if (parent is JObject obj)
			{
				if (operation.Kind == JsonPatchOperationKind.Remove)
					obj.Remove(name);
				else
					obj[name] = operation.Value.DeepClone();
			}
			else
			{
				var list = (JArray) parent;
				int index = name == "-" ? list.Count : int.Parse(name, CultureInfo.InvariantCulture);
				if (operation.Kind == JsonPatchOperationKind.Add)
					list.Insert(index, operation.Value.DeepClone());
				else if (operation.Kind == JsonPatchOperationKind.Remove)
					list.RemoveAt(index);
				else
					list[index] = operation.Value.DeepClone();
			}
		}

		private static JToken GetChild(JToken parent, string name)
		{
			if (parent is JObject obj)
				return obj.TryGetValue(name, out var value) ? value : null;
			if (parent is JArray array && TryGetIndex(name, array.Count, out int index))
				return array[index];
			return null;
		}

		private static bool TryGetIndex(string name, int count, out int index)
		{
			// NumberStyles.None rejects signs and spaces, and the round trip rejects leading
			// zeros, so "01" is no index; count is an exclusive limit.
			return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < count &&
				index.ToString(CultureInfo.InvariantCulture) == name;
		}

		private static void AddDifferences(string path, JToken from, JToken to, List<Operation> operations)
		{
			// Only two objects are compared member by member; arrays, primitives and changes of
			// type become one replace of the whole value. From {"a":1,"b":[1]} to
			// {"b":[1,2],"c":true} this gives remove /a, replace /b and add /c, with removals
			// first.
			if (from is JObject fromObject && to is JObject toObject)
			{
				foreach (var property in fromObject.Properties().Where(x => toObject.Property(x.Name) == null))
					operations.Add(new Operation(JsonPatchOperationKind.Remove, path + "/" + Escape(property.Name), null));
				foreach (var property in toObject.Properties())
				{
					// A member holding JSON null still gives a token, so only a missing member
					// becomes an add; the added value is kept by reference and cloned later by
					// ToJArray or Apply.
					var fromValue = fromObject.Property(property.Name)?.Value;
					if (fromValue == null)
						operations.Add(new Operation(JsonPatchOperationKind.Add, path + "/" + Escape(property.Name), property.Value));
					else
						AddDifferences(path + "/" + Escape(property.Name), fromValue, property.Value, operations);
				}
			}
			else if (!JToken.DeepEquals(from, to))
			{
				operations.Add(new Operation(JsonPatchOperationKind.Replace, path, to));
			}
		}

		private static Operation ReadOperation(JToken token)
		{
			var obj = token as JObject;
			string op = (string) obj?["op"];
			string path = (string) obj?["path"];
			JsonPatchOperationKind kind;
			// A non-object entry fails on the null path. The path must be empty or start with '/',
			// and the op must be a kind name in lowercase, so "Add" fails. Every kind but remove
			// needs a value member, which may hold JSON null.
			if (path == null || (path.Length != 0 && path[0] != '/') || !Enum.TryParse(op, true, out kind) || kind.ToString().ToLowerInvariant() != op ||
				(kind != JsonPatchOperationKind.Remove && obj.Property("value") == null))
			{
				throw new JsonPatchException(StringUtility.FormatInvariant("Invalid JSON patch operation: {0}", token.ToString(Formatting.None)));
			}
			return new Operation(kind, path, obj["value"]);
		}

		/// <summary>
		/// Tildes are escaped before slashes so that the "~1" made from a slash is not escaped
		/// again: "a/b~" gives "a~1b~0".
		/// </summary>
		private static string Escape(string name) => name.Replace("~", "~0").Replace("/", "~1");

		private static int GetByteCount(JToken token) => Encoding.UTF8.GetByteCount(token.ToString(Formatting.None));

		private JsonPatchDraft01(List<Operation> operations)
		{
			m_operations = operations;
		}

		private sealed class Operation
		{
			public Operation(JsonPatchOperationKind kind, string path, JToken value)
			{
				Kind = kind;
				Path = path;
				Value = value;
			}

			public JsonPatchOperationKind Kind { get; }
			public string Path { get; }
			public JToken Value { get; }
		}

		private readonly List<Operation> m_operations;
	}
}
