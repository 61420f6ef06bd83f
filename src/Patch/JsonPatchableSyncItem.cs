/*
 * Lets a sync item act as a JSON Patch against an earlier copy of the same concrete type.
 * CreatePatchFrom diffs the base item's JSON against this item's, with the identity, deletion,
 * revision and modified-date properties stripped, and returns a patch item only when it saves
 * enough bytes. ApplyPatchTo runs those operations on a base item and rebuilds a whole item from
 * the result. A hash of the expected patched JSON travels as the patch check and is compared after
 * applying, so a result that differs from the intended target throws.
 */
using System;
using System.Globalization;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync.Patch
{
	public abstract class JsonPatchableSyncItem<TSyncItem> : SyncItem, IPatchableSyncItem
		where TSyncItem : JsonPatchableSyncItem<TSyncItem>, new()
	{
		[JsonProperty(PropertyName = "patch", NullValueHandling = NullValueHandling.Ignore)]
		public SyncItemPatch Patch { get; set; }

		[JsonProperty(PropertyName = "patchCheck", NullValueHandling = NullValueHandling.Ignore)]
		public string PatchCheck { get; set; }

		public bool IsPatch()
		{
			return Patch != null;
		}

		public long? GetPatchedRevisionNumber()
		{
			if (Patch == null)
				return null;

			// The patch holds its own revision only when the base revision differed from this
			// item's; otherwise this item's revision is returned.
			return Patch.RevisionNumber ?? RevisionNumber;
		}

		public bool ShouldCreatePatch()
		{
			// Only a whole item can produce a patch, matching the check at the start of
			// CreatePatchFrom.
			return Patch == null;
		}

		public SyncItem ApplyPatchTo(SyncItem item)
		{
			// check for invalid arguments
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			if (Patch == null)
				throw new InvalidOperationException("This item is not a patch.");

			// check the base item
			var patchableItem = item as TSyncItem;
			// The exact runtime type must match, not merely TSyncItem, so an item of a derived
			// type cannot be patched as its base.
			if (patchableItem == null || patchableItem.GetType() != GetType())
				throw new ArgumentException("The item is the wrong type.");
			if (patchableItem.Patch != null)
				throw new InvalidOperationException("A patch cannot be applied to a patch.");

			// apply the patch
			var jsonPatch = JsonPatchDraft01.FromJArray(Patch.Operations);
			var token = item.ToJToken(s_jsonOutputSettings);
			// Stripping id, del, rev and mod keeps them out of the operations; they are copied
			// from this patch item onto the result afterwards.
			PrepareJTokenForPatching(token);
			// ApplyTo takes the token by reference, so whatever root it produces replaces the base
			// token.
			jsonPatch.ApplyTo(ref token);

			// verify the "patch check"
			VerifyPatchCheck(patchableItem, token);

			// reconstruct sync item with properties from current item
			var patchedItem = JsonUtility.FromJToken<TSyncItem>(token, s_jsonInputSettings);
			// The patched JSON lacks the stripped properties, so the patch item's identity,
			// deletion flag, revision and modified date are set on the result.
			patchedItem.Id = Id;
			patchedItem.IsDeleted = IsDeleted;
			patchedItem.RevisionNumber = RevisionNumber;
			patchedItem.ModifiedDate = ModifiedDate;
			return patchedItem;
		}

		protected virtual void VerifyPatchCheck(TSyncItem patchableItem, JToken patched)
		{
			// A missing check throws rather than being skipped, so every applied patch must carry
			// a hash to compare against.
			var patchCheck1 = PatchCheck;
			if (patchCheck1 == null)
				throw new JsonPatchException("The patch check is missing.");
			var patchCheck2 = CreatePatchCheck(patched);
			if (patchCheck1 != patchCheck2)
				throw new SyncItemPatchException(StringUtility.FormatInvariant("The patch check is incorrect. '{0}' should be '{1}'", patchCheck1, patchCheck2), patchableItem, this);
		}

		public SyncItem CreatePatchFrom(SyncItem item)
		{
			// check for invalid arguments
			if (item == null)
				throw new ArgumentNullException(nameof(item));
			if (Patch != null)
				throw new InvalidOperationException("A patch cannot be created from a patch.");

			// check base item
			var patchableItem = item as TSyncItem;
			if (patchableItem == null || patchableItem.GetType() != GetType())
				throw new ArgumentException("The item is the wrong type.");
			if (patchableItem.Patch != null)
				throw new InvalidOperationException("A patch cannot be created from a patch.");

			// prepare the tokens for creating the patch
			var fromToken = (JObject) patchableItem.ToJToken(s_jsonOutputSettings);
			PrepareJTokenForPatching(fromToken);
			var toToken = (JObject) this.ToJToken(s_jsonOutputSettings);
			PrepareJTokenForPatching(toToken);

			// create the patch
			var newRevisionNumber = item.RevisionNumber != RevisionNumber ? item.RevisionNumber : null;
			var jsonPatch = JsonPatchDraft01.Create(fromToken, toToken);

			// don't return a patch that saves too little
			var byteCountSaved = jsonPatch.ByteCountSaved;
			// Thirty bytes are deducted from the raw saving: 1100 saved gives 1070, which passes
			// the default 1024 minimum, while 1050 gives 1020 and yields null. A null saving
			// compares false, so the patch is kept.
			var netByteCountSaved = byteCountSaved.HasValue ? byteCountSaved.GetValueOrDefault() - 30 : (int?) null;
			if (netByteCountSaved < MinimumRequiredByteCountSaved)
				return null;

			var operations = jsonPatch.ToJArray();

			var patch = new TSyncItem
			{
				Id = Id,
				IsDeleted = IsDeleted,
				RevisionNumber = RevisionNumber,
				ModifiedDate = ModifiedDate,
				Patch = new SyncItemPatch
				{
					RevisionNumber = newRevisionNumber,
					Operations = operations,
				},
				PatchCheck = CreatePatchCheck(toToken),
			};
			return patch;
		}

		public static string CreatePatchCheck(JToken token)
		{
			// The persistent hash is written as eight uppercase hex digits, so 0x1A2B becomes
			// 00001A2B.
			return token.GetPersistentHashCode().ToString("X08", CultureInfo.InvariantCulture);
		}

		protected virtual int MinimumRequiredByteCountSaved => 1024;

		protected override bool IsEquivalentToCore(SyncItem other)
		{
			// Two items match here only when their patches are equivalent and their patch checks
			// are equal.
			var otherItem = other as TSyncItem;
			return otherItem != null &&
				Equivalence.AreEquivalent(Patch, otherItem.Patch) &&
				PatchCheck == otherItem.PatchCheck;
		}

		static readonly JsonInputSettings s_jsonInputSettings = SyncJsonUtility.CreateInputSettings<TSyncItem>();
		static readonly JsonOutputSettings s_jsonOutputSettings = SyncJsonUtility.CreateOutputSettings<TSyncItem>();

		protected JsonPatchableSyncItem()
		{
		}

		protected JsonPatchableSyncItem(JsonPatchableSyncItem<TSyncItem> item)
			: base(item)
		{
			// The patch is deep-cloned so the copy does not share its operation array with the
			// source.
			if (item.Patch != null)
				Patch = item.Patch.Clone();
			PatchCheck = item.PatchCheck;
		}

		private static void PrepareJTokenForPatching(JToken token)
		{
			// remove ignored properties from the token
			var obj = (JObject) token;
			// Remove does nothing when a property is absent, so items that omit any of these still
			// work.
			obj.Remove("id");
			obj.Remove("del");
			obj.Remove("rev");
			obj.Remove("mod");
		}
	}
}
