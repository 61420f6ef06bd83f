/*
 * Holds one conflict for a submitted item as up to four versions of it plus a recommended
 * resolution, serialized under short JSON names with null fields left out. Cast retypes all
 * versions together, and CanCast tells beforehand whether that cast can succeed. ToMergeTriple
 * orders the submitted and conflicting versions by modified date for merging, keeping the original
 * as the common base.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using Libronix.Utility;
using Libronix.Utility.Json;

namespace Lorvinix.Sync
{
	public class SyncConflict<TSyncItem> where TSyncItem : SyncItem
	{
		[JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
		public string SubmittedItemId { get; set; }

		/// <summary>
		/// Left out of the output whenever it equals MergeItems.
		/// </summary>
		[JsonProperty("do", DefaultValueHandling = DefaultValueHandling.Ignore), DefaultValue(SyncConflictResolution.MergeItems)]
		public SyncConflictResolution Recommendation { get; set; }

		[JsonProperty("orig", NullValueHandling = NullValueHandling.Ignore)]
		public TSyncItem OriginalItem { get; set; }

		[JsonProperty("con", NullValueHandling = NullValueHandling.Ignore)]
		public TSyncItem ConflictingItem { get; set; }

		[JsonProperty("sub", NullValueHandling = NullValueHandling.Ignore)]
		public TSyncItem SubmittedItem { get; set; }

		[JsonProperty("rec", NullValueHandling = NullValueHandling.Ignore)]
		public TSyncItem RecommendedItem { get; set; }

		/// <summary>
		/// Each version is cast through object, so a non-null version that is not a T throws
		/// InvalidCastException, while null versions stay null.
		/// </summary>
		public SyncConflict<T> Cast<T>()
			where T : SyncItem
		{
			return new SyncConflict<T>
			{
				SubmittedItemId = SubmittedItemId,
				Recommendation = Recommendation,
				OriginalItem = (T)(object)OriginalItem,
				ConflictingItem = (T)(object)ConflictingItem,
				SubmittedItem = (T)(object)SubmittedItem,
				RecommendedItem = (T)(object)RecommendedItem
			};
		}

		public bool CanCast<T>()
			where T : SyncItem
		{
			return (OriginalItem == null || OriginalItem is T) &&
				(ConflictingItem == null || ConflictingItem is T) &&
				(SubmittedItem == null || SubmittedItem is T) &&
				(RecommendedItem == null || RecommendedItem is T);
		}

		public MergeTriple<TSyncItem> ToMergeTriple()
		{
			// Original may be null, but both competing versions are required.
			if (ConflictingItem == null)
				throw new InvalidOperationException("ConflictingItem must not be null when converting to a MergeTriple.");
			if (SubmittedItem == null)
				throw new InvalidOperationException("SubmittedItem must not be null when converting to a MergeTriple.");

			// Ties go to the submitted item: equal ModifiedDate values make it Newer and the
			// conflicting item Older.
			bool submittedItemIsNewest = SubmittedItem.ModifiedDate >= ConflictingItem.ModifiedDate;

			return new MergeTriple<TSyncItem>
			{
				Original = OriginalItem,
				Newer = submittedItemIsNewest ? SubmittedItem : ConflictingItem,
				Older = submittedItemIsNewest ? ConflictingItem : SubmittedItem
			};
		}

		public override string ToString()
		{
			return JsonUtility.ToJson(this);
		}
	}
}
