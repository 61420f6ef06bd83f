/*
 * Converts between sync items and their stored forms, which are live entities and compressed-JSON
 * archive records. Reading either form first builds an item, through the caller's factory or by
 * decompressing the JSON. It then overwrites the item's Id, revision number, modified date and
 * deleted flag from the record's own fields, so those fields win over the payload. Writing an
 * archive works the other way and strips that metadata from a clone before compressing it.
 */
using Sytato.Utility.Json;
using System;
using System.Globalization;

namespace Lorvinix.Sync.Server.Database
{
	public static class SyncServerArchiveUtility
	{
		public static TSyncItem CreateSyncItemFromEntity<TSyncItem, TEntity>(TEntity entity, Func<TEntity, TSyncItem> createSyncItem)
			where TEntity : class, ISimpleSyncServerEntity
			where TSyncItem : SyncItem, new()
		{
			if (entity == null)
				throw new ArgumentNullException("entity");

			TSyncItem item = createSyncItem(entity);
			if (item == null)
				throw new InvalidOperationException("createSyncItem cannot return a null sync item");

			item.Id = entity.GetSyncItemId();
			item.RevisionNumber = entity.RevisionNumber;
			item.ModifiedDate = entity.ModifiedDate;
			item.IsDeleted = entity.IsDeleted;
			return item;
		}

		/// <summary>
		/// When CompressedJson is null, the result is a fresh default instance that carries only
		/// the archived metadata.
		/// </summary>
		public static TSyncItem CreateSyncItemFromArchive<TSyncItem>(ISyncServerArchivedEntity archivedEntity)
			where TSyncItem : SyncItem, new()
		{
			TSyncItem syncItem = archivedEntity.CompressedJson != null ?
				JsonUtility.FromCompressedJson<TSyncItem>(archivedEntity.CompressedJson) :
				new TSyncItem();
			
			syncItem.Id = archivedEntity.SyncId;
			syncItem.RevisionNumber = archivedEntity.RevisionNumber;
			syncItem.ModifiedDate = archivedEntity.ModifiedDate;
			syncItem.IsDeleted = archivedEntity.IsDeleted;

			return syncItem;
		}

		/// <summary>
		/// UserId must be a decimal Int32 string, parsed with the invariant culture. ModifiedDate
		/// must have a value, or .Value throws. A revision number of zero is accepted.
		/// </summary>
		public static TSyncServerArchivedEntity CreateArchiveFromSyncItem<TSyncServerArchivedEntity>(
			SyncItem syncItem,
			long revisionNumber,
			SyncClientIds clientIds)
			where TSyncServerArchivedEntity : ISyncServerArchivedEntity, new()
		{
			if (syncItem == null)
				throw new ArgumentNullException("syncItem");
			if (revisionNumber < 0)
				throw new ArgumentOutOfRangeException("revisionNumber");
			if (clientIds == null)
				throw new ArgumentNullException("clientIds");

			var item = new TSyncServerArchivedEntity();
			item.SyncId = syncItem.Id;
			item.UserId = Int32.Parse(clientIds.UserId, CultureInfo.InvariantCulture);
			item.ClientId = clientIds.ClientId;
			item.ModifiedDate = syncItem.ModifiedDate.Value;
			item.RevisionNumber = revisionNumber;
			item.IsDeleted = syncItem.IsDeleted;
			item.UploadDate = DateTime.UtcNow;
			item.CompressedJson = CreateCompressedJsonFromSyncItem(syncItem);
			return item;
		}

		public static byte[] CreateCompressedJsonFromSyncItem(SyncItem syncItem)
		{
			if (syncItem == null)
				throw new ArgumentNullException("syncItem");

			// Clone the item without large/unnecessary values.
			SyncItem clone = syncItem.Clone();
			// Id, ModifiedDate and RevisionNumber are cleared because CreateSyncItemFromArchive
			// restores them from the archive record's fields.
			clone.Id = null;
			clone.IsDeleted = syncItem.IsDeleted;
			clone.ModifiedDate = null;
			clone.RevisionNumber = null;
			return clone.ToCompressedJson();
		}
	}
}
