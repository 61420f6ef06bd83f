/*
 * Reads and writes sync items through an ISyncService without keeping any sync state between
 * calls. Each public method connects first, makes its service calls inside a scope that
 * disconnects on exit, even when a call throws, and then shapes the service result. The
 * single-item read and write methods route through their plural forms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Libronix.Utility;

namespace Lorvinix.Sync.Client
{
	public class StatelessSyncClient<TSyncItem> where TSyncItem : SyncItem
	{
		private readonly ISyncService m_syncService;

		public StatelessSyncClient(ISyncService syncService)
		{
			if (syncService == null)
				throw new ArgumentNullException(nameof(syncService));

			m_syncService = syncService;
		}

		public TSyncItem GetItem(string itemId, bool isDeleted = false)
		{
			// FirstOrDefault yields null when the item is not returned or when its deleted flag
			// differs from isDeleted.
			return GetItems(new[] { itemId }, isDeleted).FirstOrDefault();
		}

		public ReadOnlyCollection<TSyncItem> GetItems(IEnumerable<string> itemIds, bool isDeleted = false)
		{
			m_syncService.Connect(null);
			SyncLatestItemsResult<SyncItem> result;
			using (Scope.Create(() => m_syncService.Disconnect(null)))
			{
				// The milestone sits at the largest possible revision and the ids are named
				// explicitly, so a single call covers the request; full tombstones are asked for
				// only when deleted items are wanted.
				result = m_syncService.GetLatestItems(new SyncMilestones
				{
					ItemMilestone = SyncMilestone.FromRevisionNumberAndItemId(long.MaxValue, null),
				}, new SyncLatestItemsSettings
				{
					RequestedItemIds = itemIds,
					IncludeFullTombstones = isDeleted,
				}, null);
			}
			// Items whose deleted flag differs from isDeleted are dropped; the cast throws if the
			// service returns an item that is not a TSyncItem.
			return result.Items.EmptyIfNull().Where(x => x.IsDeleted == isDeleted).Cast<TSyncItem>().ToReadOnlyCollection();
		}

		public ReadOnlyCollection<TSyncItem> GetAllItems()
		{
			m_syncService.Connect(null);
			var items = new List<TSyncItem>();
			using (Scope.Create(() => m_syncService.Disconnect(null)))
			{
				SyncLatestItemsResult<SyncItem> result;
				SyncMilestones milestones = new SyncMilestones
				{
					ItemMilestone = SyncMilestone.FromRevisionNumberAndItemId(0L, null),
				};
				// Pages forward from revision zero, feeding each result's milestone into the next
				// request; deleted items are skipped, and the loop ends on the first empty page.
				do
				{
					result = m_syncService.GetLatestItems(milestones, new SyncLatestItemsSettings(), null);
					items.AddRange(result.Items.EmptyIfNull().Where(x => !x.IsDeleted).Cast<TSyncItem>());
					milestones = new SyncMilestones { ItemMilestone = result.ItemMilestone };
				}
				while (result.Items.EmptyIfNull().Any());
			}
			return items.ToReadOnlyCollection();
		}

		public UpdateItemsResult UpdateItem(TSyncItem item, double? timeZoneOffset)
		{
			return UpdateItems(new[] { item }, timeZoneOffset);
		}

		public UpdateItemsResult UpdateItems(IEnumerable<TSyncItem> items, double? timeZoneOffset)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));

			var retval = new UpdateItemsResult();
			var itemsToUpdate = items.Cast<SyncItem>().ToList();

			// Every item gets the same current time, shifted to the given offset in hours; null
			// means UTC, and 5.5 gives +05:30.
			var modifiedDate = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(timeZoneOffset ?? 0));
			foreach (var item in itemsToUpdate)
				item.ModifiedDate = modifiedDate;

			m_syncService.Connect(null);
			SyncSubmitResult<SyncItem> result;
			using (Scope.Create(() => m_syncService.Disconnect(null)))
			{
				result = m_syncService.SubmitItems(itemsToUpdate, new SyncSubmitItemsSettings { CanPatch = false }, null);
			}
			// The service's errors, conflicts, new revision number and successful ids are copied
			// across unchanged.
			retval.Errors = result.Errors;
			retval.Conflicts = result.Conflicts;
			retval.NewRevisionNumber = result.NewRevisionNumber;
			retval.SuccessfulItemIds = result.SuccessfulItemIds;
			return retval;
		}
	}
}
