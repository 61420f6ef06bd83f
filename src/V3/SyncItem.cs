using System;

namespace Lorvinix.Sync.V3
{
	/// <summary>
	/// Base class for sync items which can be conveyed by a <see cref="SyncServer"/>.
	/// </summary>
	public abstract class SyncItem
	{
		readonly string m_syncId;
		readonly bool m_isDeleted;
		readonly long? m_version;
		readonly int? m_epoch;
		readonly DateTimeOffset m_modifiedDate;
		readonly string m_extraPropertiesJson;

		protected SyncItem(string syncId, bool isDeleted, long? version, int? epoch, DateTimeOffset modifiedDate, string extraPropertiesJson)
		{
			if (syncId == null)
				throw new ArgumentNullException("syncId");

			m_syncId = syncId;
			m_isDeleted = isDeleted;
			m_version = version;
			m_epoch = epoch;
			m_modifiedDate = modifiedDate;
			m_extraPropertiesJson = extraPropertiesJson;
		}

		/// <summary>
		/// The platform-specific ID representation.
		/// </summary>
		public string RenderedSyncId
		{
			get { return m_syncId; }
		}

		/// <summary>
		/// Indicates whether this sync item should be considered deleted.
		/// </summary>
		public bool IsDeleted
		{
			get { return m_isDeleted; }
		}

		/// <summary>
		/// Clients should sync at or above versions that they seen.
		/// </summary>
		public long? Version
		{
			get { return m_version; }
		}

		public int? Epoch
		{
			get { return m_epoch; }
		}

		/// <summary>
		/// The last date at which any modification was made to the sync item (but not necessarily the underlying resources).
		/// </summary>
		public DateTimeOffset ModifiedDate
		{
			get { return m_modifiedDate; }
		}

		public string ExtraPropertiesJson
		{
			get { return m_extraPropertiesJson; }
		}

		/// <summary>
		/// Indicates whether this item's contents match those of another item.
		/// </summary>
		/// <param name="other">The other sync item to compare.</param>
		/// <returns>
		/// Whether this item's contents match those of <paramref name="other"/>.
		/// This may include resource contents on the client.
		/// Differences that do not indicate different data, such as versions,
		/// should not be considered.
		/// </returns>
		/// <remarks>
		/// If the item should not be conveyed (i.e. it is ignored during submission),
		/// this method should return true, since it is equivalent to all other items
		/// that should not be submitted.
		/// </remarks>
		public bool IsContentEquivalentTo(SyncItem other)
		{
			return IsContentEquivalentToCore(other);
		}

		protected abstract bool IsContentEquivalentToCore(SyncItem other);
	}
}
