/*
 * Runs the same sync-server scenarios against two test repositories that share one in-memory
 * revision store, chosen by the simple flag: revisions and conflicts, paged downloads, patches in
 * both directions, and requested items and tombstones. Each test builds a server through
 * CreateServer, names clients through Client and sends items through Submit. After feeds a
 * download's milestone back so that the next download returns only later changes. The assertions
 * fix the numbering: each submit that stores items raises the revision by one, and the final
 * milestone is one past the last stored revision.
 */
using System.Linq;
using Lorvinix.Sync.Server;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	public class DatabaseServerTests
	{
		/// <summary>
		/// Each call wraps a fresh RevisionStore, so every server starts empty. createsPatches is
		/// passed to either repository and is set only by the patch test.
		/// </summary>
		static SyncServer CreateServer<T>(bool simple, bool createsPatches = false)
			where T : SyncItem, new()
		{
			var store = new RevisionStore<T>();
			return new SyncServer(simple ? new TestSimpleRepository<T>(store, createsPatches) : (ISyncServerRepository) new TestDatabaseRepository<T>(store, createsPatches));
		}

		/// <summary>
		/// A null revision marks the note as new to the server. The minute sets the modified date,
		/// which decides conflicts below: minute 9 beats minute 3.
		/// </summary>
		static NoteItem Note(string id, string text, long? revision = null, int minute = 0) =>
			new NoteItem { Id = id, Text = text, RevisionNumber = revision, ModifiedDate = TestDates.At(minute) };

		static SyncClientIds Client(SyncServer server, string clientId) => new SyncClientIds { ServerId = server.ServerId, ClientId = clientId };

		static SyncSubmitResult<SyncItem> Submit(SyncServer server, SyncClientIds clientIds, System.Collections.Generic.IEnumerable<SyncItem> items, bool canPatch = false) =>
			server.SubmitItems(clientIds, items, new SyncSubmitItemsSettings { CanPatch = canPatch });

		/// <summary>
		/// Carries only the item milestone into the next download, so permissions play no part in
		/// these tests.
		/// </summary>
		static SyncMilestones After(SyncLatestItemsResult<SyncItem> result) => new SyncMilestones { ItemMilestone = result.ItemMilestone };

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SubmitUpdateSameClientEditAndConflict(bool simple)
		{
			var server = CreateServer<NoteItem>(simple);
			var c1 = Client(server, "c1");
			var c2 = Client(server, "c2");

			// The items are submitted out of id order, yet both the successful ids and the
			// download come back sorted by id. Both new items share revision 1.
			var first = Submit(server, c1, new[] { Note("b", "bee"), Note("a", "one") });
			Assert.Equal(new[] { "a", "b" }, first.SuccessfulItemIds);
			Assert.Equal(1, first.NewRevisionNumber);
			var latest = server.GetLatestItems(c2, null, null);
			Assert.Equal(new[] { "a", "b" }, latest.Items.Select(x => x.Id));
			Assert.True(SyncServerUtility.AreValidLatestItems(latest));

			// c2 edits a from revision 1, which gives revision 2.
			Assert.Equal(2, Submit(server, c2, new[] { Note("a", "two", 1, 2) }).NewRevisionNumber);
			// The same client's later edit from a stale revision overwrites its own revision.
			Assert.Equal(new[] { "a" }, Submit(server, c2, new[] { Note("a", "three", 1, 3) }).SuccessfulItemIds);
			// Another client's stale, older edit is a conflict.
			var conflict = Submit(server, c1, new[] { Note("a", "old", 1, 1) }).Conflicts.Single();
			// The recommendation keeps the server's copy. The conflicting item holds c2's text
			// three at revision 3, which shows that c2's stale edit took revision 3 and that the
			// refused submit stored nothing.
			Assert.Equal(SyncConflictResolution.OverwriteClientItem, conflict.Recommendation);
			Assert.Equal(("three", 3L), (((NoteItem) conflict.ConflictingItem).Text, conflict.ConflictingItem.RevisionNumber.Value));
			// A stale but newer edit overwrites the server's item.
			Assert.Equal(4, Submit(server, c1, new[] { Note("a", "newest", 1, 9) }).NewRevisionNumber);
			// The database repository neither adds nor updates an item whose revision is the marker -999.
			if (!simple)
				Assert.Null(Submit(server, c1, new[] { Note("a", "marker", -999, 10) }).SuccessfulItemIds);

			// From the first download's milestone only a comes back, at its latest revision 4, not
			// once for each revision it passed through.
			var delta = server.GetLatestItems(c2, After(latest), null);
			Assert.Equal(("newest", 4L), (((NoteItem) delta.Items.Single()).Text, delta.Items.Single().RevisionNumber.Value));
			// The milestone is 5, one past revision 4, and a download from it returns no items at
			// all.
			Assert.Equal("5", delta.ItemMilestone.ToString());
			Assert.Null(server.GetLatestItems(c2, After(delta), null).Items);

			// A server id that differs from this server's is reported as wrongServerId on submit
			// and yields no items on download.
			var wrong = new SyncClientIds { ServerId = "other", ClientId = "c1" };
			Assert.Equal("wrongServerId", Submit(server, wrong, new[] { Note("z", "z") }).Errors.Single().ErrorCode);
			Assert.Null(server.GetLatestItems(wrong, null, null).Items);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LatestItemsArePagedWithTheEndMilestone(bool simple)
		{
			var server = CreateServer<NoteItem>(simple);
			var c1 = Client(server, "c1");
			// All 150 ids share revision 1. The zero padding makes their string order match their
			// numeric order.
			Submit(server, c1, Enumerable.Range(0, 150).Select(i => Note("n" + i.ToString("000"), "x")));

			// A download stops at 100 items.
			var page1 = server.GetLatestItems(c1, null, null);
			Assert.Equal(100, page1.Items.Count());
			// While items remain, the milestone's first part pairs the revision with the last id
			// sent, 1:n099, so the next call resumes after that id.
			Assert.Equal("1:n099", page1.ItemMilestone.ToString().Split('¦')[0]);
			var page2 = server.GetLatestItems(c1, After(page1), null);
			Assert.Equal(Enumerable.Range(100, 50).Select(i => "n" + i.ToString("000")), page2.Items.Select(x => x.Id));
			// The last page ends with the plain milestone 2, one past revision 1.
			Assert.Equal("2", page2.ItemMilestone.ToString());

			// Large items stop a download at about 250,000 bytes of JSON.
			var large = CreateServer<DocumentItem>(simple);
			// LongText makes each document large, so the size cap rather than the 100-item limit
			// ends this download.
			Submit(large, c1, Enumerable.Range(0, 100).Select(i => new DocumentItem { Id = "d" + i.ToString("000"), Body = DocumentItem.LongText('x'), ModifiedDate = TestDates.At(1) }));
			var capped = large.GetLatestItems(c1, null, null).Items.ToList();
			Assert.InRange(capped.Count, 2, 99);
			// The total JSON may pass 250,000 characters by up to 3,100, so the last item added
			// can push the page over the cap.
			Assert.InRange(capped.Sum(x => x.ToString().Length), 250000, 250000 + 3100);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PatchesDownAndUp(bool simple)
		{
			var server = CreateServer<DocumentItem>(simple, createsPatches: true);
			var c1 = Client(server, "c1");
			var c2 = Client(server, "c2");
			var patching = new SyncLatestItemsSettings { CanPatch = true };
			// The long body makes a change to the title alone small next to the whole item, which
			// lets the server send a patch.
			var doc = new DocumentItem { Id = "d", Title = "one", Body = DocumentItem.LongText('a'), ModifiedDate = TestDates.At(1) };
			Submit(server, c1, new[] { doc });
			// With no milestone the download is the full item, even though patching is allowed.
			var known = server.GetLatestItems(c2, null, patching);
			var c2Copy = (DocumentItem) known.Items.Single();
			Assert.False(c2Copy.IsPatch());

			// A client at a milestone gets a forward patch of the newer revision.
			var edited = (DocumentItem) c2Copy.Clone();
			edited.Title = "two";
			edited.ModifiedDate = TestDates.At(2);
			Submit(server, c1, new[] { edited });
			var forward = (DocumentItem) server.GetLatestItems(c2, After(known), patching).Items.Single();
			Assert.True(forward.IsPatch());
			// Applying the forward patch to c2's old copy gives title two at revision 2.
			var patched = (DocumentItem) forward.ApplyPatchTo(c2Copy);
			Assert.Equal(("two", 2L), (patched.Title, patched.RevisionNumber.Value));
			// Naming d in RequestedItemIds makes the server send the full item instead of a patch.
			Assert.False(server.GetLatestItems(c2, After(known), new SyncLatestItemsSettings { CanPatch = true, RequestedItemIds = new[] { "d" } }).Items.Cast<DocumentItem>().Single().IsPatch());

			// A submitted patch applies to the stored revision it names.
			var third = (DocumentItem) patched.Clone();
			third.Title = "three";
			third.ModifiedDate = TestDates.At(3);
			// The patch is built from c2's revision-2 copy, so it names revision 2 as its base.
			// The server applies it there, keeps the long body it already has, and stores revision
			// 3.
			var upPatch = (DocumentItem) third.CreatePatchFrom(patched);
			Assert.Equal(new[] { "d" }, Submit(server, c2, new[] { upPatch }, canPatch: true).SuccessfulItemIds);
			var stored = (DocumentItem) server.GetLatestItems(c1, null, null).Items.Single();
			Assert.Equal(("three", DocumentItem.LongText('a'), 3L), (stored.Title, stored.Body, stored.RevisionNumber.Value));

			upPatch.PatchCheck = "00000000";
			// After PatchCheck is altered, the server refuses the patch with unableToApplyPatch,
			// and the message names the patch check.
			var refused = Submit(server, c2, new[] { upPatch }).Errors.Single();
			Assert.Equal("unableToApplyPatch", refused.ErrorCode);
			Assert.Contains("patch check", refused.ErrorMessage);
			// A base revision that the store does not hold is refused with the same error code.
			upPatch.Patch.RevisionNumber = 99;
			Assert.Equal("unableToApplyPatch", Submit(server, c2, new[] { upPatch }).Errors.Single().ErrorCode);
		}

		[Fact]
		public void SimpleRepositoryRequestedUploadedAndTombstones()
		{
			var server = CreateServer<NoteItem>(simple: true);
			var c1 = Client(server, "c1");
			Submit(server, c1, new[] { Note("old", "kept"), Note("gone", "content") });
			var known = server.GetLatestItems(c1, null, null);
			// gone is deleted from revision 1 and mine is new, and c1 submits both.
			Submit(server, c1, new[] { new NoteItem { Id = "gone", Text = "content", IsDeleted = true, RevisionNumber = 1, ModifiedDate = TestDates.At(2) }, Note("mine", "m") });

			// From the earlier milestone, old comes back only because it is requested, and it is
			// listed before gone. mine is left out because c1 reports that it uploaded it.
			var latest = server.GetLatestItems(c1, After(known), new SyncLatestItemsSettings { RequestedItemIds = new[] { "old" }, UploadedItemIds = new[] { "mine" } });
			Assert.Equal(new[] { "old", "gone" }, latest.Items.Select(x => x.Id));
			// The tombstone keeps its id and deleted flag but has no Text.
			var tombstone = (NoteItem) latest.Items.Last();
			Assert.True(tombstone.IsDeleted);
			Assert.Null(tombstone.Text);

			// IncludeFullTombstones keeps the deleted item's content. Without UploadedItemIds,
			// mine is returned as well.
			var full = server.GetLatestItems(c1, After(known), new SyncLatestItemsSettings { IncludeFullTombstones = true });
			Assert.Equal("content", full.Items.Cast<NoteItem>().Single(x => x.Id == "gone").Text);
			Assert.Contains(full.Items, x => x.Id == "mine");
		}
	}
}
