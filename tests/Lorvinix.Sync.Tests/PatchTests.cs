/*
 * Checks item patches: building one from a previous revision, its JSON round trip, and the patch
 * check that guards applying it. It also covers the cases that refuse to build or apply a patch,
 * the JSON Patch operations underneath, and the archive helpers that turn items into stored rows
 * and back. Previous supplies a fixed base item whose long body makes a patch worth creating.
 */
using System;
using System.Linq;
using Libronix.Utility.Json;
using Lorvinix.Sync.Patch;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	public class PatchTests
	{
		/// <summary>
		/// Revision 4, a long body and a Tag let one edit replace, remove and keep properties all
		/// at once.
		/// </summary>
		static DocumentItem Previous() => new DocumentItem { Id = "d", RevisionNumber = 4, ModifiedDate = TestDates.At(1), Title = "old", Body = DocumentItem.LongText('a'), Tag = "t" };

		[Fact]
		public void PatchFromPreviousRevisionAppliesBackToTheEditedItem()
		{
			var previous = Previous();
			// Title is replaced, Tag removed, Body kept; the edited item is at a newer revision.
			var edited = new DocumentItem { Id = "d", RevisionNumber = 5, ModifiedDate = TestDates.At(2), Title = "new", Body = DocumentItem.LongText('a') };

			// The patch records the base revision 4, not the edited revision 5. It leaves out Body
			// because Body did not change, and it is not itself a candidate for patching.
			var patch = (DocumentItem) edited.CreatePatchFrom(previous);
			Assert.True(patch.IsPatch());
			Assert.Equal(4, patch.Patch.RevisionNumber);
			Assert.Equal(4, patch.GetPatchedRevisionNumber());
			Assert.False(patch.ShouldCreatePatch());
			Assert.Null(patch.Body);

			// Reading the JSON back with the sync input settings keeps patchCheck, so the copy
			// equals the patch and still applies to the base to give the edited item.
			var roundTripped = JsonUtility.FromJson<DocumentItem>(patch.ToJson(), SyncJsonUtility.CreateInputSettings<DocumentItem>());
			Assert.Contains("\"patchCheck\":", patch.ToJson());
			Assert.True(roundTripped.IsEquivalentTo(patch));

			var applied = roundTripped.ApplyPatchTo(previous);
			Assert.True(applied.IsEquivalentTo(edited));
		}

		[Fact]
		public void PropertyAddedBetweenOthersStillMatchesThePatchCheck()
		{
			// The patch appends Title at the end of the object, while the item writes it first.
			var previous = new DocumentItem { Id = "d", RevisionNumber = 1, Body = DocumentItem.LongText('b'), Tag = "x" };
			// Base and edit share revision 1, and the patch then names no base revision.
			var edited = new DocumentItem { Id = "d", RevisionNumber = 1, Title = "between", Body = DocumentItem.LongText('b'), Tag = "x" };

			var patch = (DocumentItem) edited.CreatePatchFrom(previous);
			Assert.Null(patch.Patch.RevisionNumber);
			Assert.True(patch.ApplyPatchTo(previous).IsEquivalentTo(edited));
		}

		[Fact]
		public void SmallSavingsWrongChecksAndWrongItemsAreRefused()
		{
			var small = new DocumentItem { Id = "s", Title = "a" };
			// Items this small give no patch at all: CreatePatchFrom returns null.
			Assert.Null(new DocumentItem { Id = "s", Title = "b" }.CreatePatchFrom(small));

			var previous = Previous();
			var edited = (DocumentItem) previous.Clone();
			edited.Title = "new";
			var patch = (DocumentItem) edited.CreatePatchFrom(previous);

			patch.PatchCheck = "00000000";
			// A patch check that does not match throws SyncItemPatchException, while a missing
			// check fails with a JsonPatchException.
			Assert.Throws<SyncItemPatchException>(() => patch.ApplyPatchTo(previous));
			patch.PatchCheck = null;
			Assert.Throws<JsonPatchException>(() => patch.ApplyPatchTo(previous));

			// A patch cannot be patched or used as a base, a full item cannot be applied, and the
			// base must be a non-null item of the same type.
			Assert.Throws<InvalidOperationException>(() => patch.CreatePatchFrom(previous));
			Assert.Throws<InvalidOperationException>(() => edited.CreatePatchFrom(patch));
			Assert.Throws<InvalidOperationException>(() => edited.ApplyPatchTo(previous));
			Assert.Throws<ArgumentException>(() => edited.CreatePatchFrom(new NoteItem { Id = "d" }));
			Assert.Throws<ArgumentNullException>(() => edited.CreatePatchFrom(null));
		}

		[Fact]
		public void JsonPatchOperationsThatDoNotApplyThrow()
		{
			JToken target = JObject.Parse("{\"a\":1,\"list\":[1,2]}");
			// The add inserts 9 at list index 1, which moves 2 to index 2, and the remove drops a.
			JsonPatchDraft01.FromJArray(JArray.Parse("[{\"op\":\"add\",\"path\":\"/list/1\",\"value\":9},{\"op\":\"remove\",\"path\":\"/a\"}]")).ApplyTo(ref target);
			Assert.Equal("{\"list\":[1,9,2]}", target.ToString(Newtonsoft.Json.Formatting.None));

			// Each operation fails against the patched target: an add over the existing list, a
			// remove of a missing member, a replace under a missing parent, and a replace past the
			// end of the list. A patch built from an array reports no bytes saved.
			foreach (string operations in new[]
			{
				"[{\"op\":\"add\",\"path\":\"/list\",\"value\":1}]",
				"[{\"op\":\"remove\",\"path\":\"/missing\"}]",
				"[{\"op\":\"replace\",\"path\":\"/missing/x\",\"value\":1}]",
				"[{\"op\":\"replace\",\"path\":\"/list/5\",\"value\":1}]",
			})
			{
				var patch = JsonPatchDraft01.FromJArray(JArray.Parse(operations));
				Assert.Null(patch.ByteCountSaved);
				Assert.Throws<JsonPatchException>(() => patch.ApplyTo(ref target));
			}
			// Operations that lack a field they need are refused while parsing: a move with no
			// from and an add with no value.
			Assert.Throws<JsonPatchException>(() => JsonPatchDraft01.FromJArray(JArray.Parse("[{\"op\":\"move\",\"path\":\"/a\"}]")));
			Assert.Throws<JsonPatchException>(() => JsonPatchDraft01.FromJArray(JArray.Parse("[{\"op\":\"add\",\"path\":\"/a\"}]")));
		}

		/// <summary>
		/// Minimal row and entity types for the archive helpers. Entity returns fixed values that
		/// the helper copies into the item.
		/// </summary>
		sealed class ArchivedEntity : ISyncServerArchivedEntity
		{
			public string SyncId { get; set; }
			public int UserId { get; set; }
			public string ClientId { get; set; }
			public DateTimeOffset ModifiedDate { get; set; }
			public long RevisionNumber { get; set; }
			public bool IsDeleted { get; set; }
			public byte[] CompressedJson { get; set; }
			public DateTime UploadDate { get; set; }
		}

		sealed class Entity : ISimpleSyncServerEntity
		{
			public string GetSyncItemId() => "e1";
			public string ClientId => "c";
			public bool IsDeleted => true;
			public DateTimeOffset ModifiedDate => TestDates.At(9);
			public long RevisionNumber => 12;
		}

		[Fact]
		public void ArchiveRoundTripsAnItem()
		{
			var note = new NoteItem { Id = "n", RevisionNumber = 2, ModifiedDate = TestDates.At(3), Text = "archived" };
			var ids = new SyncClientIds { ClientId = "c1", UserId = "17" };
			// The row takes revision 8 from the argument, not the item's revision 2. It parses the
			// user id 17 from its string and keeps the item's id and date.
			var archived = SyncServerArchiveUtility.CreateArchiveFromSyncItem<ArchivedEntity>(note, 8, ids);
			Assert.Equal(("n", 17, "c1", 8L, TestDates.At(3)), (archived.SyncId, archived.UserId, archived.ClientId, archived.RevisionNumber, archived.ModifiedDate));

			archived.IsDeleted = true;
			// Restoring reads the row's deleted flag and revision into a new note. The source note
			// still has revision 2 afterwards.
			var restored = SyncServerArchiveUtility.CreateSyncItemFromArchive<NoteItem>(archived);
			Assert.Equal(("n", 8L, TestDates.At(3), true, "archived"), (restored.Id, restored.RevisionNumber.Value, restored.ModifiedDate.Value, restored.IsDeleted, restored.Text));
			Assert.Equal(2, note.RevisionNumber);

			// The factory supplies the item's content, and the id, revision, date and deleted flag
			// come from the entity.
			var fromEntity = SyncServerArchiveUtility.CreateSyncItemFromEntity(new Entity(), (Entity x) => new NoteItem { Text = "made" });
			Assert.Equal(("e1", 12L, TestDates.At(9), true, "made"), (fromEntity.Id, fromEntity.RevisionNumber.Value, fromEntity.ModifiedDate.Value, fromEntity.IsDeleted, fromEntity.Text));

			// A null item, a negative revision and a factory that returns null are each refused.
			Assert.Throws<ArgumentNullException>(() => SyncServerArchiveUtility.CreateArchiveFromSyncItem<ArchivedEntity>(null, 1, ids));
			Assert.Throws<ArgumentOutOfRangeException>(() => SyncServerArchiveUtility.CreateArchiveFromSyncItem<ArchivedEntity>(note, -1, ids));
			Assert.Throws<InvalidOperationException>(() => SyncServerArchiveUtility.CreateSyncItemFromEntity(new Entity(), (Entity x) => (NoteItem) null));
		}
	}
}
