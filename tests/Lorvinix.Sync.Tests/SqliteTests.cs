/*
 * Syncs a SQLite-file client store with in-memory sync servers and checks what the file keeps
 * afterwards. CreateDatabase builds the item table and the sync tables first. SqliteNoteRepository
 * then opens its own connector on that path for each operation. Save writes local edits as
 * Modified, and SyncClient moves them through an InMemorySyncService. SubmitRecordingService sits
 * between client and service to log the CanPatch setting of every submit. Each test instance works
 * in its own temporary folder, and every database it makes is a separate file inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Libronix.Utility.Data;
using Libronix.Utility.Json;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Client;
using Lorvinix.Sync.Client.InMemory;
using Lorvinix.Sync.Client.Sqlite;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.InMemory;
using Xunit;

namespace Lorvinix.Sync.Tests
{
	/// <summary>
	/// A SQLite client store written the way a caller writes one: an item table and its CRUD.
	/// </summary>
	sealed class SqliteNoteRepository<T> : SqliteSyncClientRepository<T>
		where T : SyncItem, new()
	{
		public SqliteNoteRepository(string path, bool supportsPatching = false)
		{
			m_path = path;
			m_supportsPatching = supportsPatching;
		}

		public static void CreateDatabase(string path, bool supportsPatching = false)
		{
			using (var connector = CreateConnector(path))
			{
				// Column names must match ItemSchema below. Json and Revision may be null because
				// CreateItem inserts rows with only Id, SyncState and IsDeleted.
				connector.ExecuteNonQuery("create table Items (Id text primary key not null, SyncState int not null, Revision int, IsDeleted int not null, Json text)");
				// The client and server IDs and the milestones come from this table, which is why
				// they survive reopening the file in SqliteStoreSyncsWithAServer.
				SqliteSyncClientRepositoryUtility.CreateSyncInfoTable(connector);
				// The patch table exists only when patching is on. A repository built with
				// supportsPatching true reads and writes it through ReadItemToPatch and
				// UpdateItemToPatch, so both flags must agree.
				if (supportsPatching)
					SqliteSyncClientRepositoryUtility.CreateSyncItemsToPatchTable(connector);
			}
		}

		public static IConnector CreateConnector(string path) => new SqliteConnector("Data Source=" + path + ";Pooling=False");

		// Saves a local edit, as the application does.
		public void Save(T item)
		{
			// The read of the stored revision and the write run in one transaction on one
			// connection.
			using (OpenConnection())
			using (BeginTransaction())
			{
				var existing = ReadItem(item.Id);
				// Works on a clone, so the caller's object keeps its own RevisionNumber.
				var saved = (T) item.Clone();
				// The stored revision replaces whatever the caller set, so a local edit always
				// carries the revision last synced. A new item has no row, so it gets null.
				saved.RevisionNumber = existing?.RevisionNumber;
				UpdateItem(saved, SyncClientItemState.Modified);
				CommitTransaction();
			}
			// Raised after the using blocks, so listeners run once the transaction is committed
			// and the connection is disposed.
			RaiseItemModified();
		}

		protected override IConnector CreateConnector() => CreateConnector(m_path);

		protected override SqliteSyncClientRepositoryItemSchema ItemSchema { get; } = new SqliteSyncClientRepositoryItemSchema
		{
			TableName = "Items", IdColumnName = "Id", StateColumnName = "SyncState", RevisionNumberColumnName = "Revision", IsDeletedColumnName = "IsDeleted",
		};

		protected override void CreateItem(string itemId, SyncClientItemState itemState) =>
			Connector.ExecuteNonQuery("insert into Items (Id, SyncState, IsDeleted) values (@Id, @SyncState, 1)", "Id", itemId, "SyncState", (int) itemState);

		protected override T ReadItem(string itemId)
		{
			// Returns null when no row exists. A row inserted by CreateItem has null Json and is
			// read as a bare item holding only its Id.
			using (var reader = Connector.ExecuteReader("select Json, Revision, IsDeleted from Items where Id = @Id", "Id", itemId))
			{
				if (!reader.Read())
					return null;
				string json = reader.GetValue<string>(0);
				var item = json == null ? new T { Id = itemId } : JsonUtility.FromJson<T>(json, SyncJsonUtility.CreateInputSettings<T>());
				// Revision and deletion come from their columns rather than the JSON. The columns
				// are what the sync code updates, so they win over any stale values in the
				// serialized text.
				item.RevisionNumber = reader.GetValue<long?>(1);
				item.IsDeleted = reader.GetValue<bool>(2);
				return item;
			}
		}

		protected override void UpdateItem(T item, SyncClientItemState itemState) =>
			Connector.ExecuteNonQuery("insert or replace into Items (Id, SyncState, Revision, IsDeleted, Json) values (@Id, @SyncState, @Revision, @IsDeleted, @Json)",
				"Id", item.Id, "SyncState", (int) itemState, "Revision", item.RevisionNumber, "IsDeleted", item.IsDeleted, "Json", item.ToJson(SyncJsonUtility.CreateOutputSettings<T>()));

		protected override void DeleteItem(string itemId) => Connector.ExecuteNonQuery("delete from Items where Id = @Id", "Id", itemId);

		protected override bool SupportsPatchingCore() => m_supportsPatching;

		protected override T ReadItemToPatch(string itemId, long? revisionNumber) => SqliteSyncClientRepositoryUtility.ReadItemToPatch<T>(Connector, itemId, revisionNumber);

		protected override void UpdateItemToPatch(T item) => SqliteSyncClientRepositoryUtility.UpdateItemToPatch(Connector, item);

		readonly string m_path;
		readonly bool m_supportsPatching;
	}

	/// <summary>
	/// Hands each call on to a service and records whether each submit allows patches.
	/// </summary>
	sealed class SubmitRecordingService : ISyncService
	{
		/// <summary>
		/// Wraps another service and passes every call through to it.
		/// </summary>
		public SubmitRecordingService(ISyncService service) => m_service = service;

		/// <summary>
		/// One entry per submit, in call order. PatchingStoreKeepsItemsToPatch expects false and
		/// then true.
		/// </summary>
		public List<bool> SubmitCanPatch { get; } = new List<bool>();
		public string ServerId => m_service.ServerId;
		public void Connect(IWorkState state) => m_service.Connect(state);
		public void Disconnect(IWorkState state) => m_service.Disconnect(state);

		public SyncSubmitResult<SyncItem> SubmitItems(IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings, IWorkState state)
		{
			// Recorded before the call is passed on, so a submit that throws still leaves its
			// entry.
			SubmitCanPatch.Add(settings.CanPatch);
			return m_service.SubmitItems(items, settings, state);
		}

		public SyncLatestItemsResult<SyncItem> GetLatestItems(SyncMilestones milestones, SyncLatestItemsSettings settings, IWorkState state) =>
			m_service.GetLatestItems(milestones, settings, state);

		readonly ISyncService m_service;
	}

	public sealed class SqliteTests : IDisposable
	{
		/// <summary>
		/// The folder name is built from a fresh GUID when the instance is constructed. xUnit makes
		/// one instance per test, so tests never share files.
		/// </summary>
		readonly string m_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sync-sqlite-" + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// Deletes recursively, which removes every database the test created.
		/// </summary>
		public void Dispose() => Directory.Delete(m_folder, true);

		string NewDatabase(bool supportsPatching = false)
		{
			// A GUID file name lets one test make several databases in the same folder.
			string path = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".db");
			SqliteNoteRepository<NoteItem>.CreateDatabase(path, supportsPatching);
			return path;
		}

		/// <summary>
		/// Builds a new SyncClient and service on each call. Only the repository and the server
		/// carry state from one call to the next.
		/// </summary>
		static SyncClientSyncResult Sync(ISyncClientRepository repository, SyncServer server, string clientId) =>
			new SyncClient(repository, new InMemorySyncService(server) { ClientId = clientId }).Sync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState());

		/// <summary>
		/// The minute feeds TestDates.At, so a later edit gets a later ModifiedDate than an earlier
		/// one.
		/// </summary>
		static NoteItem Note(string id, string text, int minute = 0, bool deleted = false) =>
			new NoteItem { Id = id, Text = text, ModifiedDate = TestDates.At(minute), IsDeleted = deleted };

		[Fact]
		public void SqliteStoreSyncsWithAServer()
		{
			var server = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			string path = NewDatabase();
			var repository = new SqliteNoteRepository<NoteItem>(path);
			var other = new InMemorySyncClientRepository<NoteItem>(server.ServerId);

			// Save marks the item Modified. The first upload then gives it revision 1 on the empty
			// server.
			repository.Save(Note("a", "local"));
			Assert.Equal(SyncClientItemState.Modified, repository.GetSyncItemState("a"));
			Assert.Equal(1, Sync(repository, server, "sqlite").UploadSuccessCount);
			Assert.Equal(SyncClientItemState.Synced, repository.GetSyncItemState("a"));
			Assert.Equal(1, repository.GetSyncItem("a").RevisionNumber);

			// A second, in-memory client writes "b" to the server, and the SQLite store must
			// download it.
			other.CreateOrEditItem(Note("b", "remote"));
			Sync(other, server, "memory");
			Assert.Equal(1, Sync(repository, server, "sqlite").DownloadSuccessCount);
			Assert.Equal("remote", ((NoteItem) repository.GetSyncItem("b")).Text);

			// The other client deletes "a" with a later date. After the SQLite sync the row is
			// gone, so its state is null and only "b" is listed as synced.
			other.CreateOrEditItem(Note("a", "local", 1, deleted: true));
			Sync(other, server, "memory");
			Sync(repository, server, "sqlite");
			Assert.Null(repository.GetSyncItemState("a"));
			Assert.Equal(new[] { "b" }, repository.GetSyncedItemIds());

			// The server ID and milestones persist in the file.
			var reopened = new SqliteNoteRepository<NoteItem>(path);
			Assert.Equal(server.ServerId, reopened.ServerId);
			Assert.Equal(repository.ClientId, reopened.ClientId);
			Assert.Equal(repository.GetLastKnownMilestones().ToString(), reopened.GetLastKnownMilestones().ToString());
			Assert.NotNull(reopened.GetLastKnownMilestones().ItemMilestone);

			// A new server ID resets the items, which are uploaded there.
			var newServer = new SyncServer(new InMemorySyncServerRepository<NoteItem>());
			// Only "b" is uploaded because "a" was deleted earlier. The count of 1 and the single
			// item on the new server both follow from that.
			Assert.Equal(1, Sync(reopened, newServer, "sqlite").UploadSuccessCount);
			Assert.Equal(newServer.ServerId, reopened.ServerId);
			Assert.Equal("b", newServer.GetLatestItems(new SyncClientIds { ServerId = newServer.ServerId }, null, null).Items.Single().Id);
		}

		[Fact]
		public void VersionOneSyncInfoTableIsUpgraded()
		{
			// Lays out the older sync-info format by hand: one row with four columns and no
			// version table.
			string path = Path.Combine(m_folder, "v1.db");
			using (var connector = SqliteNoteRepository<NoteItem>.CreateConnector(path))
			{
				connector.ExecuteNonQuery("create table Items (Id text primary key not null, SyncState int not null, Revision int, IsDeleted int not null, Json text)");
				connector.ExecuteNonQuery("create table SyncInfo (ClientId text, ServerId text, LastKnownPermissionMilestone text, LastKnownItemMilestone text)");
				// The milestone strings are opaque here. The test only checks that they come back
				// unchanged.
				connector.ExecuteNonQuery("insert into SyncInfo values (@ClientId, @ServerId, @Permission, @Item)", "ClientId", "old-client", "ServerId", "old-server", "Permission", "3", "Item", "7:x¦6");
			}

			// Opening a repository on the old file must still yield the old IDs and milestones.
			var repository = new SqliteNoteRepository<NoteItem>(path);
			Assert.Equal("old-client", repository.ClientId);
			Assert.Equal("old-server", repository.ServerId);
			var milestones = repository.GetLastKnownMilestones();
			Assert.Equal(("3", "7:x¦6"), (milestones.PermissionMilestone.ToString(), milestones.ItemMilestone.ToString()));
			using (var connector = SqliteNoteRepository<NoteItem>.CreateConnector(path))
			{
				// After the upgrade the file has a version table and a key/value SyncInfo table,
				// which the two queries read.
				Assert.Equal(3, connector.ExecuteScalar<int?>("select Version from SyncInfoVersion"));
				Assert.Equal("1", connector.ExecuteScalar<string>("select Value from SyncInfo where Key = @Key", "Key", "SyncContractVersion"));
			}
		}

		[Fact]
		public void PatchingStoreKeepsItemsToPatch()
		{
			// The database-backed server is told to create patches, and DocumentItem is patchable,
			// so patches can flow both ways.
			var server = new SyncServer(new TestDatabaseRepository<DocumentItem>(new RevisionStore<DocumentItem>(), createsPatches: true));
			string path = NewDatabase(supportsPatching: true);
			var repository = new SqliteNoteRepository<DocumentItem>(path, supportsPatching: true);
			var other = new InMemorySyncClientRepository<DocumentItem>(server.ServerId);

			// The long body makes a patch much smaller than the whole item.
			repository.Save(new DocumentItem { Id = "d", Title = "one", Body = DocumentItem.LongText('a'), ModifiedDate = TestDates.At(1) });
			// The same client and recording service are used for both SQLite syncs, so
			// SubmitCanPatch holds one entry per sync.
			var service = new SubmitRecordingService(new InMemorySyncService(server) { ClientId = "sqlite" });
			var client = new SyncClient(repository, service);
			client.Sync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState());
			Sync(other, server, "memory");
			using (var connector = SqliteNoteRepository<NoteItem>.CreateConnector(path))
			{
				// After the first upload the store keeps a copy of the item at revision 1 to serve
				// as a patch base. No copy exists for revision 2.
				Assert.True(SqliteSyncClientRepositoryUtility.HasItemToPatch(connector, "d", 1));
				Assert.False(SqliteSyncClientRepositoryUtility.HasItemToPatch(connector, "d", 2));
				Assert.Equal("one", SqliteSyncClientRepositoryUtility.ReadItemToPatch<DocumentItem>(connector, "d", null).Title);
			}

			// The next edit goes up as a patch and a remote edit comes down as one.
			var edited = (DocumentItem) repository.GetSyncItem("d");
			edited.Title = "two";
			edited.ModifiedDate = TestDates.At(2);
			repository.Save(edited);
			// Revision 2 comes from this upload. The other client then downloads the new title.
			Assert.Equal(1, client.Sync(SyncPurpose.Normal, SyncRestrictions.None, new WorkState()).UploadSuccessCount);
			// Patches are allowed only once the store knows an item milestone.
			Assert.Equal(new[] { false, true }, service.SubmitCanPatch);
			Sync(other, server, "memory");
			Assert.Equal("two", other.GetItems().Single().Title);

			var remote = other.GetItems().Single();
			remote.Title = "three";
			remote.ModifiedDate = TestDates.At(3);
			other.CreateOrEditItem(remote);
			Sync(other, server, "memory");
			// The remote edit creates revision 3 on the server. The SQLite store downloads it, and
			// the untouched body shows the patch was applied onto the stored base.
			Assert.Equal(1, Sync(repository, server, "sqlite").DownloadSuccessCount);
			var synced = (DocumentItem) repository.GetSyncItem("d");
			Assert.Equal(("three", DocumentItem.LongText('a'), 3L), (synced.Title, synced.Body, synced.RevisionNumber.Value));

			using (var connector = SqliteNoteRepository<NoteItem>.CreateConnector(path))
			{
				// The download replaced the patch base with revision 3.
				Assert.True(SqliteSyncClientRepositoryUtility.HasItemToPatch(connector, "d", 3));
				// Clearing the table leaves no base at all, so even the unrestricted lookup with a
				// null revision finds nothing.
				SqliteSyncClientRepositoryUtility.ResetSyncItemsToPatch(connector);
				Assert.False(SqliteSyncClientRepositoryUtility.HasItemToPatch(connector, "d", null));
			}
		}
	}
}
