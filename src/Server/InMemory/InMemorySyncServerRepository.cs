using System;
using System.Collections.Generic;
using System.Linq;

using Libronix.Utility;

namespace Lorvinix.Sync.Server.InMemory
{
	public class InMemorySyncServerRepository<TSyncItem> : SyncServerRepository<TSyncItem> where TSyncItem : SyncItem
	{
		public InMemorySyncServerRepository()
		{
			m_serverId = Guid.NewGuid().ToString();
			m_serverName = "InMemoryServer";
			m_lock = new object();
			m_records = new List<Record>();
			m_permissions = new List<Permission>();
		}

		#region Settings
		public bool? GetAccessPermission(string userId, string itemId)
		{
			lock (m_lock) return m_permissions.Where(x => x.UserId == userId && x.ItemId == itemId).Select(x => x.HasAccess).LastOrDefault();
		}

		public void SetAccessPermission(string userId, string itemId, bool? hasAccess)
		{
			lock (m_lock) m_permissions.Add(new Permission { UserId = userId, ItemId = itemId, HasAccess = hasAccess, RevisionNumber = m_permissions.Count + 1 });
		}
		#endregion

		#region Server ID
		protected override string GetServerIdCore()
		{
			return m_serverId;
		}
		#endregion

		#region Server Name
		protected override string GetServerNameCore()
		{
			return m_serverName;
		}
		#endregion

		#region SubmitItems
		protected sealed override SyncSubmitResult<TSyncItem> SubmitItemsCore(SyncClientIds clientIds, IEnumerable<TSyncItem> items, SyncSubmitItemsSettings settings)
		{
			var requestedServerId = clientIds.ServerId;
			var clientId = clientIds.ClientId;
			var userId = clientIds.UserId;

			lock (m_lock)
			{
				if (requestedServerId != null && requestedServerId != m_serverId) return CreateSubmitResultForWrongServerId(items);  // don't pass user ID because we want people to be able to check the results to see if they need to make it public

				var successful = new List<string>();
				var conflicts = new List<SyncConflict<TSyncItem>>();
				var errors = new List<SyncError>();
				long newRevisionNumber = m_records.Count + 1;

				foreach (TSyncItem item in items)
				{
					var itemId = item.Id;
					var itemRevisionNumber = item.RevisionNumber;

					var foundRecord = m_records.Where(record => record.Item.Id == itemId).OrderByDescending(record => record.Item.RevisionNumber).FirstOrDefault();
					if (userId != null && foundRecord != null && !UserHasAccess(userId, itemId))
					{
						errors.Add(new SyncError { SubmittedItemId = itemId, ErrorCode = SyncErrorCode.NoPermission });
						continue;
					}

					// check for conflict
					bool isConflict = (foundRecord != null || itemRevisionNumber != null) && (foundRecord == null || (clientId != foundRecord.ClientId && (!itemRevisionNumber.HasValue || itemRevisionNumber.Value != foundRecord.Item.RevisionNumber)));
					if (isConflict)
					{
						var conflict = new SyncConflict<TSyncItem>
						{
							SubmittedItemId = item.Id,
							SubmittedItem = item,
							ConflictingItem = (foundRecord == null ? null : (TSyncItem) foundRecord.Item.Clone()),
							OriginalItem = m_records.Select(record => record.Item).FirstOrDefault(oldItem => oldItem.Id == itemId && oldItem.RevisionNumber == itemRevisionNumber)
						};
						SyncServerUtility.ResolveConflict(conflict);
						conflicts.Add(conflict);
						continue;
					}

					// no conflict, so update the item
					TSyncItem itemClone = (TSyncItem) item.Clone();
					itemClone.RevisionNumber = newRevisionNumber;
					m_records.Add(new Record { Item = itemClone, ClientId = clientId, UserId = userId });
					successful.Add(itemId);
				}

				return new SyncSubmitResult<TSyncItem>
				{
					SuccessfulItemIds = successful.NullIfEmpty(),
					Conflicts = conflicts.NullIfEmpty(),
					Errors = errors.NullIfEmpty(),
					NewRevisionNumber = newRevisionNumber
				};
			}
		}
		#endregion

		#region GetLatestItems
		protected sealed override SyncLatestItemsResult<TSyncItem> GetLatestItemsCore(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings)
		{
			var result = new SyncLatestItemsResult<TSyncItem>();
			milestones = milestones ?? new SyncMilestones();

			var requestedItemIds = (settings == null ? null : settings.RequestedItemIds == null ? null : settings.RequestedItemIds.ToReadOnlyCollection());
			var uploadedItemIds = (settings == null ? null : settings.UploadedItemIds == null ? null : settings.UploadedItemIds.ToReadOnlyCollection());

			var requestedServerId = clientIds.ServerId;
			var clientId = clientIds.ClientId;
			var userId = clientIds.UserId;

			lock (m_lock)
			{
				if (requestedServerId != null && requestedServerId != m_serverId) return result;

				// handle permissions
				IEnumerable<SyncPermission> permissions = null;
				if (userId != null)
				{
					permissions = m_permissions    // all permissions
						.Where(permission => permission.UserId == userId)          // that apply to the requested user
						.Where(permission => !(SyncMilestone.FromRevisionNumberAndItemId(permission.RevisionNumber, permission.ItemId) <= milestones.PermissionMilestone))   // that are after the client's permission milestone
						.GroupBy(permission => permission.ItemId)      // grouped by item ID
						.Select(group => group.OrderByDescending(permission => permission.RevisionNumber).First())     // that have the highest revision number within their group (that is, the item's latest permissions)
						.Select(permission => new SyncPermission { Id = permission.ItemId, RevisionNumber = permission.RevisionNumber, HasAccess = permission.HasAccess })  // as SyncPermission objects
						.ToList();  // loaded here, inside the lock
				}

				// get all items
				var latestRecords = m_records
					.GroupBy(record => record.Item.Id) // grouped by item ID
					.Select(group => group.OrderByDescending(record => record.Item.RevisionNumber).First()); // that have the highest revision number within their group (that is, each item in its latest version)
				if (userId != null) latestRecords = latestRecords.Where(record => UserHasAccess(userId, record.Item.Id));    // filtered to those the user has access to
				if (clientId != null && uploadedItemIds != null && uploadedItemIds.Any()) latestRecords = latestRecords.Where(record => record.ClientId != clientId || !uploadedItemIds.Contains(record.Item.Id));  // excluding the client's own items that the client has just uploaded
				var latestItems = latestRecords.Select(record => record.Item);   // as items

				// filter based on milestone
				if (milestones.ItemMilestone.HasValue)
				{
					var latestItemRevision = milestones.ItemMilestone.Value;
					if (requestedItemIds != null && requestedItemIds.Any())
					{
						// include requested items, even though they're older than the client's last-known item revision
						latestItems = latestItems.Where(item => SyncMilestone.FromSyncItem(item) > latestItemRevision || requestedItemIds.Contains(item.Id));
					}
					else  // not sending any requested items
					{
						latestItems = latestItems.Where(item => SyncMilestone.FromSyncItem(item) > latestItemRevision);
					}
				}

				// filter based on milestone and deleted state
				latestItems = latestItems.Where(item => !item.IsDeleted || !IsClientIgnorantOfDeletedItem(clientId, milestones.ItemMilestone, item));

				// load the results from a query to guarantee it's not an IEnumerable that can be enumerated multiple times
				// also sort by revision number; tie-break by item ID
				var items = latestItems.OrderBy(item => item.RevisionNumber).ThenBy(item => item.Id, StringComparer.Ordinal).ToList().AsReadOnly();

				// set up the result
				result.Permissions = permissions.NullIfEmpty();
				result.PermissionMilestone = SyncMilestone.FromRevisionNumberAndItemId(m_permissions.Count + 1, null);
				result.Items = items.NullIfEmpty();
				result.ItemMilestone = SyncMilestone.FromRevisionNumberAndItemId(m_records.Count + 1, null);
				return result;
			}
		}
		#endregion

		#region Helper Methods
		private bool UserHasAccess(string userId, string itemId)
		{
			var settingsValue = m_permissions.Where(x => x.UserId == userId && x.ItemId == itemId).Select(x => x.HasAccess).LastOrDefault();
			if (settingsValue == null) return (m_records.First(x => x.Item.Id == itemId).UserId == userId);
			return settingsValue.GetValueOrDefault();
		}

		private bool IsClientIgnorantOfDeletedItem(string clientId, SyncMilestone? milestone, TSyncItem deletedItem)
		{
			// don't send a deleted item to the client if and only if
			// the client has the same revision number as the server (i.e. the client has the same information the server has)

			if (milestone != null)
			{
				var serverItem = m_records.Select(record => record.Item).Where(item => item.Id == deletedItem.Id && SyncMilestone.FromSyncItem(item) <= milestone).OrderByDescending(item => item.RevisionNumber).FirstOrDefault();
				if (serverItem != null && !serverItem.IsDeleted) return false;
			}

			if (clientId != null)
			{
				var clientItem = m_records.Where(record => record.Item.Id == deletedItem.Id && record.ClientId == clientId && !(SyncMilestone.FromSyncItem(record.Item) <= milestone)).Select(record => record.Item).OrderByDescending(item => item.RevisionNumber).FirstOrDefault();
				if (clientItem != null && !clientItem.IsDeleted) return false;
			}

			return true;
		}
		#endregion

		#region Fields
		private readonly string m_serverId;
		private readonly string m_serverName;
		private readonly object m_lock;

		private readonly List<Record> m_records;
		private readonly List<Permission> m_permissions;
		#endregion

		private class Record
		{
			public TSyncItem Item { get; set; }
			public string ClientId { get; set; }
			public string UserId { get; set; }
		}

		private class Permission
		{
			public string UserId { get; set; }
			public string ItemId { get; set; }
			public bool? HasAccess { get; set; }
			public long RevisionNumber { get; set; }
		}
	}
}
