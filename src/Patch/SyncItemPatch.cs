/*
 * Holds the JSON Patch operations and optional base revision carried by a patch item, with
 * content-based equivalence and a deep-copying clone.
 */
using System;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync.Patch
{
	public sealed class SyncItemPatch : IHasEquivalence<SyncItemPatch>
	{
		[JsonProperty(PropertyName = "rev", NullValueHandling = NullValueHandling.Ignore)]
		public long? RevisionNumber { get; set; }

		[JsonProperty(PropertyName = "ops", NullValueHandling = NullValueHandling.Ignore)]
		public JArray Operations { get; set; }

		public bool IsEquivalentTo(SyncItemPatch other)
		{
			// Operations are compared by their JSON content, not by reference.
			return RevisionNumber == other.RevisionNumber && JsonUtility.JTokenEqualityComparer.Equals(Operations, other.Operations);
		}

		public SyncItemPatch Clone()
		{
			var clone = new SyncItemPatch { RevisionNumber = RevisionNumber };
			if (Operations != null)
				clone.Operations = (JArray) Operations.DeepClone();
			return clone;
		}
	}
}
