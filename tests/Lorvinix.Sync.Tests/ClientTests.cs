/*
 * Tests the sync client against a SyncServer held in memory, wiring each client's repository to
 * the server through an InMemorySyncService. Each test edits repositories, calls Sync and then
 * asserts on result counts, item states and stored text. Steps within a test run in order: each
 * sync sees the server state left by the steps before it. Beyond plain client sync, the tests
 * cover a change of server id, mismatch detection and repair, SyncManager passes and failures,
 * StatelessSyncClient and SyncRevisionTokenSource. Helpers share one work state that never
 * cancels, and build notes whose ModifiedDate comes from TestDates.At(minute).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.Client.InMemory;
using Lorvinix.Sync.Client.Utility;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.InMemory;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	/// <summary>
	/// IWorkState whose Canceled reads the given delegate on every call, so a test can cancel
	/// partway through a sync.
	/// </summary>
	sealed class WorkState : IWorkState
	{
		public WorkState(Func<bool> canceled = null) => m_canceled = canceled;

		/// <summary>
		/// With no delegate, Canceled is always false.
		/// </summary>
		public bool Canceled => m_canceled?.Invoke() ?? false;

		readonly Func<bool> m_canceled;
	}

	// A caller's store that answers no milestones at all before its first download.
	sealed class FirstSyncRepository : InMemorySyncClientRepository<NoteItem>
	{
		public FirstSyncRepository(string serverId)
			: base(serverId)
		{
		}

		/// <summary>
		/// Turns the base result into null only when both the item and permission milestones are
		/// null; once either is set, the base milestones pass through unchanged.
		/// </summary>
		protected override SyncMilestones GetLastKnownMilestonesCore()
		{
			var milestones = base.GetLastKnownMilestonesCore();
			return milestones.ItemMilestone == null && milestones.PermissionMilestone == null ? null : milestones;
		}
	}

	public class ClientTests
	{
		/// <summary>
		/// Built with no delegate, so every sync in these tests runs without being canceled.
		/// </summary>
		static readonly IWorkState State = new WorkState();

		/// <summary>
		/// Later minutes give later ModifiedDate values, which the conflict step relies on (minute
		/// 10 against minute 20).
		/// </summary>
		static NoteItem Note(string id, string text, int minute = 0, bool deleted = false) =>
			new NoteItem { Id = id, Text = text, ModifiedDate = TestDates.At(minute), IsDeleted = deleted };

		/// <summary>
		/// The repository's server id defaults to the id of the server the service talks to; UserId
		/// stays null unless given, and the mismatch test sets it.
		/// </summary>
		static (SyncClient Client, InMemorySyncClientRepository<NoteItem> Repository) CreateClient(SyncServer server, string clientId, string userId = null, string serverId = null)
		{
			var repository = new InMemorySyncClientRepository<NoteItem>(serverId ?? server.ServerId);
			return (new SyncClient(repository, new InMemorySyncService(server) { ClientId = clientId, UserId = userId }), repository);
		}

		static SyncClientSyncResult Sync(SyncClient client) => client.Sync(SyncPurpose.Normal, SyncRestrictions.None, State);

		/// <summary>
		/// Gives null when the repository holds no item with that id.
		/// </summary>
		static string Text(InMemorySyncClientRepository<NoteItem> repository, string id) => repository.GetItems().SingleOrDefault(x => x.Id == id)?.Text;

		[Fact]
		public void TwoClientsSyncCreateEditConflictAndDelete()
		{
			var server = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			var (client1, repository1) = CreateClient(server, "c1");
			var (client2, repository2) = CreateClient(server, "c2");

			repository1.CreateOrEditItem(Note("a", "hello", 1));
			// The first sync uploads "a", and the item is then expected to be Synced on client 1.
			Assert.Equal(1, Sync(client1).UploadSuccessCount);
			Assert.Equal(SyncClientItemState.Synced, repository1.GetSyncItemState("a"));
			var download = Sync(client2);
			// Client 2 downloads the note at revision 1 and has nothing to upload.
			Assert.Equal((1, 0), (download.DownloadSuccessCount, download.UploadSuccessCount));
			Assert.Equal(1, repository2.GetItems().Single().RevisionNumber);
			var first = new FirstSyncRepository(server.ServerId);
			// A third client whose store reports null milestones still gets the one note on its
			// first download.
			Assert.Equal(1, new SyncClient(first, new InMemorySyncService(server) { ClientId = "c3" }).Sync(SyncPurpose.Normal, SyncRestrictions.None, State).DownloadSuccessCount);
			Assert.Equal("hello", first.GetItems().Single().Text);

			repository2.CreateOrEditItem(Note("a", "edited", 2));
			Sync(client2);
			// Client 2 uploads its edit and client 1 then downloads it.
			Sync(client1);
			Assert.Equal("edited", Text(repository1, "a"));

			// Both edit; the later edit wins on both clients.
			repository1.CreateOrEditItem(Note("a", "one", 10));
			repository2.CreateOrEditItem(Note("a", "two", 20));
			Sync(client1);
			var conflicted = Sync(client2);
			// Client 2's sync is expected to count one conflict, with client 1's minute-10 edit
			// already on the server, and one success, because its minute-20 edit is still stored;
			// client 1's next sync then sees no conflict.
			Assert.Equal((1, 1), (conflicted.UploadConflictCount, conflicted.UploadSuccessCount));
			Assert.Equal(0, Sync(client1).UploadConflictCount);
			Assert.Equal(("two", "two"), (Text(repository1, "a"), Text(repository2, "a")));

			// The deletion is an edit marked deleted at minute 30; after it syncs, neither
			// repository lists the item.
			repository2.CreateOrEditItem(Note("a", "two", 30, deleted: true));
			Sync(client2);
			Assert.Equal(1, Sync(client1).DownloadSuccessCount);
			Assert.Empty(repository1.GetItems());
			Assert.Empty(repository2.GetItems());

			// A deletion that reads as a plain sync item still removes a synced item.
			repository1.CreateOrEditItem(Note("f", "future", 40));
			Sync(client1);
			var integrated = new SyncClientSyncResult();
			// Calls IntegrateLatestItems directly, passing null as its second argument, with a
			// result object that gathers the download counts.
			repository1.IntegrateLatestItems(new SyncItem[] { new FutureSyncItem { Id = "f", RevisionNumber = 9, IsDeleted = true, ModifiedDate = TestDates.At(41) } }, null, integrated, State);
			Assert.Equal((1, 0), (integrated.DownloadSuccessCount, integrated.DownloadErrorCount));
			Assert.Empty(repository1.GetItems());
		}

		[Fact]
		public void NewServerIdResetsTheClientWhichUploadsAgain()
		{
			// Two separate servers; the client repository first syncs with A and is then pointed
			// at B.
			var serverA = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			var serverB = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			var (clientA, repository) = CreateClient(serverA, "c1");
			repository.CreateOrEditItem(Note("a", "mine"));
			Sync(clientA);
			repository.CreateOrEditItem(Note("a", "mine again", 1));
			Sync(clientA);
			// Seeds server B directly with item "b" from another client, so the moved client has
			// something to download.
			serverB.SubmitItems(new SyncClientIds { ServerId = serverB.ServerId, ClientId = "c2" }, new[] { Note("b", "theirs") }, new SyncSubmitItemsSettings());

			var clientB = new SyncClient(repository, new InMemorySyncService(serverB) { ClientId = "c1" });
			// One upload is expected: the client's latest "a" text, sent again to the new server.
			var result = Sync(clientB);
			Assert.Equal(1, result.UploadSuccessCount);
			Assert.Equal(serverB.ServerId, repository.ServerId);
			// Null milestones and settings read every item from server B, where "a" must hold the
			// client's last edit.
			Assert.Equal("mine again", ((NoteItem) serverB.GetLatestItems(new SyncClientIds { ServerId = serverB.ServerId }, null, null).Items.Single(x => x.Id == "a")).Text);
			Assert.Equal("theirs", Text(repository, "b"));
		}

		/// <summary>
		/// Records each mismatch as a (client, server) pair; a null side marks an item missing on
		/// that side, and a null scope means no scoped reporting.
		/// </summary>
		sealed class MismatchRecorder : ISyncMismatchReporter
		{
			public List<(string Client, string Server)> Mismatches { get; } = new List<(string, string)>();
			public IDisposable BeginScopedReporting(string itemDescription) => null;
			public void OnMismatch(string clientItemDescription, string serverItemDescription) => Mismatches.Add((clientItemDescription, serverItemDescription));
		}

		[Fact]
		public void DetectMismatchesReportsAndRepairs()
		{
			var serverRepository = new InMemorySyncServerRepository<NoteItem>();
			var server = new SyncServer(serverRepository);
			var (client1, repository1) = CreateClient(server, "c1", "u1");
			var (client2, repository2) = CreateClient(server, "c2", "u1");
			repository1.CreateOrEditItem(Note("changed", "v1"));
			repository1.CreateOrEditItem(Note("hidden", "h"));
			// Both clients share user "u1", so after these syncs both hold the same two notes and
			// a first Report finds nothing.
			Sync(client1);
			Sync(client2);
			Assert.False(client1.DetectMismatches(State, SyncMismatchBehavior.Report, new MismatchRecorder()));

			repository2.CreateOrEditItem(Note("changed", "v2", 1));
			repository2.CreateOrEditItem(Note("missing", "m"));
			// Client 2 changes one note and adds another; client 1 does not sync, so it falls
			// behind the server.
			Sync(client2);
			// Removes u1's access to "hidden" on the server, so the server no longer shows the
			// item client 1 still holds.
			serverRepository.SetAccessPermission("u1", "hidden", false);

			var report = new MismatchRecorder();
			Assert.True(client1.DetectMismatches(State, SyncMismatchBehavior.Report, report));
			Assert.Equal(3, report.Mismatches.Count);
			Assert.Contains(report.Mismatches, x => x.Client?.Contains("v1") == true && x.Server?.Contains("v2") == true);
			Assert.Contains(report.Mismatches, x => x.Client == null && x.Server.Contains("\"missing\""));
			Assert.Contains(report.Mismatches, x => x.Client?.Contains("\"hidden\"") == true && x.Server == null);
			// Report only describes the three mismatches; the changed item stays Synced.
			Assert.Equal(SyncClientItemState.Synced, repository1.GetSyncItemState("changed"));

			Assert.True(client1.DetectMismatches(State, SyncMismatchBehavior.Repair, new MismatchRecorder()));
			// Repair is expected to mark the changed and hidden items Modified and the server-only
			// item NeedsDownload.
			Assert.Equal(SyncClientItemState.Modified, repository1.GetSyncItemState("changed"));
			Assert.Equal(SyncClientItemState.Modified, repository1.GetSyncItemState("hidden"));
			Assert.Equal(SyncClientItemState.NeedsDownload, repository1.GetSyncItemState("missing"));
		}

		/// <summary>
		/// Connect runs the optional callback and then throws; the callback lets a test block
		/// inside a sync or throw a different exception before the default one.
		/// </summary>
		sealed class ThrowingService : ISyncService
		{
			public ThrowingService(Action connect = null) => m_connect = connect;
			public string ServerId => null;
			public void Connect(IWorkState state)
			{
				m_connect?.Invoke();
				throw new InvalidOperationException("Service is broken.");
			}
			public SyncSubmitResult<SyncItem> SubmitItems(IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings, IWorkState state) => throw new InvalidOperationException();
			public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncMilestones milestones, SyncLatestItemsSettings settings, IWorkState state) => throw new InvalidOperationException();
			public void Disconnect(IWorkState state)
			{
			}
			readonly Action m_connect;
		}

		[Fact]
		public async Task SyncManagerSyncsClientsAndReportsFailures()
		{
			var server = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			var (client1, repository1) = CreateClient(server, "c1");
			var (client2, repository2) = CreateClient(server, "c2");
			var states = new List<SyncManagerState>();
			var successes = new List<string>();
			var exceptions = new List<ClientExceptionHandledEventArgs>();

			// Handlers are attached before Start, so the states of the first pass are recorded.
			var manager = new SyncManager { SyncDownloadInterval = null };
			manager.StateChanged += (s, e) => { lock (states) states.Add(e.Value); };
			manager.ClientSuccess += (s, e) => { lock (successes) successes.Add(e.ClientName); };
			manager.ClientExceptionHandled += (s, e) => exceptions.Add(e);
			manager.AddClient(client1);
			manager.AddClient(client2);
			manager.Start();

			repository1.CreateOrEditItem(Note("a", "from one"));
			Assert.True(await manager.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None));
			// Two passes are awaited before client 2 is checked for client 1's note.
			Assert.True(await manager.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None));
			Assert.Equal("from one", Text(repository2, "a"));
			Assert.Contains(SyncManagerState.Syncing, states);
			// Client names come from the item type, so both note clients report as "NoteItem".
			Assert.Equal(new[] { "NoteItem" }, successes.Distinct());
			manager.SyncNow(SyncPurpose.Normal, new[] { "Unknown" });
			// A sync that names only an unknown client is expected to return false.
			Assert.False(await manager.SyncNowAsync(SyncPurpose.Normal, new[] { "Unknown" }, CancellationToken.None));

			// A third client whose Connect always throws; the pass now returns false and raises
			// one exception event for it.
			manager.AddClient(new SyncClient(new InMemorySyncClientRepository<DocumentItem>(null), new ThrowingService()));
			Assert.False(await manager.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None));
			Assert.Equal("DocumentItem", exceptions.Single().ClientName);
			Assert.IsType<InvalidOperationException>(exceptions.Single().Exception);
			// Failed flags follow the order in which clients were added, and only the broken third
			// client is marked failed.
			Assert.Equal(new[] { false, false, true }, manager.SyncClientStates.Select(x => x.Failed));

			manager.Dispose();
			Assert.Equal(SyncManagerState.Stopped, manager.State);
			Assert.Equal(SyncManagerState.Stopped, states.Last());

			// An awaited sync still completes when mismatch detection is asked for while it waits.
			using var entered = new ManualResetEventSlim();
			using var gate = new ManualResetEventSlim();
			using (var waiting = new SyncManager { SyncDownloadInterval = null })
			{
				// Connect signals "entered" and then blocks on "gate", holding the first sync open
				// while the test queues a second one.
				waiting.AddClient(new SyncClient(new InMemorySyncClientRepository<DocumentItem>(null), new ThrowingService(() => { entered.Set(); gate.Wait(); })));
				waiting.Start();
				var running = waiting.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None);
				entered.Wait();
				var queued = waiting.SyncNowAsync(SyncPurpose.Normal, null, CancellationToken.None);
				waiting.DetectMismatchesOnNextSync(SyncMismatchBehavior.Report);
				gate.Set();
				Assert.False(await running);
				// The ten-second delay only bounds the wait: the queued sync must finish first, or
				// the test fails instead of hanging.
				Assert.Same(queued, await Task.WhenAny(queued, Task.Delay(10000)));
				Assert.False(await queued);
			}

			// A shutdown sync that cannot connect is not retried and reports the failure.
			var offline = new InMemorySyncClientRepository<NoteItem>(null);
			// Leaves an unsent note, so the shutdown sync has something to upload when Connect
			// fails.
			offline.CreateOrEditItem(Note("b", "unsent"));
			using (var shutdown = new SyncManager { SyncDownloadInterval = null })
			{
				// Connect fails with a WebException of status ConnectFailure.
				shutdown.AddClient(new SyncClient(offline, new ThrowingService(() => throw new WebException("No connection.", WebExceptionStatus.ConnectFailure))));
				shutdown.Start();
				var sync = shutdown.SyncNowAsync(SyncPurpose.Shutdown, null, CancellationToken.None);
				Assert.Same(sync, await Task.WhenAny(sync, Task.Delay(10000)));
				Assert.False(await sync);
			}
		}

		[Fact]
		public void StatelessClientUpdatesAndGetsItems()
		{
			var server = new SyncServer(new TestSimpleRepository<NoteItem>(new RevisionStore<NoteItem>(), false));
			var client = new StatelessSyncClient<NoteItem>(new InMemorySyncService(server) { ClientId = "stateless" });

			// Ids run "n000" to "n149", so the 150 notes all update successfully.
			var update = client.UpdateItems(Enumerable.Range(0, 150).Select(i => Note("n" + i.ToString("000"), "text " + i)), 2);
			Assert.Equal(150, update.SuccessfulItemIds.Count());
			Assert.Equal("text 1", client.GetItem("n001").Text);
			// Items read back are expected to carry a two-hour offset on ModifiedDate.
			Assert.Equal(TimeSpan.FromHours(2), client.GetItem("n001").ModifiedDate.Value.Offset);

			var deleted = client.GetItem("n002");
			deleted.IsDeleted = true;
			// Deleting is an update with IsDeleted set; only "n002" is reported as successful.
			Assert.Equal(new[] { "n002" }, client.UpdateItem(deleted, null).SuccessfulItemIds);

			// By default GetItems leaves out deleted items; with isDeleted set it returns only the
			// deleted one, and GetItem gives null for it.
			Assert.Equal(new[] { "n001" }, client.GetItems(new[] { "n001", "n002" }).Select(x => x.Id));
			Assert.Equal("text 2", client.GetItems(new[] { "n001", "n002" }, isDeleted: true).Single().Text);
			Assert.Null(client.GetItem("n002"));
			var all = client.GetAllItems();
			// GetAllItems is expected to hold 149 distinct ids, since "n002" is deleted.
			Assert.Equal(149, all.Select(x => x.Id).Distinct().Count());
			Assert.DoesNotContain(all, x => x.Id == "n002");
		}

		[Fact]
		public void RevisionTokensFollowItemRevisions()
		{
			var source = new SyncRevisionTokenSource();
			var token = source.GetToken("a", 1);
			// The same id and revision give the same token instance; another id gives a different
			// token.
			Assert.Same(token, source.GetToken("a", 1));
			Assert.NotSame(token, source.GetToken("b", 1));

			// UpdateTokens moves the existing token for "a" to revision 2 in place, so the earlier
			// reference now reads 2.
			source.UpdateTokens(new[] { new SyncItemIdAndRevisionNumber { ItemId = "a", RevisionNumber = 2 }, new SyncItemIdAndRevisionNumber { ItemId = "c", RevisionNumber = 5 } });
			Assert.Equal(2, token.RevisionNumber);
			Assert.Same(token, source.GetToken("a", 2));
			// Asking for a revision newer than the token's gives a new instance.
			var replaced = source.GetToken("a", 3);
			Assert.NotSame(token, replaced);

			// After ResetTokens for "a", even revision 3 gives a new instance, not the one handed
			// out before.
			source.ResetTokens(new[] { "a" });
			Assert.NotSame(replaced, source.GetToken("a", 3));
		}
	}
}
