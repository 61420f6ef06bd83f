/*
 * Exercises the sync server over its in-memory repository, together with the checks in
 * SyncServerUtility. It covers validation of submitted items before storage, revisions and
 * conflicts, milestone-based downloads, per-user permissions, conflict resolution rules and
 * detection of malformed results. Each test builds a fresh server, so revisions start again at 1.
 * Client names a client with an optional user id, which the permission test relies on.
 */
using System;
using System.Linq;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.InMemory;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	public class ServerTests
	{
		static NoteItem Note(string id, string text, long? revision = null, int minute = 0) =>
			new NoteItem { Id = id, Text = text, RevisionNumber = revision, ModifiedDate = TestDates.At(minute) };

		static SyncClientIds Client(SyncServer server, string clientId, string userId = null) =>
			new SyncClientIds { ServerId = server.ServerId, ClientId = clientId, UserId = userId };

		[Fact]
		public void SubmitChecksItemsBeforeTheRepository()
		{
			var server = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			// Only good is stored. The item with no id, both items sharing an id, the undated item
			// and the 1001-character text are refused before storage, so the revision is still 1.
			var result = server.SubmitItems(Client(server, "c1"), new SyncItem[]
			{
				new NoteItem { Text = "no id", ModifiedDate = TestDates.At(1) },
				Note("twice", "1"), Note("twice", "2"),
				new NoteItem { Id = "undated" },
				Note("invalid", new string('x', 1001)),
				Note("good", "ok"),
			}, null);

			Assert.Equal(new[] { "good" }, result.SuccessfulItemIds);
			Assert.Equal(1, result.NewRevisionNumber);
			var errors = result.Errors.ToList();
			// The two items with a duplicate id share one error, so five bad items yield four
			// errors, listed in submission order.
			Assert.Equal(4, errors.Count);
			Assert.Null(errors[0].SubmittedItemId);
			Assert.Equal(new[] { "twice", "undated", "invalid" }, errors.Skip(1).Select(x => x.SubmittedItemId));
			Assert.Equal("invalidItemUploaded", errors.Single(x => x.SubmittedItemId == "invalid").ErrorCode);
			// IsValidSubmitResult accepts a result that lists exactly the one submitted good item.
			Assert.True(SyncServerUtility.IsValidSubmitResult(new[] { Note("good", "ok") }, new SyncSubmitResult<SyncItem> { SuccessfulItemIds = result.SuccessfulItemIds }));
			// Missing client ids throw instead of producing an error entry.
			Assert.Throws<ArgumentNullException>(() => server.SubmitItems(null, new SyncItem[0], null));
		}

		[Fact]
		public void InMemoryServerRevisionsConflictsAndLatestItems()
		{
			var server = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			var c1 = Client(server, "c1");
			var c2 = Client(server, "c2");
			Assert.Equal(1, server.SubmitItems(c1, new[] { Note("a", "one"), Note("b", "bee") }, null).NewRevisionNumber);

			// Both first items share revision 1, and the download comes back in id order.
			var latest = server.GetLatestItems(c2, null, null);
			Assert.Equal(new[] { "a", "b" }, latest.Items.Select(x => x.Id));
			Assert.All(latest.Items, x => Assert.Equal(1, x.RevisionNumber));
			Assert.True(SyncServerUtility.AreValidLatestItems(latest));

			// c2 edits a at revision 1; c1 then submits a stale edit from revision 1.
			Assert.Equal(new[] { "a" }, server.SubmitItems(c2, new[] { Note("a", "two", 1, 5) }, null).SuccessfulItemIds);
			// c1's stale edit at minute 3 is older than c2's stored edit at minute 5, so the
			// server recommends keeping the stored text two.
			var conflictResult = server.SubmitItems(c1, new[] { Note("a", "three", 1, 3) }, null);
			var conflict = conflictResult.Conflicts.Single();
			Assert.Equal(SyncConflictResolution.OverwriteClientItem, conflict.Recommendation);
			Assert.Equal("two", ((NoteItem) conflict.ConflictingItem).Text);
			Assert.True(SyncServerUtility.IsValidSubmitResult(new[] { Note("a", "three", 1, 3) }, conflictResult));

			// Both milestones from the first download are passed back, and the delta holds only a,
			// now with c2's text.
			var milestones = new SyncMilestones { ItemMilestone = latest.ItemMilestone, PermissionMilestone = latest.PermissionMilestone };
			var delta = server.GetLatestItems(c1, milestones, null);
			Assert.Equal("two", ((NoteItem) delta.Items.Single()).Text);
			Assert.Null(server.GetLatestItems(c1, new SyncMilestones { ItemMilestone = delta.ItemMilestone }, null).Items);

			// A deleted item goes to a client that knew it, not to a new one.
			server.SubmitItems(c1, new[] { new NoteItem { Id = "b", IsDeleted = true, RevisionNumber = 1, ModifiedDate = TestDates.At(6) } }, null);
			// c2 knew b from the first download, so it receives b's tombstone, while the new
			// client c3 never sees b.
			Assert.True(server.GetLatestItems(c2, milestones, null).Items.Single(x => x.Id == "b").IsDeleted);
			Assert.DoesNotContain(server.GetLatestItems(Client(server, "c3"), null, null).Items, x => x.Id == "b");

			var wrong = new SyncClientIds { ServerId = "other", ClientId = "c1" };
			// A foreign server id is reported as wrongServerId on submit and yields no items on
			// download.
			Assert.Equal("wrongServerId", server.SubmitItems(wrong, new[] { Note("z", "z") }, null).Errors.Single().ErrorCode);
			Assert.Null(server.GetLatestItems(wrong, null, null).Items);
		}

		[Fact]
		public void InMemoryServerPermissions()
		{
			var repository = new InMemorySyncServerRepository<NoteItem>();
			var server = new SyncServer(repository);
			// Items submitted by u1 are hidden from u2, and u2 may not edit them: the edit of
			// private fails with noPermission.
			server.SubmitItems(Client(server, "c1", "u1"), new[] { Note("shared", "s"), Note("private", "p") }, null);
			var other = Client(server, "c2", "u2");

			Assert.Null(server.GetLatestItems(other, null, null).Items);
			Assert.Equal("noPermission", server.SubmitItems(other, new[] { Note("private", "mine", 1) }, null).Errors.Single().ErrorCode);

			// Granting u2 access to shared puts it in u2's items and permissions. The permission
			// milestone keeps the permission from being sent again, and u2 can now edit the item.
			repository.SetAccessPermission("u2", "shared", true);
			Assert.True(repository.GetAccessPermission("u2", "shared"));
			var latest = server.GetLatestItems(other, null, null);
			Assert.Equal("shared", latest.Items.Single().Id);
			Assert.Equal("shared", latest.Permissions.Single().Id);
			Assert.Null(server.GetLatestItems(other, new SyncMilestones { PermissionMilestone = latest.PermissionMilestone }, null).Permissions);
			Assert.Equal(new[] { "shared" }, server.SubmitItems(other, new[] { Note("shared", "edit", 1) }, null).SuccessfulItemIds);

			// Revoking u1's access to shared hides it from u1 as well, which leaves only private.
			repository.SetAccessPermission("u1", "shared", false);
			Assert.Equal("private", server.GetLatestItems(Client(server, "c1", "u1"), null, null).Items.Single().Id);
		}

		[Fact]
		public void ResolveConflictBranches()
		{
			// Runs ResolveConflict on one conflict, checks the recommendation it chose, and checks
			// that the outcome passes IsValidConflictResolution.
			NoteItem Resolve(SyncConflictResolution expected, NoteItem original, NoteItem conflicting, NoteItem submitted, Func<SyncConflict<NoteItem>, bool> tryResolve = null)
			{
				var conflict = new SyncConflict<NoteItem> { SubmittedItemId = "a", OriginalItem = original, ConflictingItem = conflicting, SubmittedItem = submitted };
				SyncServerUtility.ResolveConflict(conflict, tryResolve);
				Assert.Equal(expected, conflict.Recommendation);
				Assert.True(SyncServerUtility.IsValidConflictResolution("a", conflict.ConflictingItem, conflict.Recommendation, conflict.RecommendedItem));
				return conflict.RecommendedItem;
			}

			// original is the base both sides edited. server is revision 2 at minute 2, and client
			// is based on revision 1 at minute 3.
			var original = Note("a", "orig", 1, 1);
			var server = Note("a", "server", 2, 2);
			var client = Note("a", "client", 1, 3);
			var deleted = new NoteItem { Id = "a", IsDeleted = true, RevisionNumber = 1, ModifiedDate = TestDates.At(4) };

			// A client delete yields to a server edit, and a missing server item or a server
			// tombstone lets the client overwrite.
			Resolve(SyncConflictResolution.OverwriteClientItem, original, server, deleted);
			Resolve(SyncConflictResolution.OverwriteServerItem, original, null, client);
			Resolve(SyncConflictResolution.OverwriteServerItem, original, new NoteItem { Id = "a", IsDeleted = true, RevisionNumber = 2 }, client);
			// A client item equal to the server's or to the original yields, while a server item
			// still equal to the original is overwritten.
			Resolve(SyncConflictResolution.OverwriteClientItem, original, server, Note("a", "server", 1, 3));
			Resolve(SyncConflictResolution.OverwriteClientItem, original, server, Note("a", "orig", 1, 3));
			Resolve(SyncConflictResolution.OverwriteServerItem, original, Note("a", "orig", 2, 2), client);
			// Without a resolver the later modified date wins.
			Resolve(SyncConflictResolution.OverwriteServerItem, original, server, client);
			// Moving the server's edit to minute 9 flips the result to keeping the server's item.
			Resolve(SyncConflictResolution.OverwriteClientItem, original, Note("a", "server", 2, 9), client);

			// A resolver that returns true decides the outcome, and the merged item gets the
			// conflicting item's revision 2.
			var merged = Resolve(SyncConflictResolution.MergeItems, original, server, client, c =>
			{
				c.Recommendation = SyncConflictResolution.MergeItems;
				c.RecommendedItem = Note("a", "server+client", null, 5);
				return true;
			});
			Assert.Equal(2, merged.RevisionNumber);
			// A resolver that returns false falls back to the date rule.
			Resolve(SyncConflictResolution.OverwriteServerItem, original, server, client, c => false);
		}

		[Fact]
		public void InvalidResultsAreDetected()
		{
			var item = Note("a", "x", 3);
			// A null result is invalid, and so is an id listed both as successful and in error, or
			// a successful id that was never submitted.
			Assert.False(SyncServerUtility.IsValidSubmitResult(new[] { item }, null));
			Assert.False(SyncServerUtility.IsValidSubmitResult(new[] { item }, new SyncSubmitResult<SyncItem> { SuccessfulItemIds = new[] { "a" }, Errors = new[] { new SyncError { SubmittedItemId = "a" } } }));
			Assert.False(SyncServerUtility.IsValidSubmitResult(new[] { item }, new SyncSubmitResult<SyncItem> { SuccessfulItemIds = new[] { "a", "b" } }));
			// A conflict with no recommendation, or one that recommends a client overwrite while
			// naming no conflicting item, is invalid.
			Assert.False(SyncServerUtility.IsValidSubmitResult(new[] { item }, new SyncSubmitResult<SyncItem>
			{
				Conflicts = new[] { new SyncConflict<SyncItem> { SubmittedItemId = "a", ConflictingItem = Note("a", "y", 2) } },
			}));
			Assert.False(SyncServerUtility.IsValidSubmitResult(new[] { item }, new SyncSubmitResult<SyncItem>
			{
				Conflicts = new[] { new SyncConflict<SyncItem> { SubmittedItemId = "a", Recommendation = SyncConflictResolution.OverwriteClientItem, RecommendedItem = Note("a", "y", 4) } },
			}));

			// Latest items must exist, be sorted by revision and then by id, and each carry a
			// revision. Permissions must be sorted by revision too. The last case shows that an id
			// may appear again at a later revision.
			Assert.False(SyncServerUtility.AreValidLatestItems(null));
			Assert.False(SyncServerUtility.AreValidLatestItems(new SyncLatestItemsResult<SyncItem> { Items = new[] { Note("a", "x", 2), Note("b", "x", 1) } }));
			Assert.False(SyncServerUtility.AreValidLatestItems(new SyncLatestItemsResult<SyncItem> { Items = new[] { Note("b", "x", 1), Note("a", "x", 1) } }));
			Assert.False(SyncServerUtility.AreValidLatestItems(new SyncLatestItemsResult<SyncItem> { Items = new[] { Note("a", "x") } }));
			Assert.False(SyncServerUtility.AreValidLatestItems(new SyncLatestItemsResult<SyncItem> { Permissions = new[] { new SyncPermission { Id = "a", RevisionNumber = 2 }, new SyncPermission { Id = "b", RevisionNumber = 1 } } }));
			Assert.True(SyncServerUtility.AreValidLatestItems(new SyncLatestItemsResult<SyncItem> { Items = new[] { Note("a", "x", 1), Note("b", "x", 1), Note("a", "x", 2) } }));
		}
	}
}
