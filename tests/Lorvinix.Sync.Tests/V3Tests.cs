/*
 * Runs the V3 sync client against an in-memory document service and a dictionary-backed
 * repository. MemoryDocumentClient stamps each stored item from one global version counter. It
 * returns latest items in pages after a numeric milestone, and holds each accepted upload's
 * outcome per client ID until that client next asks for latest items. MemoryV3Repository keeps
 * each item with a state and the upload it went out in. Submitting moves records to Submitted, and
 * the later outcome moves them to Synced, SubmitError or back to Modified. Each test gets a new
 * server, repository and client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.Json.Web;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.V3;
using Lorvinix.Sync.V3.Responses;
using Xunit;
using V3SyncItem = Lorvinix.Sync.V3.SyncItem;

namespace Lorvinix.Sync.Tests
{
	/// <summary>
	/// The V3 pieces a caller supplies, small and in memory: an item, a document client that keeps the
	/// server's items, a repository and the client.
	/// </summary>
	sealed class NoteV3 : V3SyncItem
	{
		public NoteV3(string syncId, string text, long? version = null, int? epoch = null, bool isDeleted = false)
			: base(syncId, isDeleted, version, epoch, TestDates.At(0), null)
		{
			Text = text;
		}

		public string Text { get; }

		/// <summary>
		/// Copies the ID and deletion flag, sets version and epoch as given, and keeps the current
		/// text when text is null.
		/// </summary>
		public NoteV3 With(long? version, int? epoch, string text = null) => new NoteV3(RenderedSyncId, text ?? Text, version, epoch, IsDeleted);

		/// <summary>
		/// Only the text counts as content.
		/// </summary>
		protected override bool IsContentEquivalentToCore(V3SyncItem other) => other is NoteV3 note && note.Text == Text;
	}

	sealed class MemoryDocumentClient : DocumentClient
	{
		public MemoryDocumentClient()
			: base(new Uri("http://localhost/documents/"), new JsonWebServiceClientSettings())
		{
		}

		public string ServerId { get; set; } = "server-1";
		public List<PreviousServerId> PreviousIds { get; } = new List<PreviousServerId>();
		public int Epoch { get; set; } = 1;
		public Dictionary<string, V3SyncItem> Items { get; } = new Dictionary<string, V3SyncItem>();
		public bool Unavailable { get; set; }
		/// <summary>
		/// Uploads with more notes than this are refused as too large.
		/// </summary>
		public int MaxItemsPerUpload { get; set; } = 100;
		/// <summary>
		/// Receives the size of every submit that passes the request check, refused ones included.
		/// </summary>
		public List<int> UploadSizes { get; } = new List<int>();
		/// <summary>
		/// With two items per page, three stored items take two latest-items pages.
		/// </summary>
		public int PageSize { get; set; } = 2;

		/// <summary>
		/// The counter is incremented first, so the first stored note gets version 1. The stored
		/// copy is returned with the server's epoch.
		/// </summary>
		public NoteV3 Store(NoteV3 item) => (NoteV3) (Items[item.RenderedSyncId] = item.With(++m_version, Epoch));

		/// <summary>
		/// Refuses when the server is unavailable, otherwise reports the current ID and previous
		/// IDs.
		/// </summary>
		protected override Task<ServerIdResponse> GetServerIdAsyncCore() =>
			Task.FromResult(Unavailable ? new ServerIdResponse { UnavailableResponse = new UnavailableResponse { Code = "down" } } :
				new ServerIdResponse { OK = new ServerIdInfo { ServerId = ServerId, PreviousIds = PreviousIds.AsReadOnly() } });

		protected override Task<SyncItemResponse> GetSyncItemAsyncCore(string syncId) =>
			Task.FromResult(Items.TryGetValue(syncId, out var item) ? new SyncItemResponse { OK = item } : new SyncItemResponse { NotFound = true });

		protected override Task<LatestItemsResponse> GetLatestItemsAsyncCore(string serverId, string clientId, string milestone)
		{
			var response = new LatestItemsResponse();
			if (!CheckRequest(serverId, response))
				return Task.FromResult(response);

			// The milestone is the last version handed out. For example, with versions 1 to 3, the
			// first call returns 1 and 2 with milestone "2" and Partial set. The next call, after
			// 2, returns 3.
			long after = milestone == null ? 0 : long.Parse(milestone);
			var newer = Items.Values.Where(x => x.Version > after).OrderBy(x => x.Version).ToList();
			var page = newer.Take(PageSize).ToList();
			// Outcomes are removed as they are read, so each upload's result is delivered once, to
			// the client that sent it.
			m_uploadResults.TryGetValue(clientId, out var uploads);
			m_uploadResults.Remove(clientId);
			// When the page is empty, the milestone stays at the previous value.
			response.OK = new LatestItems
			{
				Items = page.AsReadOnly(),
				Partial = newer.Count > page.Count,
				Milestone = (page.LastOrDefault()?.Version ?? after).ToString(),
				Uploads = uploads?.AsReadOnly(),
			};
			return Task.FromResult(response);
		}

		// Refuses as too large an upload past the limit or with a "huge" text. Accepts an upload and reports
		// its result in the next latest items: "error" texts are errors, a stale version is a conflict whose
		// recommended item joins both texts.
		protected override Task<UploadItemsResponse> SubmitItemsAsyncCore(string serverId, string clientId, IEnumerable<V3SyncItem> items)
		{
			var response = new UploadItemsResponse();
			// Every submitted item must be a NoteV3, or Cast throws while building the list.
			var notes = items.Cast<NoteV3>().ToList();
			if (!CheckRequest(serverId, response))
				return Task.FromResult(response);
			// Recorded before the size check, so refused attempts appear in UploadSizes too.
			UploadSizes.Add(notes.Count);
			if (notes.Count > MaxItemsPerUpload || notes.Any(x => x.Text == "huge"))
			{
				response.RequestEntityTooLarge = true;
				return Task.FromResult(response);
			}

			var success = new List<SuccessfulItem>();
			var conflicts = new List<ConflictingItem>();
			var errors = new List<ErrorItem>();
			foreach (var note in notes)
			{
				// current is null for an ID the server has never stored.
				Items.TryGetValue(note.RenderedSyncId, out var current);
				// An error text is checked before versions, so it is reported as an error even
				// when its version is stale.
				if (note.Text.Contains("error"))
				{
					errors.Add(new ErrorItem { Id = note.RenderedSyncId, ErrorCode = "invalid", Message = "Rejected." });
				}
				else if (current != null && current.Version != note.Version)
				{
					// A version that differs from the stored one is a conflict. The recommended
					// item takes the server's version and epoch, so resubmitting it passes this
					// check, and its text is "server+submitted".
					var theirs = (NoteV3) current;
					conflicts.Add(new ConflictingItem
					{
						Id = note.RenderedSyncId, Conflict = theirs, Submitted = note,
						Recommended = note.With(theirs.Version, theirs.Epoch, theirs.Text + "+" + note.Text),
					});
				}
				else
				{
					// Only accepted notes advance the version counter.
					var stored = Store(note);
					success.Add(new SuccessfulItem { Id = stored.RenderedSyncId, Version = stored.Version.Value, Epoch = stored.Epoch.Value });
				}
			}

			string uploadId = Guid.NewGuid().ToString("N");
			if (!m_uploadResults.TryGetValue(clientId, out var results))
				m_uploadResults[clientId] = results = new List<UploadResult>();
			results.Add(new UploadResult { Id = uploadId, Success = success.AsReadOnly(), Conflicts = conflicts.AsReadOnly(), Errors = errors.AsReadOnly() });
			// The response carries only the upload ID. Success, conflicts and errors arrive later
			// in the latest items.
			response.Accepted = new UploadInfo { UploadId = uploadId };
			return Task.FromResult(response);
		}

		bool CheckRequest(string serverId, DocumentResponse response)
		{
			// Unavailability is checked before the server ID.
			if (Unavailable)
				response.UnavailableResponse = new UnavailableResponse { Code = "down" };
			else if (serverId != ServerId)
				response.BadRequestResponse = new BadRequestResponse { Code = "serverIdMismatch", Message = "Unknown server ID." };
			return response.UnavailableResponse == null && response.BadRequestResponse == null;
		}

		/// <summary>
		/// One counter shared by all items, starting at 0.
		/// </summary>
		long m_version;
		readonly Dictionary<string, List<UploadResult>> m_uploadResults = new Dictionary<string, List<UploadResult>>();
	}

	sealed class MemoryV3Repository : SyncClientRepository
	{
		/// <summary>
		/// Each entry holds the item, its sync state, and the ID of the upload that carried it, or
		/// null.
		/// </summary>
		public Dictionary<string, (V3SyncItem Item, SyncItemState State, string UploadId)> Records { get; } = new Dictionary<string, (V3SyncItem, SyncItemState, string)>();
		public Dictionary<string, DateTimeOffset> Uploads { get; } = new Dictionary<string, DateTimeOffset>();

		/// <summary>
		/// Keeps the version and epoch of any existing record, so the server can detect a stale
		/// edit. For a new ID the default tuple has a null item, so both are null.
		/// </summary>
		public void Edit(NoteV3 note) => Records[note.RenderedSyncId] = (note.With(Records.TryGetValue(note.RenderedSyncId, out var r) ? r.Item.Version : null, r.Item?.Epoch), SyncItemState.Modified, null);

		public string Text(string id) => ((NoteV3) Records[id].Item).Text;

		/// <summary>
		/// Modified records always go, and SubmitError records go only when error items are
		/// included.
		/// </summary>
		protected override IEnumerable<V3SyncItem> GatherItemsToSubmitCore(bool includeErrorItems) =>
			Records.Values.Where(x => x.State == SyncItemState.Modified || (includeErrorItems && x.State == SyncItemState.SubmitError)).Select(x => x.Item).ToList();

		protected override ReadOnlyCollection<string> GetDownloadErrorItemIdsCore() => IdsWithState(SyncItemState.DownloadError);

		/// <summary>
		/// Every requested ID must exist, or the dictionary indexer throws.
		/// </summary>
		protected override ReadOnlyCollection<V3SyncItem> GetRequestedItemsCore(IEnumerable<string> syncIds) => syncIds.Select(x => Records[x].Item).ToReadOnlyCollection();

		protected override void SetItemsAsSubmitErrorCore(IEnumerable<string> syncIds, string uploadId)
		{
			// A null upload ID marks every given record. Otherwise only records still tied to that
			// upload are marked. Marking clears the upload ID.
			foreach (string id in syncIds.Where(x => uploadId == null || Records[x].UploadId == uploadId).ToList())
				Records[id] = (Records[id].Item, SyncItemState.SubmitError, null);
		}

		protected override void SetItemsAsModifiedAfterEpochCore(int? epoch)
		{
			// A null epoch resets every record. Otherwise only records with a later epoch are
			// reset; a null epoch on a record compares false and is skipped. Reset records lose
			// version and epoch and become Modified, so they are uploaded fresh.
			foreach (var record in Records.Where(x => epoch == null || x.Value.Item.Epoch > epoch).ToList())
				Records[record.Key] = (((NoteV3) record.Value.Item).With(null, null), SyncItemState.Modified, null);
		}

		protected override bool HasItemsWithStateCore(SyncItemState state) => Records.Values.Any(x => x.State == state);

		// A download does not replace a local change; a conflict's recommended item is uploaded again.
		protected override void IntegrateItemCore(V3SyncItem item, string uploadId)
		{
			// A missing record gives the default tuple, whose Item is null.
			Records.TryGetValue(item.RenderedSyncId, out var record);
			// A non-null upload ID means this is a conflict's recommended item. It is stored as
			// Modified so the next submit sends it again.
			if (uploadId != null)
				Records[item.RenderedSyncId] = (item, SyncItemState.Modified, null);
			else if (record.Item == null || record.State == SyncItemState.Synced || record.State == SyncItemState.DownloadError)
				Records[item.RenderedSyncId] = (item, item is InvalidSyncItem ? SyncItemState.DownloadError : SyncItemState.Synced, null);
		}

		protected override void SetSyncIdForItemCore(long internalId, string syncId, long version) => throw new NotSupportedException();

		protected override SyncItemState SetItemAsSyncedCore(string syncId, long version, int epoch, string uploadId)
		{
			// Unknown IDs report None.
			if (!Records.TryGetValue(syncId, out var record))
				return SyncItemState.None;
			// Only a record still Submitted under this same upload becomes Synced, with the
			// server's version and epoch. A record edited since keeps its newer state.
			if (record.State == SyncItemState.Submitted && record.UploadId == uploadId)
				Records[syncId] = (((NoteV3) record.Item).With(version, epoch), SyncItemState.Synced, null);
			// Returns the state from before this call.
			return record.State;
		}

		protected override void StoreUploadCore(string uploadId, IEnumerable<string> syncIds, DateTimeOffset time)
		{
			Uploads[uploadId] = time;
			foreach (string id in syncIds)
				Records[id] = (Records[id].Item, SyncItemState.Submitted, uploadId);
		}

		protected override void DeleteUploadCore(string uploadId) => Uploads.Remove(uploadId);
		/// <summary>
		/// A null cutoff returns every stored upload.
		/// </summary>
		protected override ReadOnlyCollection<string> GetUploadsCore(DateTimeOffset? olderThan) => Uploads.Where(x => olderThan == null || x.Value < olderThan).Select(x => x.Key).ToReadOnlyCollection();

		protected override string GetServerIdCore() => m_serverId;

		protected override void SetServerIdCore(string serverId)
		{
			// A change from a known server ID drops the milestone, so the next download starts
			// from the beginning. Setting the first ID keeps it.
			if (m_serverId != null && serverId != m_serverId)
				m_milestone = null;
			m_serverId = serverId;
		}

		protected override string GetClientIdCore() => m_clientId;
		protected override void SetClientIdCore(string clientId) => m_clientId = clientId;
		protected override string GetMilestoneCore() => m_milestone;
		protected override void SetMilestoneCore(string milestone) => m_milestone = milestone;
		protected override string GetServerRevisionCore() => m_serverRevision;
		protected override void SetServerRevisionCore(string serverRevision) => m_serverRevision = serverRevision;

		ReadOnlyCollection<string> IdsWithState(SyncItemState state) => Records.Where(x => x.Value.State == state).Select(x => x.Key).ToReadOnlyCollection();

		string m_serverId;
		string m_clientId;
		string m_milestone;
		string m_serverRevision;
	}

	sealed class NotesV3Client : SyncV3Client
	{
		/// <summary>
		/// The repository factory always returns the same repository instance.
		/// </summary>
		public NotesV3Client(MemoryV3Repository repository, DocumentClient client)
			: base(() => repository, client, null, null)
		{
		}

		protected override string ShortNameCore => "NotesV3";

		protected override Task<SyncStatus> CreateNewItemsAsync(SyncClientRepository repository, string serverId, string clientId, Libronix.Utility.Threading.IWorkState workState) =>
			Task.FromResult(SyncStatus.Success);

		/// <summary>
		/// Batches the items to submit into groups of maxItems, or 100 when no limit is given.
		/// </summary>
		protected override IEnumerable<ReadOnlyCollection<V3SyncItem>> GetBatchedItemsToSubmit(SyncClientRepository repository, bool includeErrorItems, int? maxItems) =>
			repository.GatherItemsToSubmit(includeErrorItems).ToList().EnumerateBatches(maxItems ?? 100);

		protected override Task<SyncStatus> DownloadMissingParentItemsAsync(SyncClientRepository repository, V3SyncItem syncItem) => Task.FromResult(SyncStatus.Success);

		/// <summary>
		/// A serverIdMismatch bad request maps to Success. Any other code maps to ClientError.
		/// </summary>
		protected override SyncStatus HandleBadRequest(BadRequestResponse badRequest) => badRequest.Code == "serverIdMismatch" ? SyncStatus.Success : SyncStatus.ClientError;

		/// <summary>
		/// An ID is valid when it is not blank and contains no space.
		/// </summary>
		protected override bool IsValidSyncId(string syncId) => !string.IsNullOrWhiteSpace(syncId) && !syncId.Contains(' ');
	}

	public class V3Tests
	{
		readonly MemoryDocumentClient m_server = new MemoryDocumentClient();
		readonly MemoryV3Repository m_repository = new MemoryV3Repository();
		readonly NotesV3Client m_client;

		public V3Tests() => m_client = new NotesV3Client(m_repository, m_server);

		/// <summary>
		/// Blocks on the task, so the tests run synchronously.
		/// </summary>
		SyncResult Sync(SyncRestrictions restrictions = SyncRestrictions.None) => m_client.SyncAsync(SyncPurpose.Normal, restrictions, new WorkState()).Result;

		[Fact]
		public void SubmitsItemsAndIntegratesTheServers()
		{
			// The remote notes get versions 1 to 3, so the local upload becomes version 4, and the
			// download takes two pages.
			m_server.Store(new NoteV3("remote1", "r1"));
			m_server.Store(new NoteV3("remote2", "r2"));
			m_server.Store(new NoteV3("remote3", "r3"));
			m_repository.Edit(new NoteV3("local", "l"));

			Assert.Equal(SyncResult.Success, Sync());
			Assert.Equal("server-1", m_repository.GetServerId());
			Assert.NotNull(m_repository.GetClientId());
			Assert.Equal(4, m_repository.Records["local"].Item.Version);
			Assert.All(m_repository.Records.Values, x => Assert.Equal(SyncItemState.Synced, x.State));
			Assert.Equal(new[] { "r1", "r2", "r3" }, new[] { "remote1", "remote2", "remote3" }.Select(m_repository.Text));
			// Each upload is removed once its outcome has been integrated.
			Assert.Empty(m_repository.GetUploads());

			m_repository.Edit(new NoteV3("local", "l2"));
			Assert.Equal(SyncResult.Success, Sync());
			// The second upload advances the global counter to 5.
			Assert.Equal((5L, "l2"), (m_server.Items["local"].Version.Value, ((NoteV3) m_server.Items["local"]).Text));
			Assert.Equal(SyncItemState.Synced, m_repository.Records["local"].State);
		}

		[Fact]
		public void ConflictIntegratesTheRecommendedItemAndSyncsAgain()
		{
			m_repository.Edit(new NoteV3("a", "mine"));
			Sync();
			// The server's copy becomes version 2 with text "theirs", while the local record still
			// holds version 1. The next upload is therefore a conflict.
			m_server.Store(((NoteV3) m_server.Items["a"]).With(null, null, "theirs"));
			m_repository.Edit(new NoteV3("a", "mine2"));

			Assert.Equal(SyncResult.Success, Sync());
			// The recommended item "theirs+mine2" comes down as Modified, is submitted again with
			// version 2, and is accepted.
			Assert.Equal("theirs+mine2", ((NoteV3) m_server.Items["a"]).Text);
			Assert.Equal(("theirs+mine2", SyncItemState.Synced), (m_repository.Text("a"), m_repository.Records["a"].State));
		}

		[Fact]
		public async Task ErrorItemsAndInvalidItemsAndAnUnavailableServer()
		{
			// An "error" text is rejected item by item. The sync reports ClientError, and the
			// record stays in SubmitError.
			m_repository.Edit(new NoteV3("bad", "error"));
			Assert.Equal(SyncResult.ClientError, Sync());
			Assert.Equal(SyncItemState.SubmitError, m_repository.Records["bad"].State);

			var invalid = new MemoryV3Repository();
			var server = new MemoryDocumentClient();
			// An invalid item served by the server is kept as DownloadError, and the sync reports
			// ServerError.
			server.Items["x"] = new InvalidSyncItem("x", new[] { "too long" }, false, 1, 1, TestDates.At(1), null);
			Assert.Equal(SyncResult.ServerError, await new NotesV3Client(invalid, server).SyncAsync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState()));
			Assert.Equal(SyncItemState.DownloadError, invalid.Records["x"].State);

			m_server.Unavailable = true;
			Assert.Equal(SyncResult.ServerUnavailable, await new NotesV3Client(new MemoryV3Repository(), m_server).SyncAsync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState()));
			Assert.Equal(SyncResult.ServerUnavailable, Sync());
			m_repository.Edit(new NoteV3("later", "l"));
			// With the server unavailable, even an upload-only sync fails, and the edit stays
			// Modified.
			Assert.Equal(SyncResult.ServerUnavailable, await m_client.SyncAsync(SyncPurpose.Upload, SyncRestrictions.None, new WorkState()));
			Assert.Equal(SyncItemState.Modified, m_repository.Records["later"].State);
		}

		[Fact]
		public void ChangedServerIdResubmitsItemsAfterItsEpoch()
		{
			m_repository.Edit(new NoteV3("early", "e"));
			Sync();
			// "late" is stored under epoch 2, while "early" stays at epoch 1.
			m_server.Epoch = 2;
			m_repository.Edit(new NoteV3("late", "l"));
			Sync();

			// The server is restored from a backup of epoch 1 under a new ID.
			m_server.Items.Remove("late");
			m_server.PreviousIds.Add(new PreviousServerId { ServerId = "server-1", Epoch = 1 });
			m_server.ServerId = "server-2";
			m_server.Epoch = 3;
			m_repository.Edit(new NoteV3("edited", "new"));

			Assert.Equal(SyncResult.Success, Sync());
			Assert.Equal("server-2", m_repository.GetServerId());
			Assert.Equal(new[] { "early", "edited", "late" }, m_server.Items.Keys.OrderBy(x => x));
			// "late" had an epoch after 1, so it was reset and uploaded again under epoch 3.
			// "early" keeps epoch 1 and is not resent.
			Assert.Equal(3, m_repository.Records["late"].Item.Epoch);
			Assert.Equal(1, m_repository.Records["early"].Item.Epoch);
			Assert.All(m_repository.Records.Values, x => Assert.Equal(SyncItemState.Synced, x.State));
		}

		[Fact]
		public void TooLargeBatchesAreHalvedAndUploadCanBeDisallowed()
		{
			foreach (int i in Enumerable.Range(0, 5))
				m_repository.Edit(new NoteV3("n" + i, "t" + i));
			m_server.MaxItemsPerUpload = 2;

			// With uploads disallowed, nothing is submitted and every record stays Modified.
			Assert.Equal(SyncResult.Success, Sync(SyncRestrictions.DisallowUpload));
			Assert.Empty(m_server.UploadSizes);
			Assert.All(m_repository.Records.Values, x => Assert.Equal(SyncItemState.Modified, x.State));

			Assert.Equal(SyncResult.Success, Sync());
			// The five-item attempt was refused, and the smaller batches of 2, 2 and 1 were
			// accepted.
			Assert.Equal(new[] { 5, 2, 2, 1 }, m_server.UploadSizes);
			Assert.Equal(5, m_server.Items.Count);

			// A limit of 0 refuses even a single note, so it ends in SubmitError.
			m_server.MaxItemsPerUpload = 0;
			m_repository.Edit(new NoteV3("n0", "too big"));
			Assert.Equal(SyncResult.ClientError, Sync());
			Assert.Equal(SyncItemState.SubmitError, m_repository.Records["n0"].State);
		}

		[Fact]
		public async Task RetryingErrorsSkipsAnItemTooLargeEvenAlone()
		{
			// The text "huge" is refused at any batch size.
			m_repository.Edit(new NoteV3("big", "huge"));
			m_repository.Edit(new NoteV3("a", "a"));
			// The condition passed to WorkState becomes true once more than ten uploads have been
			// made.
			var workState = new WorkState(() => m_server.UploadSizes.Count > 10);

			Assert.Equal(SyncResult.ClientError, await m_client.SyncAsync(SyncPurpose.RetryErrors, SyncRestrictions.None, workState));
			// The pair was refused, then each note was sent alone. Only "a" was stored, and "big"
			// was marked SubmitError.
			Assert.Equal(new[] { 2, 1, 1 }, m_server.UploadSizes);
			Assert.Equal(new[] { "a" }, m_server.Items.Keys);
			Assert.Equal(SyncItemState.SubmitError, m_repository.Records["big"].State);
		}

		[Fact]
		public async Task SyncManagerRunsAV3Client()
		{
			m_repository.Edit(new NoteV3("a", "managed"));
			// A null download interval is set, and the manager is disposed at the end of the test.
			using var manager = new SyncManager { SyncDownloadInterval = null };
			manager.AddClient((ISyncClient) m_client);
			manager.Start();
			// "NotesV3" matches the client's ShortNameCore.
			Assert.True(await manager.SyncNowAsync(SyncPurpose.Normal, new[] { "NotesV3" }, CancellationToken.None));
			Assert.Equal("managed", ((NoteV3) m_server.Items["a"]).Text);
		}
	}
}
