using Sytato.Utility;
using Sytato.Utility.Json;
using Lorvinix.Sync.Patch;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvinix.Sync.Server.Database
{
	public abstract class SimpleSyncServerRepository<TSyncItem> : SyncServerRepository<TSyncItem>
		where TSyncItem : SyncItem, new()
	{
		protected abstract ISimpleSyncServerDataContext<TSyncItem> CreateDataContext(
			SyncServerDataContextPurpose purpose);
		protected abstract bool TryResolveConflictCore(SyncClientIds clientIds, SyncConflict<TSyncItem> conflict);

		protected SimpleSyncServerRepository() : base()
		{

		}

		protected virtual bool ShouldCreatePatches()
		{
			return false;
		}

		#region SyncServerRepository

		protected override string GetServerIdCore()
		{
			using (ISimpleSyncServerDataContext<TSyncItem> context =
				CreateDataContext(SyncServerDataContextPurpose.GetServerId))
			{
				return context.GetServerId();
			}
		}

		protected override SyncSubmitResult<TSyncItem> SubmitItemsCore(
			SyncClientIds clientIds,
			IEnumerable<TSyncItem> items,
			SyncSubmitItemsSettings settings)
		{
			string serverId = clientIds.ServerId;
			string clientId = clientIds.ClientId;
			string userId = clientIds.UserId;

			List<string> successfulIds = new List<string>();
			List<SyncConflict<TSyncItem>> conflicts = new List<SyncConflict<TSyncItem>>();
			List<SyncError> errors = new List<SyncError>();
			long? resultingRevisionNumber = null;

			using (ISimpleSyncServerDataContext<TSyncItem> context =
				CreateDataContext(SyncServerDataContextPurpose.SubmitItems))
			{
				if (context.GetServerId() != serverId)
				{
					return CreateSubmitResultForWrongServerId(items);
				}

				var itemsToSubmit = new List<ItemToSubmit>();

				foreach (TSyncItem submittedItem in items.OrderBy(x => x.Id, StringComparer.Ordinal))
				{
					TSyncItem itemToSubmit = null;
					string patchApplicationFailureReason = null;
					JObject patchApplicationFailureDebugDetails = null;
					try
					{
						itemToSubmit = ApplyPatchIfAny(context, userId, submittedItem);
					}
					catch (JsonPatchException exception)
					{
						patchApplicationFailureReason = exception.Message;

						SyncItemPatchException syncItemPatchException = exception as SyncItemPatchException;
						if (syncItemPatchException != null)
						{
							patchApplicationFailureDebugDetails = new JObject();
							patchApplicationFailureDebugDetails["originalItem"] =
								syncItemPatchException.OriginalSyncItem.ToJToken();
							patchApplicationFailureDebugDetails["patchItem"] =
								syncItemPatchException.PatchableSyncItem.ToJToken();

							// Item types may override what gets serialized as the patch and/or internal patch, and therefore
							// it is difficult to get a coherent view of the debug details without doing diffs.
						}
					}

					if (itemToSubmit == null)
					{
						errors.Add(new SyncError
						{
							ErrorCode = SyncErrorCode.UnableToApplyPatch,
							SubmittedItemId = submittedItem.Id,
							ErrorMessage = patchApplicationFailureReason,
							DebugDetails = patchApplicationFailureDebugDetails,
						});
						continue;
					}

					string syncItemId = itemToSubmit.Id;

					try
					{
						var existingItemRevision = context.GetCurrentRevision(userId, syncItemId);
						SyncError error;
						if (userId != null &&
							existingItemRevision != null &&
							!context.CanEditItem(userId, itemToSubmit, existingItemRevision, out error))
						{
							error.SubmittedItemId = itemToSubmit.Id;
							errors.Add(error);
							continue;
						}
						if (userId != null && existingItemRevision == null && !context.CanCreateItem(userId, itemToSubmit, out error))
						{
							error.SubmittedItemId = itemToSubmit.Id;
							errors.Add(error);
							continue;
						}

						if (!ValidateItemForSubmit(itemToSubmit, clientIds, out error))
						{
							error.SubmittedItemId = itemToSubmit.Id;
							errors.Add(error);
							continue;
						}

						TSyncItem itemToStore = null;

						if (itemToSubmit.RevisionNumber == -999)
						{
							// This item just needs to be immediately overwritten and does not have a valid revisionNumber.
							itemToStore = itemToSubmit;
						}
						else if (existingItemRevision == null && itemToSubmit.RevisionNumber == null)
						{
							// No conflict, accept new item without revision number
							itemToStore = itemToSubmit;
						}
						else if (existingItemRevision != null &&
								 itemToSubmit.RevisionNumber == existingItemRevision.RevisionNumber)
						{
							// No conflict, accept updated item based on latest revision number
							itemToStore = itemToSubmit;
						}
						else if (existingItemRevision != null &&
								 clientId == existingItemRevision.ClientId &&
								 itemToSubmit.ModifiedDate >= existingItemRevision.ModifiedDate)
						{
							// No conflict because revisionNumber is outdated, but item was modified more recently than 
							// the existing revision from this client, and should therefore replace the
							// avariable revision.
							itemToStore = itemToSubmit;
						}
						else
						{
							// This is a conflict.
							// Create conflict info.
							TSyncItem conflictingItem = null;
							if (existingItemRevision != null)
							{
								conflictingItem = 
									CreateSyncItemFromRevision(context, existingItemRevision, syncItemId);
							}

							TSyncItem originalItem = null;
							if (itemToSubmit.RevisionNumber != null)
							{
								originalItem = 
									context.GetSyncItem(syncItemId, itemToSubmit.RevisionNumber.Value, userId);
							}

							SyncConflict<TSyncItem> conflict = new SyncConflict<TSyncItem>
							{
								SubmittedItemId = itemToSubmit.Id,
								SubmittedItem = itemToSubmit,
								OriginalItem = originalItem,
								ConflictingItem = conflictingItem,
							};

							// Defer to clients ability to resolve conflicts
							SyncServerUtility.ResolveConflict(conflict, (c) => TryResolveConflictCore(clientIds, c));

							// Check to see if we got back an accepted or overwritten item
							if (conflict.Recommendation == SyncConflictResolution.OverwriteServerItem)
							{
								itemToStore = itemToSubmit;
							}
							else
							{
								if (settings.CanPatch && ShouldCreatePatches())
								{
									conflict.OriginalItem =
										CreateConflictItemPatch(conflict.OriginalItem, itemToSubmit);

									conflict.SubmittedItem =
										CreateConflictItemPatch(conflict.SubmittedItem, itemToSubmit);

									conflict.ConflictingItem =
										CreateConflictItemPatch(conflict.ConflictingItem, itemToSubmit);

									conflict.RecommendedItem =
										CreateConflictItemPatch(conflict.RecommendedItem, itemToSubmit);
								}

								conflicts.Add(conflict);
							}
						}

						if (itemToStore != null)
						{
							itemsToSubmit.Add(new ItemToSubmit
							{
								Item = itemToStore,
								ItemEntity = existingItemRevision,
							});
						}
					}
					catch (SyncItemException exception)
					{
						errors.Add(exception.SyncError ?? new SyncError
						{
							SubmittedItemId = itemToSubmit.Id,
							ErrorMessage = exception.Message,
						});
					}
				}

				if (itemsToSubmit.Count > 0)
				{
					using (ISimpleSyncServerRevisionScope<TSyncItem> revisionScope = context.StartNewRevision(clientIds))
					{
						foreach (ItemToSubmit itemToSubmit in itemsToSubmit)
						{
							try
							{
								revisionScope.AddRevision(
									itemToSubmit.ItemEntity,
									itemToSubmit.Item,
									clientIds);
							}
							catch (SyncItemException exception)
							{
								errors.Add(exception.SyncError ?? new SyncError
								{
									SubmittedItemId = itemToSubmit.Item.Id,
									ErrorMessage = exception.Message,
								});
								// if the revision could not be submitted, keep submitting the others.
							}

							if (revisionScope.IsExpired)
								break;
						}
						SyncServerRevisionResult result = revisionScope.Finish();
						resultingRevisionNumber = result.NewRevisionNumber;
						if (result.SuccessfulItemIds != null)
							successfulIds.AddRange(result.SuccessfulItemIds);
					}
				}
			}

			return new SyncSubmitResult<TSyncItem>
			{
				SuccessfulItemIds = successfulIds.NullIfEmpty(),
				Conflicts = conflicts.NullIfEmpty(),
				Errors = errors.NullIfEmpty(),
				NewRevisionNumber = resultingRevisionNumber,
			};
		}

		protected override SyncLatestItemsResult<TSyncItem> GetLatestItemsCore(
			SyncClientIds clientIds,
			SyncMilestones milestones,
			SyncLatestItemsSettings settings)
		{
			SyncLatestItemsResult<TSyncItem> result = new SyncLatestItemsResult<TSyncItem>();
			milestones = milestones ?? new SyncMilestones();
			settings = settings ?? new SyncLatestItemsSettings();

			List<string> requestedItemIds = settings.RequestedItemIds.EmptyIfNull().ToList();
			HashSet<string> uploadedItemIds = settings.UploadedItemIds.EmptyIfNull().ToSet();

			string serverId = clientIds.ServerId;

			string clientId = clientIds.ClientId;
			using (ISimpleSyncServerDataContext<TSyncItem> context =
				CreateDataContext(SyncServerDataContextPurpose.GetLatestItems))
			{
				if (context.GetServerId() != serverId)
					return result;

				long latestPermissionRevisionNumber;
				SyncMilestone permissionMilestone = milestones.PermissionMilestone ?? default(SyncMilestone);
				var permissions = context.GetLatestPermissions(
					clientIds,
					permissionMilestone.RevisionNumber ?? 0,
					out latestPermissionRevisionNumber)
						.EmptyIfNull();

				SyncMilestone nextPermissionMilestone = SyncMilestone.FromRevisionNumberAndItemId(
						latestPermissionRevisionNumber + 1,
						null);

				if (permissionMilestone.ItemId != null)
				{
					// Offset the permission list by the number of permissions
					// with the same revisionNumber, ordered by permission ID.
					permissions = permissions.Where(x =>
						(SyncMilestone.FromRevisionNumberAndItemId(x.RevisionNumber, x.Id) >
							permissionMilestone));
				}

				SyncMilestone itemMilestone = milestones.ItemMilestone ?? default(SyncMilestone);
				long latestItemRevisionNumber;
				var itemEntities = context.GetLatestItemEntities(
						clientIds,
						itemMilestone.RevisionNumber ?? 0,
						out latestItemRevisionNumber);

				SyncMilestone nextItemMilestone = SyncMilestone.FromRevisionNumberAndItemId(
						latestItemRevisionNumber + 1,
						null);

				if (itemMilestone.ItemId != null)
				{
					// Offset the entity list by the number of entities
					// with the same revisionNumber, ordered by item ID.
					itemEntities = itemEntities.Where(x =>
						(SyncMilestone.FromRevisionNumberAndItemId(x.RevisionNumber, x.GetSyncItemId()) >
							itemMilestone));
				}

				if (clientId != null && uploadedItemIds.Count > 0)
				{
					itemEntities = itemEntities.Where(x =>
						!(clientId == x.ClientId && uploadedItemIds.Contains(x.GetSyncItemId())));
				}

				if (requestedItemIds.Count > 0)
				{
					itemEntities = itemEntities.Concat(context.GetItemEntities(clientIds, requestedItemIds));
				}

				HashSet<string> shouldNotPatch = null;
				if (itemMilestone.RevisionNumber > 0 && settings.CanPatch && ShouldCreatePatches())
				{
					shouldNotPatch = new HashSet<string>(requestedItemIds);
				}

				// If we do not order by something, TakeLatestItems sometimes might fail to return items.
				var orderedItemEntities = itemEntities
					.Select(x => new { Record = x, x.RevisionNumber, SyncItemId = x.GetSyncItemId() })
					.DistinctBy(x => x.SyncItemId)
					.OrderBy(x => x.RevisionNumber)
					.ThenBy(x => x.SyncItemId, StringComparer.Ordinal)
					.ToList();

				List<TSyncItem> items = TakeLatestItems(orderedItemEntities
					.Select(x =>
				{
					TSyncItem syncItem = CreateSyncItemFromRevision(context, x.Record, x.SyncItemId);
					if (syncItem.IsDeleted && !settings.IncludeFullTombstones)
					{
						syncItem.ClearContent();
					}
					else if (shouldNotPatch != null && !shouldNotPatch.Contains(syncItem.Id))
					{
						syncItem = CreatePatchIfPossible(context, syncItem, itemMilestone, clientIds.UserId);
					}
					return syncItem;
				})).ToList();

				if (items.Count != orderedItemEntities.Count)
				{
					// The items were truncated, so calculate how far we made it so the client can request the rest later.
					TSyncItem lastItem = items[items.Count - 1];
					SyncMilestone truncatedItemMilestone = SyncMilestone.Create(
						lastItem.RevisionNumber,
						lastItem.Id,
						itemMilestone.LastCompletedRevisionNumber);

					if (truncatedItemMilestone < nextItemMilestone)
						nextItemMilestone = truncatedItemMilestone;
				}

				if (nextItemMilestone < itemMilestone)
					nextItemMilestone = itemMilestone;

				List<SyncPermission> permissionsList = permissions
					.OrderBy(x => x.RevisionNumber)
					.ThenBy(x => x.Id, StringComparer.Ordinal)
					.ToList();

				result.Items = items.AsReadOnly().NullIfEmpty();
				result.ItemMilestone = nextItemMilestone == default(SyncMilestone) ? null : (SyncMilestone?)nextItemMilestone;
				result.Permissions = permissionsList.AsReadOnly().NullIfEmpty();
				result.PermissionMilestone = nextPermissionMilestone == default(SyncMilestone) ? null : (SyncMilestone?)nextPermissionMilestone;
			}

			return result;
		}

		#endregion

		protected virtual bool ValidateItemForSubmit(
			TSyncItem item,
			SyncClientIds clientIds,
			out SyncError syncError)
		{
			syncError = null;
			return true;
		}

		protected virtual TSyncItem ApplyPatchIfAny(
			ISimpleSyncServerDataContext<TSyncItem> context,
			string userId,
			TSyncItem item)
		{
			IPatchableSyncItem patchItem = item as IPatchableSyncItem;
			// no patch, return submitted item
			if (patchItem == null || !patchItem.IsPatch())
				return item;

			// get revision number of base sync item.
			long? baseRevisionNumber = patchItem.GetPatchedRevisionNumber();
			if (baseRevisionNumber == null)
				return null;

			// get the base item.
			TSyncItem baseItem = context.GetSyncItem(item.Id, baseRevisionNumber.Value, userId);
			if (baseItem == null)
				return null;

			return (TSyncItem) patchItem.ApplyPatchTo(baseItem);
		}

		// If the client already has the item with the last known revision, i.e. matches
		// the item in the milestone, then it may be possible to create a patch and send only
		// the relevant difference. This will avoid the need for read/write conflicts, at
		// least in cases where the difference can be encompassed.
		static TSyncItem CreatePatchIfPossible(
			ISimpleSyncServerDataContext<TSyncItem> context,
			TSyncItem item,
			SyncMilestone itemMilestone,
			string userId)
		{
			if (itemMilestone.LastCompletedRevisionNumber == null)
				return item;

			// If the ID is less than or equal to the milestone, the revision number hasn't been
			// incremented yet, so just look at the last completed revision number. Otherwise,
			// if the ID is greater, the milestone has moved beyond the current revision number
			// to the next number that will be used, so use one less than that.

			long revisionNumber = itemMilestone.LastCompletedRevisionNumber.Value - 1; 
			if (string.CompareOrdinal(item.Id, itemMilestone.ItemId) <= 0)
				++revisionNumber;
			
			var patchableItem = item as IPatchableSyncItem;
			if (patchableItem == null || patchableItem.IsPatch())
				return item;

			TSyncItem baseItem = context.GetSyncItemForPatching(item.Id, revisionNumber, userId);
			if (baseItem == null)
				return item;

			TSyncItem patch = (TSyncItem) patchableItem.CreatePatchFrom(baseItem);
			if (patch == null)
				patch = item;
			
			return patch;
		}

		static TSyncItem CreateConflictItemPatch(TSyncItem conflictItem, TSyncItem submittedItem)
		{
			IPatchableSyncItem patchableConflictItem = conflictItem as IPatchableSyncItem;
			if (patchableConflictItem == null || patchableConflictItem.IsPatch())
				return conflictItem;

			TSyncItem patch = (TSyncItem) patchableConflictItem.CreatePatchFrom(submittedItem);
			if (patch == null)
				patch = conflictItem;

			return patch;
		}

		static TSyncItem CreateSyncItemFromRevision(
			ISimpleSyncServerDataContext<TSyncItem> context,
			ISimpleSyncServerEntity record,
			string itemId)
		{
			TSyncItem result = context.CreateSyncItemFromRevision(record);
			result.Id = itemId;
			result.RevisionNumber = record.RevisionNumber;
			result.IsDeleted = record.IsDeleted;
			result.ModifiedDate = record.ModifiedDate;
			return result;
		}

		static IEnumerable<TSyncItem> TakeLatestItems(IEnumerable<TSyncItem> items)
		{
			int totalByteCount = 0;

			foreach (var item in items.Take(c_maxItemCountPerDownload))
			{
				yield return item;
				totalByteCount += item.ToJsonByteCount();
				if (totalByteCount >= c_targetByteCountPerDownload)
					break;
			}
		}

		const int c_maxItemCountPerDownload = 100;
		const int c_targetByteCountPerDownload = 250000; // 250k

		class ItemToSubmit
		{
			public TSyncItem Item { get; set; }
			public ISimpleSyncServerEntity ItemEntity { get; set; }
		}
	}
}
