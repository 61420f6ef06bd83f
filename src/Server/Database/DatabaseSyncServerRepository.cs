using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Libronix.Utility;
using Libronix.Utility.Json;
using Lorvinix.Sync.Patch;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync.Server.Database
{
	///<summary>Implements a SyncServerRepository via an underlying database.</summary>
	public abstract class DatabaseSyncServerRepository<TSyncItem> : SyncServerRepository<TSyncItem>
		where TSyncItem : SyncItem
	{
		///<summary>The maximum number of items to return per download.</summary>
		const int c_maxItemCountPerDownload = 100;

		///<summary>The total size, in bytes, of item JSON to return per download.</summary>
		const int c_targetByteCountPerDownload = 250000;

		///<summary>Creates an instance of the ISyncServerDataContext that is passed to all other methods on
		///this type.</summary>
		protected abstract ISyncServerDataContext<TSyncItem> CreateDataContext(SyncServerDataContextPurpose purpose);

		///<summary>Tries to resolve a sync conflict.</summary>
		///<param name="clientIds">
		///The client IDs for the client that is attempting to sync and has encountered a conflict.</param>
		///<param name="conflict">The conflict to examine.</param>
		///<returns>True if the conflict was resolved and the recommendation is ready to be used; false otherwise.</returns>
		protected abstract bool TryResolveConflictCore(SyncClientIds clientIds, SyncConflict<TSyncItem> conflict);

		///<summary>Submits sync items provided by the client to this repository.</summary>
		///<param name="clientIds">
		///The client IDs for the client that is submitting items. Must not be null.
		///</param>
		///<param name="items">
		///The items that were submitted by the client. This cannot be null or empty.
		///</param>
		///<param name="settings">
		///The settings to use for submitting sync items. This cannot be null.
		///</param>
		///<returns>
		///An object containing information about the submission results, including the item IDs that were
		///successfully saved to the database, any conflicts that occurred, any errors, and the new revision number.
		///</returns>
		protected override SyncSubmitResult<TSyncItem> SubmitItemsCore(SyncClientIds clientIds, IEnumerable<TSyncItem> items, SyncSubmitItemsSettings settings)
		{
			settings = settings ?? new SyncSubmitItemsSettings();

			var serverId = clientIds.ServerId;
			var clientId = clientIds.ClientId;
			var userId = clientIds.UserId;

			var successfulItemIds = new List<string>();
			var conflicts = new List<SyncConflict<TSyncItem>>();
			var errors = new List<SyncError>();
			long? newRevisionNumber = null;

			using (var context = CreateDataContext(SyncServerDataContextPurpose.SubmitItems))
			{
				// the client provided a ServerId, but it doesn't match our ServerId, so it wants to convert its
				// data to *our* ServerId
				if (context.GetServerId() != serverId)
					return CreateSubmitResultForWrongServerId(items);

				var itemsToSubmit = new List<ItemToSubmit>();

				// have to try to sort by ID so that they always come across in a consistent order
				// (for testing, and to prevent deadlocks in the db)
				foreach (var submittedItem in items.OrderBy(x => x.Id, StringComparer.Ordinal))
				{
					// apply patch
					TSyncItem item = default(TSyncItem);
					string unableToApplyPatchErrorMessage = null;
					JObject unableToApplyPatchDebugDetails = null;
					try
					{
						item = ApplyPatchIfAny(context, userId, submittedItem);
					}
					catch (JsonPatchException ex)
					{
						var unableToApplyPatchException = ex as SyncItemPatchException;
						unableToApplyPatchErrorMessage = ex.Message;

						if (unableToApplyPatchException != null)
						{
							unableToApplyPatchDebugDetails = new JObject();
							unableToApplyPatchDebugDetails["originalItem"] =
								JsonUtility.ToJToken(unableToApplyPatchException.OriginalSyncItem);
							unableToApplyPatchDebugDetails["patchItem"] =
								JsonUtility.ToJToken(unableToApplyPatchException.PatchableSyncItem);
						}
					}
					if (item == null)
					{
						errors.Add(new SyncError
						{
							ErrorCode = SyncErrorCode.UnableToApplyPatch,
							SubmittedItemId = submittedItem.Id,
							ErrorMessage = unableToApplyPatchErrorMessage,
							DebugDetails = unableToApplyPatchDebugDetails
						});
						continue;
					}

					var itemId = item.Id;

					try
					{
						var currentRevision = context.GetCurrentRevision(clientIds.UserId, itemId);

						// check the permissions of the user making the revision
						SyncError error;
						if (userId != null && currentRevision != null && !context.CanEditItem(userId, item, currentRevision, out error))
						{
							// user does not have permission to edit an existing item
							error.SubmittedItemId = item.Id;
							errors.Add(error);
							continue;
						}
						else if (userId != null && currentRevision == null && !context.CanCreateItem(userId, item, out error))
						{
							// user does not have permission to create a new item
							error.SubmittedItemId = item.Id;
							errors.Add(error);
							continue;
						}

						// do not add or update item. this is used when a client sends an item to the server only to receive
						// conflicts (so that it can patch items which the server has not even seen)
						TSyncItem itemToSubmit = default(TSyncItem);
						if (item.RevisionNumber == -999)
							continue;

						// if the client is trying to add a new item (EVEN IF it's marked as a deletion),
						// we can just add it with no problems
						else if (currentRevision == null && item.RevisionNumber == null)
							itemToSubmit = item;

						// no matter what, if the revision number provided matches the appropriate current
						// revision, we can submit it
						else if (currentRevision != null && item.RevisionNumber == currentRevision.Revision.RevisionNumber)
							itemToSubmit = item;

						// otherwise, we have to resolve the conflict here and now...

						// if the client's ID and the user ID are the same and the modified date of the item being
						// submitted is later than or equal to the modified date of the current revision, then
						// we know it's really the same client so we can just submit it no matter what--the client
						// is just trying to edit what's been saved in the past by itself.
						else if (currentRevision != null && clientId == currentRevision.Revision.ClientId &&
							item.ModifiedDate >= currentRevision.Revision.ModifiedDate)
						{
							itemToSubmit = item;
						}

						// now THEN we know that we have a legitimate conflict
						else
						{
							TSyncItem conflictingItem = default(TSyncItem);
							if (currentRevision != null)
							{
								conflictingItem = CreateSyncItemFromRevision(context, currentRevision, item.Id);
							}

							TSyncItem originalItem = default(TSyncItem);
							var originalRevision = (item.RevisionNumber == null ? null :
								context.GetSpecificRevision(clientIds.UserId, itemId, item.RevisionNumber.Value));
							if (originalRevision != null)
							{
								originalItem = CreateSyncItemFromRevision(context, originalRevision, item.Id);
							}

							var conflict = new SyncConflict<TSyncItem>
							{
								SubmittedItemId = item.Id,
								SubmittedItem = item,
								ConflictingItem = conflictingItem,
								OriginalItem = originalItem,
							};

							SyncServerUtility.ResolveConflict(conflict, (c) => TryResolveConflictCore(clientIds, c));

							// if the conflict was resolved to overwrited the server item, we have to save it
							if (conflict.Recommendation == SyncConflictResolution.OverwriteServerItem)
							{
								itemToSubmit = item;
							}
							else
							{
								// if reverse patches enabled (can patch, etc.), create reverse patches for conflict
								// items so that when they come down the client can apply them
								if (settings.CanPatch && ShouldCreatePatches())
								{
									conflict.OriginalItem = CreateConflictItemPatch(conflict.OriginalItem, item);
									conflict.SubmittedItem = CreateConflictItemPatch(conflict.SubmittedItem, item);
									conflict.ConflictingItem = CreateConflictItemPatch(conflict.ConflictingItem, item);
									conflict.RecommendedItem = CreateConflictItemPatch(conflict.RecommendedItem, item);
								}

								conflicts.Add(conflict);
							}
						}

						if (itemToSubmit != null)
						{
							itemsToSubmit.Add(new ItemToSubmit
							{
								Item = itemToSubmit,
								ItemEntity = (currentRevision == null ? null : currentRevision.Item),
							});
						}
					}
					catch (SyncItemException ex)
					{
						errors.Add(ex.SyncError ?? new SyncError
						{
							SubmittedItemId = item.Id,
							ErrorMessage = ex.Message,
						});
					}
				}

				if (itemsToSubmit.Count > 0)
				{
					using (var revision = context.StartNewRevision())
					{
						foreach (var itemToSubmit in itemsToSubmit)
						{
							// now actually submit the item

							try
							{
								revision.AddRevision(itemToSubmit.ItemEntity, itemToSubmit.Item, clientIds);
							}
							catch (SyncItemException ex)
							{
								errors.Add(ex.SyncError ?? new SyncError
								{
									SubmittedItemId = itemToSubmit.Item.Id,
									ErrorMessage = ex.Message,
								});
							}

							if (revision.IsExpired)
								break;
						}

						var result = revision.Finish();

						newRevisionNumber = result.NewRevisionNumber;
						if (result.SuccessfulItemIds != null)
							successfulItemIds.AddRange(result.SuccessfulItemIds);
					}
				}
			}

			return new SyncSubmitResult<TSyncItem>
			{
				SuccessfulItemIds = successfulItemIds.NullIfEmpty(),
				Conflicts = conflicts.NullIfEmpty(),
				Errors = errors.NullIfEmpty(),
				NewRevisionNumber = newRevisionNumber,
			};
		}

		///<summary>Gets the ID that uniquely identifies the sync server.</summary>
		///<returns>The ID that uniquely identifies the sync server.</returns>
		protected override string GetServerIdCore()
		{
			using (var context = CreateDataContext(SyncServerDataContextPurpose.GetServerId))
			{
				return context.GetServerId();
			}
		}

		///<summary>Gets the latest sync items from the database.</summary>
		///<param name="clientIds">
		///The client IDs for the client that is downloading sync items. Must not be null.
		///</param>
		///<param name="milestones">
		///Indicates the current state of the client. Pass null to download items from nothing.</param>
		///<param name="settings">
		///The settings to use for getting the latest items. This cannot be null.
		///</param>
		///<returns>
		///An object containing the latest sync items for the client, among other things.
		///</returns>
		protected override SyncLatestItemsResult<TSyncItem> GetLatestItemsCore(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings)
		{
			var result = new SyncLatestItemsResult<TSyncItem>();

			milestones = milestones ?? new SyncMilestones();
			settings = settings ?? new SyncLatestItemsSettings();

			var serverId = clientIds.ServerId;
			var userId = clientIds.UserId;

			using (var context = CreateDataContext(SyncServerDataContextPurpose.GetLatestItems))
			{
				// the client provided a ServerId, but it doesn't match our ServerId, so it wants to convert its
				// data to *our* ServerId
				if (context.GetServerId() != serverId)
					return result;

				//
				// latest permissions
				//

				var permissionMilestone = milestones.PermissionMilestone ?? default(SyncMilestone);
				var latestPermissions = (userId == null ? null : context.GetLatestPermissions(userId, permissionMilestone));
				var unsortedPermissions = (latestPermissions == null ? null : latestPermissions.Permissions);
				var permissionEndMilestone = (latestPermissions == null ? default(SyncMilestone) : latestPermissions.Milestone);

				//
				// latest items
				//

				var itemMilestone = milestones.ItemMilestone ?? default(SyncMilestone);
				var latestItemEntities = context.GetLatestItemEntities(clientIds, settings, itemMilestone);
				var unsortedItems = (latestItemEntities == null ? null : latestItemEntities.Entities);
				var itemsEndMilestone = (latestItemEntities == null ? default(SyncMilestone) : latestItemEntities.Milestone);

				// only patch items that the client hasn't explicitly requested, since it's already patched those
				HashSet<string> shouldNotPatch = null;
				if (itemMilestone.RevisionNumber > 0 && settings.CanPatch && ShouldCreatePatches())
					shouldNotPatch = new HashSet<string>(settings.RequestedItemIds.EmptyIfNull());

				// sort items in preparation for returning
				var permissions = (unsortedPermissions == null ? null : unsortedPermissions
					.OrderBy(x => x.RevisionNumber)
					.ThenBy(x => x.Id, StringComparer.Ordinal)
					.ToList().AsReadOnly());
				var sortedItems = (unsortedItems == null ? null : unsortedItems
					.Select(x => new { Record = x, RevisionNumber = x.Revision.RevisionNumber, SyncItemId = x.Item.GetSyncItemId() })
					.OrderBy(x => x.RevisionNumber)
					.ThenBy(x => x.SyncItemId, StringComparer.Ordinal)
					.ToList());
				var items = (sortedItems == null ? null : sortedItems
					.Select(x => CreateSyncItemFromRevision(context, x.Record, x.SyncItemId))
					.Select(x => (shouldNotPatch == null || shouldNotPatch.Contains(x.Id) ? x :
						CreatePatchIfPossible(context, x, itemMilestone))));

				var itemsList = (items == null ? null : TakeLatestItems(items).ToList());

				// return the end milestone if there are more to query so that client can specify it in next query
				if (itemsList != null && itemsList.Count != sortedItems.Count)
				{
					var sortOfMilestone = SyncMilestone.FromSyncItem(itemsList[itemsList.Count - 1]);
					if (sortOfMilestone < itemsEndMilestone)
						itemsEndMilestone = sortOfMilestone;
				}

				result.Items = (itemsList == null ? null : itemsList.AsReadOnly().NullIfEmpty());
				result.ItemMilestone = (itemsEndMilestone == default(SyncMilestone) ? null :
					new SyncMilestone?(itemsEndMilestone));
				result.Permissions = permissions.NullIfEmpty();
				result.PermissionMilestone = (permissionEndMilestone == default(SyncMilestone) ? null :
					new SyncMilestone?(permissionEndMilestone));
			}

			return result;
		}

		///<summary>Applies a patch to an item (if necessary). Will throw if not capable of applying the patch.</summary>
		///<param name="context">The context to use for the operation.</param>
		///<param name="userId">The user ID for the client API we're getting the item for. Can be null.</param>
		///<param name="item">The item, potentially a patch of the original item.</param>
		///<returns>The item with the patch applied.</returns>
		protected virtual TSyncItem ApplyPatchIfAny(ISyncServerDataContext<TSyncItem> context, string userId, TSyncItem item)
		{
			// if given a reverse patch, we have to use the sync server's repository to respond with a forward patch
			var patchableItem = item as IPatchableSyncItem;
			if (patchableItem == null || !patchableItem.IsPatch())
				return item;

			var patchedRevisionNumber = patchableItem.GetPatchedRevisionNumber();
			if (patchedRevisionNumber == null)
				return null;

			// get the client-provided patch item, and apply it to the client's version to create the
			// patched item
			var entity = context.GetSpecificRevision(userId, item.Id, patchedRevisionNumber.Value);
			if (entity == null)
				return null;

			var originalItem = CreateSyncItemFromRevision(context, entity, item.Id);
			return (TSyncItem)patchableItem.ApplyPatchTo(originalItem);
		}

		///<summary>Creates a forward difference patch for an item from a given revision.</summary>
		///<param name="context">The data context to use.</param>
		///<param name="item">The item to create an patch for.</param>
		///<param name="itemMilestone">
		///The item milestone that the client is in; this is used to create a forward difference patch from that milestone.
		///</param>
		///<returns>The item patch.</returns>
		TSyncItem CreatePatchIfPossible(ISyncServerDataContext<TSyncItem> context, TSyncItem item, SyncMilestone itemMilestone)
		{
			// create forward reverse patches; if there's an error (e.g., client item milestone doesn't
			// exist), then this method will throw
			var revisionNumber = (itemMilestone.RevisionNumber ?? 0) - 1;
			if (String.CompareOrdinal(item.Id, itemMilestone.ItemId) <= 0)
				++revisionNumber;
			var patchableItem = item as IPatchableSyncItem;

			if (patchableItem == null || patchableItem.IsPatch())
				return item;

			var sourceItemEntity = context.GetPatchRevision(item.Id, revisionNumber);
			if (sourceItemEntity == null)
				return item;

			var sourceItem = CreateSyncItemFromRevision(context, sourceItemEntity, item.Id);
			var patch = (TSyncItem)patchableItem.CreatePatchFrom(sourceItem);
			return patch ?? item;
		}

		///<summary>Creates a reverse-difference patch for the conflict item based on the submitted item.</summary>
		///<param name="conflictItem">The conflicting item.</param>
		///<param name="submittedItem">The submitted item, which conflicts with <paramref name="conflictItem"/>.</param>
		///<returns>A patch for ConflictItem that will transform it into ConflictingItem if applied.</returns>
		TSyncItem CreateConflictItemPatch(TSyncItem conflictItem, TSyncItem submittedItem)
		{
			// note: since we only get conflicts for a) new or b) overwriting patches, we only need to create
			// reverse patches here
			var patchableItem = conflictItem as IPatchableSyncItem;

			if (patchableItem == null || patchableItem.IsPatch())
				return conflictItem;

			var patch = (TSyncItem)patchableItem.CreatePatchFrom(submittedItem);
			return patch ?? conflictItem;
		}

		///<summary>Creates a sync item from a sync revision.</summary>
		///<param name="context">The data context to use.</param>
		///<param name="itemRevision">The revision containing the information for the item.</param>
		///<param name="itemId">The item ID for the resulting item.</param>
		///<returns>The created item.</returns>
		static TSyncItem CreateSyncItemFromRevision(ISyncServerDataContext<TSyncItem> context, SyncServerItemRevisionEntities itemRevision, string itemId)
		{
			var item = context.CreateSyncItemFromRevision(itemRevision);

			item.Id = itemId;
			item.RevisionNumber = itemRevision.Revision.RevisionNumber;
			item.IsDeleted = itemRevision.Revision.IsDeleted;
			item.ModifiedDate = itemRevision.Revision.ModifiedDate;

			return item;
		}

		///<summary>Takes as many items as we want to return, so that we don't return too much (both in terms of
		///number of items and size of data) to download.</summary>
		///<param name="items">The items to take from.</param>
		///<returns>The array of items to use.</returns>
		private static IEnumerable<TSyncItem> TakeLatestItems(IEnumerable<TSyncItem> items)
		{
			var totalByteCount = 0;
			foreach (var item in items.Take(c_maxItemCountPerDownload))
			{
				yield return item;
				totalByteCount += JsonUtility.ToJsonByteCount(item);
				if (totalByteCount >= c_targetByteCountPerDownload)
					break;
			}
		}

		class ItemToSubmit
		{
			public TSyncItem Item { get; set; }
			public ISyncServerItemEntity ItemEntity { get; set; }
		}

		virtual protected bool ShouldCreatePatches() { return false; }
	}
}
