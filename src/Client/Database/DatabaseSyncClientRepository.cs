using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Logging;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Patch;
using Newtonsoft.Json;

namespace Lorvinix.Sync.Client.Database
{
	/// <summary>
	/// Base class for client repositories backed by a database.
	/// </summary>
	/// <typeparam name="TSyncItem">The <see cref="SyncItem"/> subclass handled by this repository.</typeparam>
	/// <remarks>
	/// <para>This class abstracts the details of reading and writing data from a commerce client's internal database into subclass implementations of the methods declared
	/// below. This class does not make any low-level database queries or calls. Instead, it uses C#'s <c>using</c> blocks to automatically open and close database
	/// connections and transactions, and the methods declared by this class use this fact to replace database-specific calls (e.g. "commit", "rollback", "begin
	/// transaction") with no-ops.</para>
	/// </remarks>
	public abstract class DatabaseSyncClientRepository<TSyncItem> : SyncClientRepository<TSyncItem>
		where TSyncItem : SyncItem
	{
		#region Sync client repository core method implementations

		/// <inheritdoc />
		protected sealed override string GetClientIdCore()
		{
			using (OpenConnection())
			{
				string result = GetDatabaseId();

				Log.Debug("Got database ID: {0}", result);

				return result;
			}
		}

		/// <inheritdoc />
		protected override string GetServerIdCore()
		{
			using (OpenConnection())
			{
				string result = GetServerId();

				Log.Debug("Got server ID: {0}", result);

				return result;
			}
		}

		/// <inheritdoc />
		protected override void BeginSyncCore()
		{
			// No-op.
		}

		/// <inheritdoc />
		protected sealed override ReadOnlyCollection<TSyncItem> GatherModifiedItemsCore(SyncOptions options, IWorkState state)
		{
			PreGatherModifiedItems(options, state);

			if (state.Canceled)
				return ListUtility.CreateReadOnlyCollection<TSyncItem>();

			bool retryErrors = options.HasFlag(SyncOptions.RetryErrors);

			var modifiedItems = new List<ModifiedItem>();

			using (OpenConnection())
			using (BeginTransaction())
			{
				ReadOnlyCollection<string> itemIds = retryErrors ?
					GetItemIdsWithState(SyncClientItemState.SubmitError) :
					GetItemIdsWithState(SyncClientItemState.Modified).Concat(GetItemIdsWithState(SyncClientItemState.PendingSync)).ToReadOnlyCollection();

				bool patchingSupported = SupportsPatching();

				foreach (string id in itemIds)
				{
					if (state.Canceled)
						return ListUtility.CreateReadOnlyCollection<TSyncItem>();

					TSyncItem item = ReadItem(id);

					var modifiedItem = new ModifiedItem
					{
						Item = item
					};

					if (patchingSupported && !retryErrors)
					{
						var patchable = item as IPatchableSyncItem;

						if ((patchable != null) && patchable.ShouldCreatePatch())
						{
							TSyncItem itemToPatch = ReadItemToPatch(id, null);

							if (itemToPatch != null)
								modifiedItem.ItemToPatch = itemToPatch;
						}
					}

					modifiedItems.Add(modifiedItem);

					SetItemState(id, SyncClientItemState.PendingSync);
				}

				CommitTransaction();
			}

			// Outside the above transaction do the patch create steps if required. This keeps the transaction shorter. The revision numbers of the
			// stored items haven't been changed so the edits in the meantime will get another sync chance.

			var items = new List<TSyncItem>(modifiedItems.Count);
			foreach (ModifiedItem m in modifiedItems)
			{
				TSyncItem item = m.Item;

				if (m.ItemToPatch != null)
				{
					if (state.Canceled)
						return ListUtility.CreateReadOnlyCollection<TSyncItem>();

					var patchable = (IPatchableSyncItem)m.Item;
					TSyncItem patched = (TSyncItem)patchable.CreatePatchFrom(m.ItemToPatch);

					if (patched != null)
						item = patched;
				}

				items.Add(item);
			}

			var result = items.AsReadOnly();

			result = PostGatherModifiedItems(options, result, state).ToReadOnlyCollection();

			if (state.Canceled)
				return ListUtility.CreateReadOnlyCollection<TSyncItem>();

			return result;
		}

		/// <inheritdoc />
		protected sealed override void IntegrateSubmitResultCore(SyncSubmitResult<TSyncItem> result, SyncClientSyncResult syncResult, IWorkState state)
		{
			List<SyncConflict<TSyncItem>> resolvableConflicts = result.Conflicts.EmptyIfNull().Where
			(
				x => (x.Recommendation == SyncConflictResolution.MergeItems) || (x.Recommendation == SyncConflictResolution.OverwriteClientItem)
			).ToList();

			List<string> changingItemIds = resolvableConflicts.Select(x => x.SubmittedItemId).ToList();
			bool haveChangingItems = (changingItemIds.Count > 0);

			if (haveChangingItems)
				ReportChangingItems(changingItemIds.AsReadOnly());

			var changedItems = new List<SyncItemChange>();
			var newRevisionNumbers = new List<SyncItemIdAndRevisionNumber>();

			if (resolvableConflicts.Count > 0)
			{
				// These are on a separate connection for the two reasons: we might be using a write transaction below (meaning that we'd be waiting on ourselves to commit
				// if we did all this on the same connection), and applying a patch needs to be able to read the current item.

				using (OpenConnection())
				using (BeginTransaction())
				{
					foreach (SyncConflict<TSyncItem> conflict in resolvableConflicts)
					{
						if (state.Canceled)
							return;

						// If the conflict is a pending sync item we patched then we need to make sure the conflicting and recommended items are fixed up.

						SyncClientItemState? clientState = GetItemState(conflict.SubmittedItemId);

						if (clientState == SyncClientItemState.PendingSync)
						{
							conflict.RecommendedItem = ApplyAnyConflictItemPatch(conflict.RecommendedItem);
							conflict.ConflictingItem = ApplyAnyConflictItemPatch(conflict.ConflictingItem);
						}
					}

					CommitTransaction();
				}
			}

			PreIntegrateSubmitResult(result, state);
			if (state.Canceled)
				return;

			using (OpenConnection())
			using (BeginTransaction())
			{
				foreach (string id in result.SuccessfulItemIds.EmptyIfNull())
				{
					SyncClientItemState? clientState = GetItemState(id);

					// Submitted items get marked as synced unless the stored item is deleted in the meantime. If submitted item was deleted, it's removed from the database
					// unless a concurrent modify operation marks it modified again. Having a concurrent modify operation before end sync and not submitting is fine because
					// it will be handled correctly when it's seen in the next incremental gather. If a concurrent modify happens after end is called but before the commit, it's
					// very unlikely (because this code runs quickly), but this code will lead to the client getting the old server version of the item instead of the new
					// modified version. The next sync will then move the item back to modified.

					if (clientState == SyncClientItemState.PendingSync)
					{
						Log.Debug("Item successfully submitted and marked as synced: {0}", id);

						SetItemState(id, SyncClientItemState.Synced);

						if (IsItemDeleted(id))
						{
							Log.Debug("Deleted item successfully submitted; deleting item from repository: {0}", id);

							DeleteItem(id);
						}
						else
						{
							DoSetItemRevisionNumber(id, result.NewRevisionNumber, newRevisionNumbers);

							if (SupportsPatching())
							{
								TSyncItem item = ReadItem(id);

								UpdateItemToPatch(item);
							}
						}
					}
					else
					{
						if (clientState != null)
						{
							Log.Debug("Item successfully submitted but modified in the meantime: {0}", id);
						}
						else
						{
							Log.Warn("Item successfully submitted but deleted in the meantime: {0}", id);

							CreateItem(id, SyncClientItemState.Modified);
						}

						DoSetItemRevisionNumber(id, result.NewRevisionNumber, newRevisionNumbers);
					}

					syncResult.UploadSuccessCount++;
				}

				foreach (SyncError error in result.Errors.EmptyIfNull())
				{
					string id = error.SubmittedItemId;
					SyncClientItemState? clientState = GetItemState(id);

					// Submitted items not marked as synced were modified again since syncing began or deleted. We leave these as-is for the next time.
					if (error.ErrorCode == SyncErrorCode.NoPermission)
					{
						DoLosePermission(id, clientState, changedItems, syncResult);
					}
					else if (error.ErrorCode == SyncErrorCode.PendingSubmit)
					{
						// This item is pending submit, so we aren't able to update it since the data isn't quite final yet. We quietly leave it alone
						// and wait for the submit to complete, which will result in the item becoming successfully submitted.
						Log.Warn("Item is pending submit; not reporting error: {0}", id);
					}
					else
					{
						if (clientState == SyncClientItemState.PendingSync)
						{
							Log.Error("Item of type {0} failed to submit; marked as error: {1}. Message: {2}", typeof(TSyncItem).Name, id, error.ErrorMessage);

							SetItemState(id, SyncClientItemState.SubmitError);
						}
						else
						{
							Log.Error("Item failed to submit but modified in the meantime: {0}", id);
						}

						syncResult.UploadErrorCount++;
					}
				}

				foreach (SyncConflict<TSyncItem> conflict in result.Conflicts.EmptyIfNull())
				{
					string id = conflict.SubmittedItemId;
					SyncClientItemState? clientState = GetItemState(id);
					if (clientState == SyncClientItemState.PendingSync)
					{
						SyncConflictResolution resolution = conflict.Recommendation;

						switch (resolution)
						{
							case SyncConflictResolution.MergeItems:
								Log.Debug("Sync conflict; using recommended item: {0}", id);

								if (conflict.RecommendedItem != null)
								{
									conflict.RecommendedItem.ModifiedDate = DateTimeOffset.Now;
									DoUpdateItem(conflict.RecommendedItem, (conflict.RecommendedItem.RevisionNumber == result.NewRevisionNumber) ? SyncClientItemState.Synced : SyncClientItemState.Modified, changedItems);
									syncResult.UploadConflictCount++;
								}
								else
								{
									Log.Error("Failed to integrate recommended item.");

									SetItemState(id, SyncClientItemState.SubmitError);

									syncResult.UploadErrorCount++;
								}
								break;
							case SyncConflictResolution.OverwriteServerItem:
								Log.Debug("Sync conflict; overwriting server item by setting revision number: {0}", id);

								SetItemState(id, SyncClientItemState.Modified);
								DoSetItemRevisionNumber(id, conflict.ConflictingItem?.RevisionNumber, newRevisionNumbers);

								syncResult.UploadConflictCount++;
								break;
							case SyncConflictResolution.OverwriteClientItem:
								Log.Debug("Sync conflict; overwriting client item with conflicting item: {0}", id);

								if (conflict.ConflictingItem != null)
								{
									DoUpdateItem(conflict.ConflictingItem, SyncClientItemState.Synced, changedItems);
									syncResult.UploadSuccessCount++;
								}
								else
								{
									Log.Error("Failed to integrate conflicting item.");

									SetItemState(id, SyncClientItemState.SubmitError);

									syncResult.UploadErrorCount++;
								}
								break;
							default:
								throw new InvalidOperationException(StringUtility.FormatInvariant("Sync conflict resolution type {0} is not supported.", conflict.Recommendation));
						}
					}
					else
					{
						Log.Debug("Sync conflict but modified in the meantime: {0}", id);

						syncResult.UploadConflictCount++;
					}
				}

				CommitTransaction();
			}

			PostIntegrateSubmitResult(state);

			if (haveChangingItems)
				DoReportChangedItems(changedItems.AsReadOnly());

			if (newRevisionNumbers.Count > 0)
				ReportNewRevisionNumbers(newRevisionNumbers.AsReadOnly());
		}

		/// <inheritdoc />
		protected sealed override SyncMilestones GetLastKnownMilestonesCore()
		{
			using (OpenConnection())
			{
				return new SyncMilestones()
				{
					PermissionMilestone = GetLastKnownPermissionMilestone(),
					ItemMilestone = GetLastKnownItemMilestone(),
				};
			}
		}

		/// <inheritdoc />
		protected sealed override void IntegrateLatestPermissionsCore(IEnumerable<SyncPermission> permissions, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state)
		{
			var permissionsList = permissions.ToReadOnlyCollection();

			List<string> changingItemIds = permissionsList.Where(x => x.HasAccess == false).Select(x => x.Id).ToList();
			bool haveChangingItems = (changingItemIds.Count > 0);

			if (haveChangingItems)
				ReportChangingItems(changingItemIds.AsReadOnly());

			var changedItems = new List<SyncItemChange>();

			using (OpenConnection())
			using (BeginTransaction())
			{
				foreach (SyncPermission permission in permissionsList)
				{
					string id = permission.Id;
					SyncClientItemState? itemState = GetItemState(id);
					if (permission.HasAccess == false)
					{
						DoLosePermission(id, itemState, changedItems, syncResult);
					}
					else if (permission.HasAccess == true)
					{
						if (itemState == null)
						{
							Log.Info("Gained permission to item; creating stub: {0}", id);

							CreateItem(id, SyncClientItemState.NeedsDownload);

							syncResult.GainedPermissionCount++;
						}
						else
						{
							Log.Debug("Gained permission to item we already have: {0}", id);

							syncResult.GainedPermissionCount++;
						}
					}
				}

				if (milestone != null)
					SetLastKnownPermissionMilestone(milestone);

				CommitTransaction();
			}

			if (haveChangingItems)
				DoReportChangedItems(changedItems.AsReadOnly());
		}

		/// <inheritdoc />
		protected sealed override void IntegrateLatestItemsCore(IEnumerable<SyncItem> items, SyncMilestone? milestone, SyncClientSyncResult syncResult, IWorkState state)
		{
			var itemsList = items.ToReadOnlyCollection();

			List<string> changingItemIds = itemsList.Select(x => x.Id).ToList();
			bool haveChangingItems = (changingItemIds.Count > 0);

			if (haveChangingItems)
				ReportChangingItems(changingItemIds.AsReadOnly());

			var itemsToProcess = new List<TSyncItem>(itemsList.Count);

			bool patchingSupported = SupportsPatching();

			using (OpenConnection())
			using (BeginTransaction())
			{
				foreach (SyncItem syncItem in itemsList)
				{
					if (state.Canceled)
						return;

					string id = syncItem.Id;

					var item = syncItem as TSyncItem;
					if (item != null)
					{
						var patchItem = item as IPatchableSyncItem;
						if (patchingSupported && (patchItem != null) && patchItem.IsPatch())
						{
							item = null;

							long? patchedRevisionNumber = patchItem.GetPatchedRevisionNumber();

							if (patchedRevisionNumber != null)
							{
								TSyncItem itemToPatch = ReadItemToPatch(id, patchedRevisionNumber);
								if (itemToPatch != null)
								{
									try
									{
										item = (TSyncItem)patchItem.ApplyPatchTo(itemToPatch);
									}
									catch (JsonPatchException e)
									{
										Log.Error("Patch failed: " + e.Message);
										Log.Error("Patchable item: " + patchItem);
										Log.Error("Item to patch: " + itemToPatch);
									}
								}
							}

							if (item != null)
							{
								itemsToProcess.Add(item);
							}
							else
							{
								// Couldn't find item, or the revision number was stale, so we need to re-download the item to make sure we get the latest version of it.

								Log.Warn("Could not process patch for existing item: {0}", id);

								SyncClientItemState? itemState = GetItemState(id);

								if (itemState == null)
								{
									CreateItem(id, SyncClientItemState.NeedsDownload);
								}
								else
								{
									// A submit error is permanent, so we don't override it and mark the item as needing download.
									if (itemState != SyncClientItemState.SubmitError)
										SetItemState(id, SyncClientItemState.NeedsDownload);
								}

								syncResult.DownloadNeededCount++;
							}
						}
						else
						{
							itemsToProcess.Add(item);
						}
					}
					else
					{
						Log.Error("Unsupported item: {0}", id);

						SyncClientItemState? itemState = GetItemState(id);

						if (itemState == null)
						{
							CreateItem(id, SyncClientItemState.DownloadError);
						}
						else
						{
							SetItemState(id, SyncClientItemState.DownloadError);
						}

						syncResult.DownloadErrorCount++;
					}
				}

				CommitTransaction();
			}

			PreIntegrateLatestItems(itemsToProcess.AsReadOnly(), state);
			if (state.Canceled)
				return;

			var changedItemList = new List<SyncItemChange>();

			using (OpenConnection())
			using (BeginTransaction())
			{
				foreach (TSyncItem item in itemsToProcess)
				{
					string id = item.Id;
					SyncClientItemState? itemState = GetItemState(id);
					long? databaseRevisionNumber = GetItemRevisionNumber(id);

					if (itemState != null)
					{
						// It is possible to receive a normal patch item that no longer applies (if it's a feature flag or connection patch). Technically we should
						// call the full item download API and retry the download, but we don't currently have a good way to pass that back to the server.
						//
						// By checking the revision, we guarantee that we don't store an invalid item that won't make it out of an integrate library operation.
						// That is faster than failures later, and more importantly we guarantee we don't leave an item in a download pending state that will never
						// be fixed.

						if (itemState == SyncClientItemState.Synced || itemState == SyncClientItemState.DownloadError ||
							itemState == SyncClientItemState.NeedsDownload)
						{
							if (item.RevisionNumber != null && !(item.RevisionNumber < databaseRevisionNumber))
							{
								Log.Debug("Item updated, so updating database: {0}", id);

								DoUpdateItem(item, SyncClientItemState.Synced, changedItemList);
								syncResult.DownloadSuccessCount++;
							}
							else
							{
								Log.Error("Download error for existing item: {0}", id);

								SetItemState(id, SyncClientItemState.DownloadError);
								syncResult.DownloadErrorCount++;
							}
						}
						else
						{
							Log.Debug("Concurrent update; ignoring download: {0}", id);

							syncResult.DownloadSuccessCount++;
						}
					}
					else if (item.IsDeleted == false)
					{
						if (item.RevisionNumber == null || item.RevisionNumber < 0)
						{
							Log.Error("Download error for new item: {0}", id);

							CreateItem(id, SyncClientItemState.DownloadError);
							syncResult.DownloadErrorCount++;
						}
						else
						{
							Log.Debug("Adding new item to database: {0}", id);

							CreateItem(id, SyncClientItemState.None);
							DoUpdateItem(item, SyncClientItemState.Synced, changedItemList);
							syncResult.DownloadSuccessCount++;
						}
					}
					else
					{
						Log.Debug("Deleted item isn't in our database, so we do nothing: {0}", id);

						syncResult.DownloadSuccessCount++;
					}
				}

				if (milestone != null)
					SetLastKnownItemMilestone(milestone);

				CommitTransaction();
			}

			PostIntegrateLatestItems(state);

			if (haveChangingItems)
				DoReportChangedItems(changedItemList.AsReadOnly());
		}

		/// <inheritdoc />
		protected sealed override ReadOnlyCollection<string> GetItemsNeedingDownloadCore(SyncOptions options)
		{
			using var scope = OpenConnection();
			bool retryErrors = options.HasFlag(SyncOptions.RetryErrors);

			ReadOnlyCollection<string> result = GetItemIdsWithState(SyncClientItemState.NeedsDownload);

			if (retryErrors)
			{
				ReadOnlyCollection<string> errors = GetItemIdsWithState(SyncClientItemState.DownloadError);

				if (errors.Count > 0)
					result = result.Concat(errors).ToList().AsReadOnly();
			}

			return result;
		}

		/// <inheritdoc />
		protected override void EndSyncCore()
		{
			// No-op.
		}

		/// <inheritdoc />
		protected override void ResetServerIdCore(string serverId)
		{
			using (OpenConnection())
			using (BeginTransaction())
			{
				string oldId = GetServerId();

				if (oldId != serverId)
				{
					Log.Info("Old server ID '{0}' doesn't match new server ID '{1}'; resetting the database.", oldId, serverId);

					ResetAllItemsForNewServer();

					SetLastKnownPermissionMilestone(null);
					SetLastKnownItemMilestone(null);
					SetServerId(serverId);

					CommitTransaction();
				}
			}
		}

		/// <inheritdoc />
		protected override ReadOnlyCollection<string> GetSyncedItemIdsCore()
		{
			using (OpenConnection())
			{
				return GetItemIdsWithState(SyncClientItemState.Synced);
			}
		}

		/// <inheritdoc />
		protected override TSyncItem GetSyncItemCore(string id)
		{
			using (OpenConnection())
			{
				return ReadItem(id);
			}
		}

		/// <inheritdoc />
		protected override SyncClientItemState? GetSyncItemStateCore(string id)
		{
			using (OpenConnection())
			{
				return GetItemState(id);
			}
		}

		/// <inheritdoc />
		protected override void RepairSyncItemCore(string id)
		{
			using (OpenConnection())
			using (BeginTransaction())
			{
				if (GetItemState(id) != null)
				{
					Log.Error("Repair item: {0}", id);

					SetItemState(id, SyncClientItemState.SubmitError);
				}
				else
				{
					Log.Error("Repair missing item: {0}", id);

					CreateItem(id, SyncClientItemState.DownloadError);
				}

				CommitTransaction();
			}
		}

		/// <inheritdoc />
		protected override bool SupportsPatchingCore()
		{
			return false;
		}

		/// <inheritdoc />
		protected override int CountSyncItemStateCore(SyncClientItemState state)
		{
			using (OpenConnection())
			{
				return GetItemIdsWithState(state).Count;
			}
		}

		/// <inheritdoc />
		protected override void DeleteItemsNeedingDownloadCore(IEnumerable<string> itemIds)
		{
			using (OpenConnection())
			using (BeginTransaction())
			{
				foreach (string id in itemIds)
				{
					SyncClientItemState? state = GetItemState(id);
					if ((state != SyncClientItemState.NeedsDownload) && (state != SyncClientItemState.DownloadError))
						continue;

					if (IsItemDeleted(id))
					{
						Log.Warn("Deleting item needing download: {0}", id);

						DeleteItem(id);
					}
					else
					{
						Log.Error("Not deleting item marked needing download because it is not marked as deleted: {0}", id);
					}
				}

				CommitTransaction();
			}
		}

		/// <inheritdoc />
		protected sealed override string GetServerRevisionCore()
		{
			using (OpenConnection())
			{
				return ReadServerRevision();
			}
		}

		/// <inheritdoc />
		protected sealed override void SetServerRevisionCore(string revision)
		{
			using (OpenConnection())
			{
				WriteServerRevision(revision);
			}
		}

		#endregion

		#region Helpers

		private void DoUpdateItem(TSyncItem item, SyncClientItemState state, ICollection<SyncItemChange> changes)
		{
			string id = item.Id;

			bool existingDeleted = IsItemDeleted(id);
			bool downloadedDeleted = item.IsDeleted;

			bool synced = state == SyncClientItemState.Synced;

			object info = PreUpdateOrDeleteInfo(id);

			// We need to distinguish between adding deleted items not in the database, updating deleted items that are already in the database, deleting synced items,
			// deleting unsynced items, and updating items.

			if (downloadedDeleted || existingDeleted)
			{
				// Delete context: the downloaded item is deleted or the existing item is deleted (or both).

				if (downloadedDeleted && synced)
				{
					// Downloaded item is deleted. Delete the corresponding item from the repository.
					DeleteItem(id);
				}
				else
				{
					// Downloaded item is not deleted and/or downloaded item isn't sync complete. We need to update the repository item in case it got new content (but still
					// needs pending sync) or is now sync complete.
					UpdateItem(item, state);
				}

				// If something was actually deleted, record a client change for the deletion. The operation here depends on whether the item already existed; if it
				// did, it's now deleted and we need to record that. If it didn't, then we just pretend that never happened.
				if (existingDeleted != downloadedDeleted)
				{
					var changeType = existingDeleted ? SyncItemChangeKind.Add : SyncItemChangeKind.Delete;
					object hint = CreateHintForChange(info, item, state, changeType);

					changes.Add(new SyncItemChange(id, changeType, hint));
				}
			}
			else
			{
				UpdateItem(item, state);

				object hint = CreateHintForChange(info, item, state, SyncItemChangeKind.Update);

				changes.Add(new SyncItemChange(id, SyncItemChangeKind.Update, hint));
			}

			if (synced && !downloadedDeleted && SupportsPatching())
			{
				UpdateItemToPatch(item);
			}
		}

		private void DoLosePermission(string itemId, SyncClientItemState? itemState, ICollection<SyncItemChange> changes, SyncClientSyncResult syncResult)
		{
			if (itemState != null)
			{
				Log.Info("Lost permission to item; deleting from database: {0}", itemId);

				bool wasDeleted = IsItemDeleted(itemId);

				DeleteItem(itemId);

				if (!wasDeleted)
					changes.Add(new SyncItemChange(itemId, SyncItemChangeKind.Delete));
			}
			else
			{
				Log.Debug("Lost permission to item we don't have: {0}", itemId);
			}

			syncResult.LostPermissionCount++;
		}

		private void DoReportChangedItems(ReadOnlyCollection<SyncItemChange> changes)
		{
			ReportChangedItems(changes);

			// Also report deprecated format for backward compatibility.
			ReportChangedItems(changes.Select(x => x.ItemId).ToReadOnlyCollection());
		}

		private void DoSetItemRevisionNumber(string itemId, long? newRevisionNumber, ICollection<SyncItemIdAndRevisionNumber> newRevisionNumbers)
		{
			SetItemRevisionNumber(itemId, newRevisionNumber);

			newRevisionNumbers.Add(new SyncItemIdAndRevisionNumber() { ItemId = itemId, RevisionNumber = newRevisionNumber });
		}

		private TSyncItem ApplyAnyConflictItemPatch(TSyncItem item)
		{
			var patchItem = item as IPatchableSyncItem;
			if (patchItem is null || (patchItem.IsPatch() == false))
				return item;

			// This item is a patch and a sync conflict recommended or conflicting item, so we need to unpack it before it gets stored or returned to the app.

			// It's possible we don't have the item stored if it was added by the conflicting client and we're discarding our patch bits and just letting their bits wipe
			// out our item (e.g. an OverwriteClient sync conflict resolution). This code handles that just fine.
			TSyncItem existingItem = ReadItem(item.Id);
			TSyncItem patched;
			try
			{
				patched = (TSyncItem) patchItem.ApplyPatchTo(existingItem);
			}
			catch (JsonPatchException e)
			{
				Log.Error("Patch failed: " + e.Message);
				Log.Error("Patchable item: " + patchItem);
				Log.Error("Item to patch: " + existingItem);

				patched = default;
			}

			return patched;
		}

		#endregion

		#region Abstract methods

		// Connection/transaction management

		protected abstract Scope OpenConnection();
		protected abstract Scope BeginTransaction();
		protected abstract void CommitTransaction();

		// Client/server ID management

		protected abstract string GetDatabaseId();
		protected abstract string GetServerId();
		protected abstract void SetServerId(string serverId);

		// Milestone management

		protected abstract SyncMilestone? GetLastKnownPermissionMilestone();
		protected abstract void SetLastKnownPermissionMilestone(SyncMilestone? milestone);
		protected abstract SyncMilestone? GetLastKnownItemMilestone();
		protected abstract void SetLastKnownItemMilestone(SyncMilestone? milestone);

		// Server revision management

		protected abstract string ReadServerRevision();
		protected abstract void WriteServerRevision(string revision);

		// Item state management

		protected abstract ReadOnlyCollection<string> GetItemIdsWithState(SyncClientItemState itemState);
		protected abstract SyncClientItemState? GetItemState(string itemId);
		protected abstract void SetItemState(string itemId, SyncClientItemState itemState);

		// Item revision number management

		protected abstract long? GetItemRevisionNumber(string itemId);
		protected abstract void SetItemRevisionNumber(string itemId, long? revisionNumber);
		protected abstract bool IsItemDeleted(string itemId);

		// Item CRUD management

		protected abstract void CreateItem(string itemId, SyncClientItemState itemState);
		protected abstract TSyncItem ReadItem(string itemId);
		protected abstract void UpdateItem(TSyncItem item, SyncClientItemState itemState);
		protected abstract void DeleteItem(string itemId);
		protected abstract void ResetAllItemsForNewServer();

		#endregion

		#region Virtual methods

		/// <summary>
		/// Provides an opportunity to capture an item's data before updating or deleting it.
		/// </summary>
		/// <param name="itemId">The opaque item ID specified by the server.</param>
		/// <returns>An opaque object provided to <see cref="CreateHintForChange" /> after the update or delete occurs.</returns>
		protected virtual object PreUpdateOrDeleteInfo(string itemId)
		{
			return null;
		}

		/// <summary>
		/// Provides an opportunity to provide a hint with an item change about the change.
		/// </summary>
		/// <param name="preUpdateOrDeleteInfo">The object returned from <see cref="PreUpdateOrDeleteInfo" />.</param>
		/// <param name="item">The item being updated.</param>
		/// <param name="itemState">The updated state.</param>
		/// <param name="changeType">The type of change.</param>
		/// <returns>A client-defined opaque object that provides a hint regarding the change to a client library, or null.</returns>
		protected virtual object CreateHintForChange(object preUpdateOrDeleteInfo, TSyncItem item, SyncClientItemState itemState, SyncItemChangeKind changeType)
		{
			return null;
		}

		/// <summary>
		/// Returns the item to create changes from, given the item ID and revision number.
		/// </summary>
		/// <remarks>
		/// <para>Return null to use the first item stored in the database with the same ID.</para>
		/// <para>This method only gets called if <see cref="SupportsPatching" /> is overridden to return true.</para>
		/// </remarks>
		/// <param name="itemId">The opaque item ID specified by the server.</param>
		/// <param name="revisionNumber">The revision number of the item to patch, if available (null for pending sync items).</param>
		/// <returns>The item to patch for the new item, or null.</returns>
		protected virtual TSyncItem ReadItemToPatch(string itemId, long? revisionNumber)
		{
			return default;
		}

		/// <summary>
		/// Updates the stored item to patch for an item.
		/// </summary>
		/// <remarks>
		/// <para>This method only gets called if <see cref="SupportsPatching" /> is overridden to return true.</para>
		/// </remarks>
		/// <param name="item">The updated item to use to create changes.</param>
		protected virtual void UpdateItemToPatch(TSyncItem item)
		{
		}

		/// <summary>
		/// Provides an opportunity for subclasses to perform additional processing of <see cref="IntegrateSubmitResult" /> results prior to integrating the server's
		/// changes.
		/// </summary>
		/// <param name="result">The server's result of the submit.</param>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual void PreIntegrateSubmitResult(SyncSubmitResult<TSyncItem> result, IWorkState state)
		{
		}

		/// <summary>
		/// Provides an opportunity for subclasses to perform final processing of <see cref="IntegrateSubmitResult" /> results.
		/// </summary>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual void PostIntegrateSubmitResult(IWorkState state)
		{
		}

		/// <summary>
		/// Provides an opportunity to set up for an <see cref="IntegrateLatestItemsCore(IEnumerable{SyncItem}, Nullable{SyncMilestone}, SyncClientSyncResult, IWorkState)" />
		/// call.
		/// </summary>
		/// <param name="items">The items to be integrated.</param>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual void PreIntegrateLatestItems(ReadOnlyCollection<TSyncItem> items, IWorkState state)
		{
		}

		/// <summary>
		/// Provides an opportunity to clean up after a successful <see cref="IntegrateLatestItemsCore(IEnumerable{SyncItem}, Nullable{SyncMilestone}, SyncClientSyncResult, IWorkState)" />
		/// call.
		/// </summary>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual void PostIntegrateLatestItems(IWorkState state)
		{
		}

		/// <summary>
		/// Provides an opportunity to set up for a <see cref="GatherModifiedItemsCore" /> call.
		/// </summary>
		/// <param name="options">Specifies options for the sync operation.</param>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual void PreGatherModifiedItems(SyncOptions options, IWorkState state)
		{
		}

		/// <summary>
		/// Provides an opportunity to fix up the items about to be sent to the server in a <see cref="GatherModifiedItemsCore" /> call.
		/// </summary>
		/// <param name="options">Specifies options for the sync operation.</param>
		/// <param name="items">The items gathered.</param>
		/// <param name="state">Tracks sync operation progress and cancellation request state.</param>
		protected virtual IEnumerable<TSyncItem> PostGatherModifiedItems(SyncOptions options, ReadOnlyCollection<TSyncItem> items, IWorkState state)
		{
			return items;
		}

		/// <summary>
		/// Provides notification that the specified items are being changed.
		/// </summary>
		/// <param name="changingItemIds">The composing service item IDs of the items being changed.</param>
		protected virtual void ReportChangingItems(ReadOnlyCollection<string> changingItemIds)
		{
		}

		/// <summary>
		/// Provides notification that the specified items were changed.
		/// </summary>
		/// <param name="changedItemIds">The composing service item IDs of the items that were changed.</param>
		/// <remarks>
		/// <para>This method is deprecated; please override instead the overload that takes a list of <see cref="SyncItemChange" /> objets.</para>
		/// </remarks>
		[Obsolete]
		protected virtual void ReportChangedItems(ReadOnlyCollection<string> changedItemIds)
		{
		}

		/// <summary>
		/// Provides notification that the specified items were changed.
		/// </summary>
		/// <param name="changes">The changes to the items.</param>
		/// <remarks>
		/// <para>Please override this version instead of the overload taking just a list of item IDs.</para>
		/// </remarks>
		protected virtual void ReportChangedItems(ReadOnlyCollection<SyncItemChange> changes)
		{
		}

		/// <summary>
		/// Provides notification that new revision numbers were assigned to composing service items as a result of changes made on this client.
		/// </summary>
		/// <param name="newRevisionNumbers">The items IDs and newly-assigned revision numbers.</param>
		/// <remarks>
		/// <para>You shouldn't need to override this method to perform any processing for new revision numbers; instead, this method is provided for clients that want to be
		/// notified of revision number changes.</para>
		/// </remarks>
		protected virtual void ReportNewRevisionNumbers(IEnumerable<SyncItemIdAndRevisionNumber> newRevisionNumbers)
		{
		}

		#endregion

		#region Private Types

		private sealed class ModifiedItem
		{
			public TSyncItem Item { get; set; }
			public TSyncItem ItemToPatch { get; set; }
		}

		#endregion

		private static readonly Logger Log = LogManager.GetLogger(nameof(DatabaseSyncClientRepository<TSyncItem>));
	}
}
