/*
 * Backs both server repository kinds with one in-memory list of revision records. Each
 * StoredRevision acts as the item entity, the revision entity and the simple entity at once. A
 * RevisionScope gives every item it collects the same next revision number and appends them to the
 * store only in Finish. DatabaseContext and SimpleContext answer their reads by filtering the same
 * RevisionStore. A new context is made per repository call, so all state lives in the store that
 * the test passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvinix.Sync.Server;
using Lorvinix.Sync.Server.Database;

namespace Lorvinix.Sync.Tests
{
	/// <summary>
	/// A caller's storage for the database-backed server repositories, small and in memory: the
	/// revisions as a list of records.
	/// </summary>
	sealed class StoredRevision : ISyncServerItemEntity, ISyncServerRevisionEntity, ISimpleSyncServerEntity
	{
		public string ItemId { get; set; }
		public string ClientId { get; set; }
		public bool IsDeleted { get; set; }
		public DateTimeOffset ModifiedDate { get; set; }
		public long RevisionNumber { get; set; }
		public SyncItem Item { get; set; }

		public string GetSyncItemId() => ItemId;

		/// <summary>
		/// Both the item and the revision entity are this same record, which is why the contexts
		/// can cast entities.Revision back to StoredRevision.
		/// </summary>
		public SyncServerItemRevisionEntities ToEntities() => new SyncServerItemRevisionEntities { Item = this, Revision = this };
	}

	sealed class RevisionStore<TSyncItem>
		where TSyncItem : SyncItem
	{
		public string ServerId { get; } = "store-1";
		public List<StoredRevision> Revisions { get; } = new List<StoredRevision>();
		/// <summary>
		/// 0 for an empty store, otherwise the highest revision of any item.
		/// </summary>
		public long CurrentRevisionNumber => Revisions.Count == 0 ? 0 : Revisions.Max(x => x.RevisionNumber);
		/// <summary>
		/// One record per item ID, the one with the highest revision, including deleted items.
		/// </summary>
		public IEnumerable<StoredRevision> Latest => Revisions.GroupBy(x => x.ItemId).Select(g => g.OrderByDescending(x => x.RevisionNumber).First());

		/// <summary>
		/// The newest record at or below the limit. For example, with revisions 1 and 3 of an item
		/// and a limit of 2, revision 1 is returned.
		/// </summary>
		public StoredRevision Find(string itemId, long maxRevisionNumber = long.MaxValue) =>
			Revisions.Where(x => x.ItemId == itemId && x.RevisionNumber <= maxRevisionNumber).OrderByDescending(x => x.RevisionNumber).FirstOrDefault();

		public StoredRevision FindExact(string itemId, long revisionNumber) => Revisions.FirstOrDefault(x => x.ItemId == itemId && x.RevisionNumber == revisionNumber);

		public TSyncItem CreateItem(StoredRevision revision)
		{
			if (revision == null)
				return null;
			// The stored item is cloned and then stamped with the record's ID and revision,
			// because Add keeps the item with the revision number it arrived with.
			var item = (TSyncItem) revision.Item.Clone();
			item.Id = revision.ItemId;
			item.RevisionNumber = revision.RevisionNumber;
			return item;
		}
	}

	sealed class RevisionScope<TSyncItem> : ISyncServerRevisionScope<TSyncItem>, ISimpleSyncServerRevisionScope<TSyncItem>
		where TSyncItem : SyncItem
	{
		public RevisionScope(RevisionStore<TSyncItem> store)
		{
			m_store = store;
			// The number is fixed when the scope is created from revisions already finished. Every
			// item added through this scope gets it.
			m_revisionNumber = store.CurrentRevisionNumber + 1;
		}

		public bool IsExpired => false;

		public void AddRevision(ISyncServerItemEntity itemEntity, TSyncItem syncItem, SyncClientIds clientIds) => Add(syncItem, clientIds);

		public void AddRevision(ISimpleSyncServerEntity itemEntity, TSyncItem syncItem, SyncClientIds clientIds) => Add(syncItem, clientIds);

		public SyncServerRevisionResult Finish()
		{
			// Adding to the store waits until Finish. Every collected item is then reported as
			// successful under the scope's number.
			m_store.Revisions.AddRange(m_added);
			return new SyncServerRevisionResult { SuccessfulItemIds = m_added.Select(x => x.ItemId).ToList().AsReadOnly(), NewRevisionNumber = m_revisionNumber };
		}

		public void Dispose()
		{
		}

		void Add(TSyncItem item, SyncClientIds clientIds)
		{
			// The item must have a ModifiedDate, or .Value throws.
			m_added.Add(new StoredRevision
			{
				ItemId = item.Id, ClientId = clientIds.ClientId, IsDeleted = item.IsDeleted, ModifiedDate = item.ModifiedDate.Value,
				RevisionNumber = m_revisionNumber, Item = item.Clone(),
			});
		}

		readonly RevisionStore<TSyncItem> m_store;
		readonly long m_revisionNumber;
		readonly List<StoredRevision> m_added = new List<StoredRevision>();
	}

	sealed class DatabaseContext<TSyncItem> : ISyncServerDataContext<TSyncItem>
		where TSyncItem : SyncItem
	{
		public DatabaseContext(RevisionStore<TSyncItem> store) => m_store = store;

		public string GetServerId() => m_store.ServerId;
		public SyncServerItemRevisionEntities GetCurrentRevision(string userId, string itemId) => m_store.Find(itemId)?.ToEntities();
		public SyncServerItemRevisionEntities GetSpecificRevision(string userId, string itemId, long revisionNumber) => m_store.FindExact(itemId, revisionNumber)?.ToEntities();
		public SyncServerItemRevisionEntities GetPatchRevision(string itemId, long maxRevisionNumber) => m_store.Find(itemId, maxRevisionNumber)?.ToEntities();
		public ISyncServerRevisionScope<TSyncItem> StartNewRevision() => new RevisionScope<TSyncItem>(m_store);
		/// <summary>
		/// No permissions are reported.
		/// </summary>
		public SyncServerLatestPermissions GetLatestPermissions(string userId, SyncMilestone milestone) => null;
		public TSyncItem CreateSyncItemFromRevision(SyncServerItemRevisionEntities entities) => m_store.CreateItem((StoredRevision) entities.Revision);

		public bool CanCreateItem(string userId, TSyncItem item, out SyncError syncError)
		{
			syncError = null;
			return true;
		}

		public bool CanEditItem(string userId, TSyncItem item, SyncServerItemRevisionEntities entities, out SyncError syncError)
		{
			syncError = null;
			return true;
		}

		public SyncServerLatestItemEntities GetLatestItemEntities(SyncClientIds clientIds, SyncLatestItemsSettings settings, SyncMilestone milestone)
		{
			// Only the latest revisions whose revision-and-ID milestone is past the given one are
			// returned. The new milestone is one past the current revision, with no item ID.
			return new SyncServerLatestItemEntities
			{
				Entities = m_store.Latest.Where(x => SyncMilestone.FromRevisionNumberAndItemId(x.RevisionNumber, x.ItemId) > milestone).Select(x => x.ToEntities()).ToList(),
				Milestone = SyncMilestone.FromRevisionNumberAndItemId(m_store.CurrentRevisionNumber + 1, null),
			};
		}

		public void Dispose()
		{
		}

		readonly RevisionStore<TSyncItem> m_store;
	}

	sealed class SimpleContext<TSyncItem> : ISimpleSyncServerDataContext<TSyncItem>
		where TSyncItem : SyncItem
	{
		public SimpleContext(RevisionStore<TSyncItem> store) => m_store = store;

		public string GetServerId() => m_store.ServerId;
		public ISimpleSyncServerEntity GetCurrentRevision(string userId, string itemId) => m_store.Find(itemId);
		public TSyncItem GetSyncItem(string itemId, long revisionNumber, string userId) => m_store.CreateItem(m_store.FindExact(itemId, revisionNumber));
		public TSyncItem GetSyncItemForPatching(string itemId, long maxRevisionNumber, string userId) => m_store.CreateItem(m_store.Find(itemId, maxRevisionNumber));
		public ISimpleSyncServerRevisionScope<TSyncItem> StartNewRevision(SyncClientIds clientIds) => new RevisionScope<TSyncItem>(m_store);
		/// <summary>
		/// Latest revisions of the requested IDs only. Unknown IDs are simply absent.
		/// </summary>
		public IEnumerable<ISimpleSyncServerEntity> GetItemEntities(SyncClientIds clientIds, IEnumerable<string> itemIds) => m_store.Latest.Where(x => itemIds.Contains(x.ItemId)).ToList();
		public TSyncItem CreateSyncItemFromRevision(ISimpleSyncServerEntity entities) => m_store.CreateItem((StoredRevision) entities);

		public bool CanCreateItem(string userId, TSyncItem item, out SyncError syncError)
		{
			syncError = null;
			return true;
		}

		public bool CanEditItem(string userId, TSyncItem item, ISimpleSyncServerEntity entity, out SyncError syncError)
		{
			syncError = null;
			return true;
		}

		public IEnumerable<SyncPermission> GetLatestPermissions(SyncClientIds clientIds, long earliestRevisionNumber, out long currentRevisionNumber)
		{
			// Reports no permissions and a current revision of 0.
			currentRevisionNumber = 0;
			return null;
		}

		public IEnumerable<ISimpleSyncServerEntity> GetLatestItemEntities(SyncClientIds clientIds, long earliestRevisionNumber, out long currentRevisionNumber)
		{
			currentRevisionNumber = m_store.CurrentRevisionNumber;
			// Inclusive: a revision equal to earliestRevisionNumber is returned.
			return m_store.Latest.Where(x => x.RevisionNumber >= earliestRevisionNumber).ToList();
		}

		public void Dispose()
		{
		}

		readonly RevisionStore<TSyncItem> m_store;
	}

	sealed class TestDatabaseRepository<TSyncItem> : DatabaseSyncServerRepository<TSyncItem>
		where TSyncItem : SyncItem
	{
		public TestDatabaseRepository(RevisionStore<TSyncItem> store, bool createsPatches)
		{
			m_store = store;
			m_createsPatches = createsPatches;
		}

		/// <summary>
		/// Each call gets a fresh context over the same store, so revisions written through one
		/// context are seen by the next.
		/// </summary>
		protected override ISyncServerDataContext<TSyncItem> CreateDataContext(SyncServerDataContextPurpose purpose) => new DatabaseContext<TSyncItem>(m_store);
		/// <summary>
		/// Conflicts are never resolved here and are left to the base class.
		/// </summary>
		protected override bool TryResolveConflictCore(SyncClientIds clientIds, SyncConflict<TSyncItem> conflict) => false;
		protected override string GetServerNameCore() => "database";
		/// <summary>
		/// Controls whether the server builds patches for patchable items.
		/// </summary>
		protected override bool ShouldCreatePatches() => m_createsPatches;

		readonly RevisionStore<TSyncItem> m_store;
		readonly bool m_createsPatches;
	}

	sealed class TestSimpleRepository<TSyncItem> : SimpleSyncServerRepository<TSyncItem>
		where TSyncItem : SyncItem, new()
	{
		public TestSimpleRepository(RevisionStore<TSyncItem> store, bool createsPatches)
		{
			m_store = store;
			m_createsPatches = createsPatches;
		}

		protected override ISimpleSyncServerDataContext<TSyncItem> CreateDataContext(SyncServerDataContextPurpose purpose) => new SimpleContext<TSyncItem>(m_store);
		protected override bool TryResolveConflictCore(SyncClientIds clientIds, SyncConflict<TSyncItem> conflict) => false;
		protected override string GetServerNameCore() => "simple";
		protected override bool ShouldCreatePatches() => m_createsPatches;

		readonly RevisionStore<TSyncItem> m_store;
		readonly bool m_createsPatches;
	}
}
