using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Threading;

namespace Lorvinix.Sync.Client.InMemory
{
    /// <summary>
    /// The InMemorySyncClientRepository is an example SyncClientRepository
    /// implementation that completely stores the sample sync item data in memory,
    /// for testing and demonstration purposes. You may wish to use it as a starting
    /// point for creating custom implementations that store data in their own
    /// persistence layer.
    /// </summary>
    public class InMemorySyncClientRepository<TSyncItem> : SyncClientRepository<TSyncItem>
        where TSyncItem : SyncItem, new()
    {
        readonly object m_lock;
        readonly string m_clientId;
        readonly List<Record> m_records;
        SyncMilestone? m_lastPermissionMilestone;
        SyncMilestone? m_lastItemMilestone;
        string m_serverId;
        string m_serverRevision;
        bool m_isSyncing;

        class Record
        {
            public TSyncItem Item { get; set; }
            public SyncClientItemState State { get; set; }
        }

        public InMemorySyncClientRepository(string serverId)
        {
            m_lock = new object();
            m_serverId = serverId;
            m_clientId = Guid.NewGuid().ToString("N");
            m_records = new List<Record>();
        }

        public void CreateOrEditItem(TSyncItem item)
        {
            if (item.Id == null)
            {
                throw new ArgumentException("Item needs Id.", nameof(item));
            }

            var newItem = (TSyncItem)item.Clone();
            lock (m_lock)
            {
                Record record = m_records.SingleOrDefault(x => x.Item.Id == newItem.Id);
                if (record != null)
                {
                    long? existingRevision = record.Item.RevisionNumber;
                    if (existingRevision == null && newItem.IsDeleted)
                    {
                        // Item was created offline, then deleted offline. Forget about it.
                        m_records.Remove(record);
                    }
                    else
                    {
                        // Copy the revision number (either of which may be null) from the
                        // existing item into the new item and update the record with
                        // the new item.
                        newItem.RevisionNumber = record.Item.RevisionNumber;
                        record.Item = newItem;
                        record.State = SyncClientItemState.Modified;
                    }
                }
                else if (!newItem.IsDeleted)  // don't waste time creating a deleted offline item
                {
                    newItem.RevisionNumber = null;
                    m_records.Add(new Record { Item = newItem, State = SyncClientItemState.Modified });
                }
            }

            RaiseItemModified();
        }

        public IEnumerable<TSyncItem> GetItems()
        {
            lock (m_lock)
            {
                return m_records.Select(x => (TSyncItem)x.Item.Clone()).ToList().AsReadOnly();
            }
        }

        protected virtual void TransformDuplicatedItem(TSyncItem item)
        {
        }

        protected override string GetClientIdCore() => m_clientId;

        protected override string GetServerIdCore() => m_serverId;

        protected override void BeginSyncCore()
        {
            if (m_isSyncing)
            {
                throw new InvalidOperationException("BeginSync was called again without an intervening EndSync.");
            }

            m_isSyncing = true;
        }

        protected override ReadOnlyCollection<TSyncItem> GatherModifiedItemsCore(SyncOptions options, IWorkState state)
        {
            bool retryErrors = options.HasFlag(SyncOptions.RetryErrors);
            var stateFilter = retryErrors
                ? new[] { SyncClientItemState.SubmitError }
                : new[] { SyncClientItemState.Modified, SyncClientItemState.PendingSync };

            var modifiedItems = new List<TSyncItem>();
            lock (m_lock)
            {
                foreach (Record record in m_records.Where(record => stateFilter.Contains(record.State)))
                {
                    modifiedItems.Add((TSyncItem)record.Item.Clone());
                    record.State = SyncClientItemState.PendingSync;
                }
            }

            return modifiedItems.AsReadOnly();
        }

        protected override void IntegrateSubmitResultCore(SyncSubmitResult<TSyncItem> result, SyncClientSyncResult syncResult, IWorkState state)
        {
            MarkSyncedItems(result.SuccessfulItemIds.EmptyIfNull(), result.NewRevisionNumber ?? 0, syncResult);
            RecordSubmitErrors(result.Errors.EmptyIfNull(), syncResult);
            ResolveConflicts(result.Conflicts.EmptyIfNull(), syncResult);
        }

        void MarkSyncedItems(IEnumerable<string> itemIds, long newRevisionNumber, SyncClientSyncResult syncResult)
        {
            foreach (string itemId in itemIds)
            {
                lock (m_lock)
                {
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == itemId);
                    if (record != null && record.State == SyncClientItemState.PendingSync)
                    {
                        if (record.Item.IsDeleted)
                        {
                            // item was permanently deleted; don't keep it around any more
                            m_records.Remove(record);
                        }
                        else
                        {
                            record.Item.RevisionNumber = newRevisionNumber;
                            record.State = SyncClientItemState.Synced;
                        }
                    }
                }

                syncResult.UploadSuccessCount++;
            }
        }

        void RecordSubmitErrors(IEnumerable<SyncError> errors, SyncClientSyncResult syncResult)
        {
            foreach (var error in errors)
            {
                lock (m_lock)
                {
                    string itemId = error.SubmittedItemId;
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == itemId);

                    if (record != null && error.ErrorCode == SyncErrorCode.NoPermission)
                    {
                        // Lost permission for item, because it was moved either to
                        // a space we lost permission for or to an archive. Server did
                        // not accept the submit.
                        DoLosePermission(itemId, record.State, syncResult);
                        continue;
                    }
                    if (error.ErrorCode != SyncErrorCode.PendingSubmit)
                    {
                        // Any error other than "pendingSubmit" is considered a server error.
                        // Mark the item as SubmitError, so that it is not resubmitted in the next sync.
                        if (record != null && record.State == SyncClientItemState.PendingSync)
                        {
                            record.State = SyncClientItemState.SubmitError;
                        }

                        syncResult.UploadErrorCount++;
                    }
                }
            }
        }

        void DoLosePermission(string itemId, SyncClientItemState? itemState, SyncClientSyncResult syncResult)
        {
            if (itemState != null)
            {
                // clear any state and records, since it is no longer wanted or needed
                m_records.Remove(m_records.SingleOrDefault(x => x.Item.Id == itemId));
            }

            syncResult.LostPermissionCount++;
        }

        void ResolveConflicts(IEnumerable<SyncConflict<TSyncItem>> conflicts, SyncClientSyncResult syncResult)
        {
            foreach (SyncConflict<TSyncItem> conflict in conflicts)
            {
                lock (m_lock)
                {
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == conflict.SubmittedItemId);
                    if (record != null && record.State == SyncClientItemState.PendingSync)
                    {
                        if (conflict.Recommendation == SyncConflictResolution.OverwriteClientItem)
                        {
                            // overwrite client item with item from server
                            Verify.IsNotNull(conflict.ConflictingItem);
                            record.Item = (TSyncItem)conflict.ConflictingItem.Clone();
                            record.State = SyncClientItemState.Synced;
                            syncResult.UploadSuccessCount++;
                        }
                        else if (conflict.Recommendation == SyncConflictResolution.OverwriteServerItem)
                        {
                            // overwrite server item with client's version
                            // update revision so the submit doesn't fail because of revision conflict
                            record.Item.RevisionNumber = conflict.ConflictingItem?.RevisionNumber;
                            record.State = SyncClientItemState.Modified;
                            syncResult.UploadConflictCount++;
                        }
                        else if (conflict.Recommendation == SyncConflictResolution.MergeItems
                            && conflict.RecommendedItem != null)
                        {
                            // overwrite client item with merged item recommended by the server
                            record.Item = (TSyncItem)conflict.RecommendedItem.Clone();
                            record.State = SyncClientItemState.Modified;
                            syncResult.UploadConflictCount++;
                        }
                        else
                        {
                            // don't try to sync this item any further
                            record.State = SyncClientItemState.SubmitError;
                            syncResult.UploadErrorCount++;
                        }
                    }
                }
            }
        }

        protected override SyncMilestones GetLastKnownMilestonesCore()
        {
            lock (m_lock)
            {
                return new SyncMilestones
                {
                    PermissionMilestone = m_lastPermissionMilestone,
                    ItemMilestone = m_lastItemMilestone
                };
            }
        }

        protected override void IntegrateLatestPermissionsCore(
            IEnumerable<SyncPermission> permissions, SyncMilestone? milestone,
            SyncClientSyncResult syncResult, IWorkState state)
        {
            foreach (SyncPermission permission in permissions)
            {
                lock (m_lock)
                {
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == permission.Id);

                    if (record != null)
                    {
                        if (permission.HasAccess == false)
                        {
                            // We lost access to the space that contains the item.
                            m_records.Remove(record);
                            syncResult.LostPermissionCount++;
                        }

                        continue;
                    }

                    // We don't have this item yet.
                    if (permission.HasAccess == true)
                    {
                        // We gained access, so we want to download.
                        // Create placeholder item by giving it a null revision number
                        m_records.Add(
                            new Record
                            {
                                Item = new TSyncItem { Id = permission.Id, IsDeleted = true },
                                State = SyncClientItemState.NeedsDownload
                            });

                        syncResult.GainedPermissionCount++;
                    }
                }
            }

            if (milestone != null)
            {
                lock (m_lock)
                {
                    m_lastPermissionMilestone = milestone;
                }
            }
        }

        protected override void IntegrateLatestItemsCore(IEnumerable<SyncItem> items, SyncMilestone? milestone,
            SyncClientSyncResult syncResult, IWorkState state)
        {
            foreach (SyncItem syncItem in items)
            {
                var item = syncItem as TSyncItem;
                lock (m_lock)
                {
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == syncItem.Id);

                    if (record != null)
                    {
                        // item was downloaded before, or has been modified locally
                        switch (record.State)
                        {
                            case SyncClientItemState.NeedsDownload:
                            case SyncClientItemState.DownloadError:
                                {
                                    record.State = SyncClientItemState.Synced;
                                    break;
                                }
                        }

                        if (record.State != SyncClientItemState.Synced)
                        {
                            // Attempt to download, didn't succeed last time.
                            // Okay to resubmit because id + revision are the same,
                            // so if we formerly got this item, we won't get it again.
                            continue; // goto next item
                        }
                        else if ((item == null && !syncItem.IsDeleted)
                            || syncItem.RevisionNumber == null
                            || (syncItem.RevisionNumber < record.Item.RevisionNumber))
                        {
                            // Update. If we somehow got an old revision, fatal - don't try again.
                            record.State = SyncClientItemState.DownloadError;
                            syncResult.DownloadErrorCount++;
                            continue; // goto next item
                        }

                        if (syncItem.IsDeleted)
                        {
                            // apply deletions immediately
                            m_records.Remove(record);
                            syncResult.DownloadSuccessCount++;
                        }
                        else
                        {
                            record.Item = (TSyncItem)item.Clone();
                            syncResult.DownloadSuccessCount++;
                        }
                    }
                    else
                    {
                        // We don't have this item yet.
                        if (item != null)
                        {
                            // create number is associated with the first revision, so now we
                            // have to remember to not re-download this create number in
                            // case we have downloaded and then update some more items after this item.
                            m_records.Add(new Record
                            {
                                Item = (TSyncItem)item.Clone(),
                                State = SyncClientItemState.Synced
                            });

                            syncResult.DownloadSuccessCount++;
                        }
                        else
                        {
                            // Got a deletion for an item that we don't have.
                            // We don't have to do anything with this item now, but we save a bogus
                            // entry in the record to remember that we don't need
                            // to redownload this item again.
                            m_records.Add(
                                new Record
                                {
                                    Item = new TSyncItem
                                    {
                                        Id = syncItem.Id,
                                        RevisionNumber = syncItem.RevisionNumber,
                                        IsDeleted = true
                                    },
                                    State = SyncClientItemState.DownloadError
                                });

                            syncResult.DownloadErrorCount++;
                        }
                    }
                }
            }

            if (milestone != null)
            {
                lock (m_lock)
                {
                    m_lastItemMilestone = milestone;
                }
            }
        }

        protected override ReadOnlyCollection<string> GetItemsNeedingDownloadCore(SyncOptions options)
        {
            bool retryErrors = options.HasFlag(SyncOptions.RetryErrors);

            lock (m_lock)
            {
                return retryErrors
                    ? m_records.Where(x => x.State == SyncClientItemState.NeedsDownload
                         || x.State == SyncClientItemState.DownloadError)
                            .Select(x => x.Item.Id).ToReadOnlyCollection()
                    : m_records.Where(x => x.State == SyncClientItemState.NeedsDownload)
                            .Select(x => x.Item.Id).ToReadOnlyCollection();
            }
        }

        protected override void EndSyncCore()
        {
            if (!m_isSyncing)
            {
                throw new InvalidOperationException("EndSync was called without first calling BeginSync.");
            }

            m_isSyncing = false;
        }

        protected override void ResetServerIdCore(string serverId)
        {
            if (m_serverId != serverId)
            {
                // lost synchronization
                lock (m_lock)
                {
                    // Clear the revision number for all items so they'll be resubmitted with
                    // no revision number (which means "create new with this id").
                    foreach (Record record in m_records)
                    {
                        record.State = SyncClientItemState.Modified;
                        record.Item.RevisionNumber = null;
                    }

                    // The milestones belong to the old server.
                    m_lastPermissionMilestone = null;
                    m_lastItemMilestone = null;
                }

                m_serverId = serverId;
            }
        }

        protected override ReadOnlyCollection<string> GetSyncedItemIdsCore()
        {
            lock (m_lock)
            {
                return m_records.Where(record => record.State == SyncClientItemState.Synced).Select(record => record.Item.Id)
                    .ToReadOnlyCollection();
            }
        }

        protected override TSyncItem GetSyncItemCore(string id)
        {
            lock (m_lock)
            {
                return m_records.Where(record => record.Item.Id == id).Select(record => (TSyncItem)record.Item.Clone())
                    .SingleOrDefault();
            }
        }

        protected override SyncClientItemState? GetSyncItemStateCore(string id)
        {
            lock (m_lock)
            {
                return m_records.Where(record => record.Item.Id == id).Select(record => (SyncClientItemState?)record.State)
                    .SingleOrDefault();
            }
        }

        protected override void RepairSyncItemCore(string id)
        {
            lock (m_lock)
            {
                Record record = m_records.SingleOrDefault(x => x.Item.Id == id);

                if (record != null)
                {
                    record.State = SyncClientItemState.Modified;
                }
                else // not found
                {
                    var item = new TSyncItem { Id = id, IsDeleted = true };
                    m_records.Add(new Record { Item = item, State = SyncClientItemState.NeedsDownload });
                }
            }
        }

        protected override bool SupportsPatchingCore() => false;

        protected override int CountSyncItemStateCore(SyncClientItemState state)
        {
            lock (m_lock)
            {
                return m_records.Count(record => record.State == state);
            }
        }

        protected override void DeleteItemsNeedingDownloadCore(IEnumerable<string> itemIds)
        {
            lock (m_lock)
            {
                foreach (string itemId in itemIds)
                {
                    Record record = m_records.SingleOrDefault(x => x.Item.Id == itemId);
                    if (record != null && record.Item.IsDeleted
                        && (record.State == SyncClientItemState.NeedsDownload || record.State == SyncClientItemState.DownloadError))
                    {
                        m_records.Remove(record);
                    }
                }
            }
        }

        protected override string GetServerRevisionCore()
        {
            lock (m_lock)
            {
                return m_serverRevision;
            }
        }

        protected override void SetServerRevisionCore(string revision)
        {
            lock (m_lock)
            {
                m_serverRevision = revision;
            }
        }
    }
}
