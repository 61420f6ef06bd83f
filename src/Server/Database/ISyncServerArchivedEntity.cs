using System;

namespace Lorvinix.Sync.Server.Database
{
	/// <summary>
	/// A Syncable item that is stored in the TTDSyncArchived table.
	/// </summary>
	public interface ISyncServerArchivedEntity
	{
		/// <summary>
		/// The item ID.
		/// </summary>
		string SyncId { get; set; }

		/// <summary>
		/// The User ID for the owner of the item.
		/// </summary>
		int UserId { get; set; }

		/// <summary>
		/// Gets or sets the ClientID for the device that is blessed to determine whether a patch should be created.
		/// </summary>
		string ClientId { get; set; }

		/// <summary>
		/// Gets or sets the date and time that this item (or patch) was last modified.
		/// </summary>
		DateTimeOffset ModifiedDate { get; set; }

		/// <summary>
		/// Gets or sets the revision number of this item or patch.
		/// </summary>
		long RevisionNumber { get; set; }
		
		/// <summary>
		/// Gets or sets the value indicating whether or not the item or patch has been marked as deleted.
		/// </summary>
		bool IsDeleted { get; set; }

		/// <summary>
		/// Gets or sets the compressed Json representation of the item or patch.
		/// </summary>
		byte[] CompressedJson { get; set; }

		/// <summary>
		/// Gets or sets the date and time that this item was archived.
		/// </summary>
		DateTime UploadDate { get; set; }
	}
}
