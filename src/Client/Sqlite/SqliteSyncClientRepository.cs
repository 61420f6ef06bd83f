/*
 * Backs a database sync client repository with SQLite. A subclass supplies a connector factory and
 * an item-table schema, and these methods turn the base class's sync operations into SQL against
 * that item table and a key/value sync info table. OpenConnection must run first, because it
 * creates the connector that every other method uses. On the first successful open per instance,
 * it also upgrades the sync info table inside its own transaction. The connection, connector and
 * transaction are held in fields and released through the Scope objects handed back to the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using Libronix.Utility;
using Libronix.Utility.Data;
using Lorvinix.Sync.Client.Database;
using Lorvinix.Sync.Client.Sqlite;

namespace Lorvinix.Sync.Client.Sqlite
{
	public abstract class SqliteSyncClientRepository<TSyncItem> : DatabaseSyncClientRepository<TSyncItem>
		where TSyncItem : SyncItem
	{
		/// <summary>
		/// Gives subclasses the connector from the most recent OpenConnection so they can run their
		/// own SQL; it is null before the first open.
		/// </summary>
		protected IConnector Connector => m_connector;

		protected sealed override Scope OpenConnection()
		{
			// Each open creates a fresh connector and overwrites both fields, so the returned
			// scope releases only the most recent connection.
			m_connector = CreateConnector();
			m_connection = m_connector.OpenConnection();

			// Verification runs once per repository instance; after it succeeds, later opens skip
			// it.
			if (!m_syncInfoVerified)
			{
				try
				{
					using (m_connector.BeginTransaction())
					{
						SqliteSyncClientRepositoryUtility.VerifySyncInfoTable(m_connector, SyncInfoTableName);
						m_connector.CommitTransaction();
					}
				}
				catch
				{
					// No scope is returned on failure, so the connection is released here before
					// rethrowing. The flag stays false, so the next open retries the upgrade.
					CloseConnection();
					throw;
				}
				m_syncInfoVerified = true;
			}

			return Scope.Create(CloseConnection);
		}

		private void CloseConnection()
		{
			// The connection is disposed before the connector that produced it.
			DisposableUtility.Dispose(ref m_connection);
			DisposableUtility.Dispose(ref m_connector);
		}

		protected sealed override Scope BeginTransaction()
		{
			// Requires an open connection. The handle is kept in a field so that EndTransaction
			// can dispose it when the returned scope ends.
			m_transaction = m_connector.BeginTransaction();
			return Scope.Create(EndTransaction);
		}

		private void EndTransaction()
		{
			DisposableUtility.Dispose(ref m_transaction);
		}

		/// <summary>
		/// Commits through the connector, not through the stored handle; callers still dispose the
		/// scope from BeginTransaction afterwards.
		/// </summary>
		protected sealed override void CommitTransaction()
		{
			m_connector.CommitTransaction();
		}

		protected int GetExistingSyncContractVersion()
		{
			// The version is stored as invariant-culture text, so int.Parse throws if the key is
			// absent (null) or the text is not numeric.
			return int.Parse(SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.SyncContractVersionKey), CultureInfo.InvariantCulture);
		}

		protected void SetExistingSyncContractVersion(int version)
		{
			SqliteSyncClientRepositoryUtility.SetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.SyncContractVersionKey, version.ToString(CultureInfo.InvariantCulture));
		}

		protected sealed override string GetDatabaseId() => SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.ClientIdKey);
		protected sealed override string GetServerId() => SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.ServerIdKey);
		protected sealed override void SetServerId(string serverId) => SqliteSyncClientRepositoryUtility.SetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.ServerIdKey, serverId);
		protected sealed override string ReadServerRevision() => SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.ServerRevisionKey);
		protected sealed override void WriteServerRevision(string revision) => SqliteSyncClientRepositoryUtility.SetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.ServerRevisionKey, revision);

		protected sealed override SyncMilestone? GetLastKnownPermissionMilestone()
		{
			return SyncMilestone.FromString(SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.LastKnownPermissionMilestoneKey));
		}

		protected sealed override void SetLastKnownPermissionMilestone(SyncMilestone? milestone)
		{
			// A null milestone is written as a null value, so the key row stays with no value
			// instead of being removed.
			string milestoneText = milestone.HasValue ? milestone.Value.ToString() : null;
			SqliteSyncClientRepositoryUtility.SetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.LastKnownPermissionMilestoneKey, milestoneText);
		}

		protected sealed override SyncMilestone? GetLastKnownItemMilestone()
		{
			return SyncMilestone.FromString(SqliteSyncClientRepositoryUtility.GetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.LastKnownItemMilestoneKey));
		}

		protected sealed override void SetLastKnownItemMilestone(SyncMilestone? milestone)
		{
			string milestoneText = milestone.HasValue ? milestone.Value.ToString() : null;
			SqliteSyncClientRepositoryUtility.SetSyncInfoValue(m_connector, SyncInfoTableName, SqliteSyncClientRepositoryUtility.LastKnownItemMilestoneKey, milestoneText);
		}

		protected sealed override ReadOnlyCollection<string> GetItemIdsWithState(SyncClientItemState itemState)
		{
			var result = new System.Collections.Generic.List<string>();
			// The state is stored as its integer value, hence the cast for the parameter. Each id
			// read back goes through ConvertDatabaseIdToItemId so that subclasses with non-text
			// keys can map it.
			using (var reader = m_connector.ExecuteReader($"select {ItemSchema.IdColumnName} from {ItemSchema.TableName} where {ItemSchema.StateColumnName} = @SyncState", "SyncState", (int) itemState))
			{
				while (reader.Read())
					result.Add(ConvertDatabaseIdToItemId(reader.GetValue<object>(0)));
			}

			return result.AsReadOnly();
		}

		protected sealed override SyncClientItemState? GetItemState(string itemId)
		{
			// A null scalar is returned as null rather than cast, so callers can tell "no stored
			// state" apart from any real state value.
			int? state = m_connector.ExecuteScalar<int?>($"select {ItemSchema.StateColumnName} from {ItemSchema.TableName} where {ItemSchema.IdColumnName} = @ItemId limit 1", "ItemId", ConvertItemIdToDatabaseId(itemId));
			if (state == null)
				return null;
			return (SyncClientItemState) state.GetValueOrDefault();
		}

		protected sealed override void SetItemState(string itemId, SyncClientItemState itemState)
		{
			string sql = StringUtility.FormatInvariant("update {0} set {1} = @SyncState where {2} = @ItemId", ItemSchema.TableName, ItemSchema.StateColumnName, ItemSchema.IdColumnName);
			object databaseId = ConvertItemIdToDatabaseId(itemId);
			int rowsAffected = m_connector.ExecuteNonQuery(sql, "ItemId", databaseId, "SyncState", (int) itemState);
			// Exactly one row must change: zero means no row has that id. The exception text
			// carries the SQL and parameters for diagnosis.
			if (rowsAffected != 1)
				throw new InvalidOperationException(StringUtility.FormatInvariant("Unable to set item state ({0} rows affected). SQL={1}, ItemId={2}, SyncState={3}", rowsAffected, sql, databaseId, itemState));
		}

		protected sealed override long? GetItemRevisionNumber(string itemId)
		{
			return m_connector.ExecuteScalar<long?>($"select {ItemSchema.RevisionNumberColumnName} from {ItemSchema.TableName} where {ItemSchema.IdColumnName} = @ItemId limit 1", "ItemId", ConvertItemIdToDatabaseId(itemId));
		}

		protected override void SetItemRevisionNumber(string itemId, long? revisionNumber)
		{
			string sql = StringUtility.FormatInvariant("update {0} set {1} = @SyncRevision where {2} = @ItemId", ItemSchema.TableName, ItemSchema.RevisionNumberColumnName, ItemSchema.IdColumnName);
			object databaseId = ConvertItemIdToDatabaseId(itemId);
			// A null revision number goes in as a null parameter, which clears the column.
			int rowsAffected = m_connector.ExecuteNonQuery(sql, "ItemId", databaseId, "SyncRevision", revisionNumber);
			if (rowsAffected != 1)
				throw new InvalidOperationException(StringUtility.FormatInvariant("Unable to set item revision number ({0} rows affected). SQL={1}, ItemId={2}, SyncRevision={3}", rowsAffected, sql, databaseId, revisionNumber));
		}

		protected override bool IsItemDeleted(string itemId)
		{
			object databaseId = ConvertItemIdToDatabaseId(itemId);

			// Schemas with no deleted-flag column fall back to treating a missing row as deleted.
			if (ItemSchema.IsDeletedColumnName != null)
			{
				// Check dedicated IsDeleted column.
				bool? isDeleted = m_connector.ExecuteScalar<bool?>($"select {ItemSchema.IsDeletedColumnName} from {ItemSchema.TableName} where {ItemSchema.IdColumnName} = @ItemId limit 1", "ItemId", databaseId);
				// Comparing with false counts a null result as deleted: a true flag gives true, a
				// false flag gives false, and a missing row or null flag gives true.
				return isDeleted != false;
			}
			else
			{
				// We don't have an IsDeleted column for this item type. Simply check whether we have a row.
				long? exists = m_connector.ExecuteScalar<long?>($"select 1 from {ItemSchema.TableName} where {ItemSchema.IdColumnName} = @ItemId limit 1", "ItemId", databaseId);
				// The query yields 1 only when the row exists, so a null result means the item is
				// reported deleted.
				return exists != 1;
			}
		}

		protected override void ResetAllItemsForNewServer()
		{
			// Rows in state None keep their state and revision. Every other row becomes Modified
			// with a null revision number.
			string sql = StringUtility.FormatInvariant("update {0} set {1} = @SyncStateModified, {2} = null where {1} <> @SyncStateNone", ItemSchema.TableName, ItemSchema.StateColumnName, ItemSchema.RevisionNumberColumnName);
			Connector.ExecuteNonQuery(sql, "SyncStateModified", (int) SyncClientItemState.Modified, "SyncStateNone", (int) SyncClientItemState.None);
		}

		/// <summary>
		/// The default mapping assumes the id column holds text, and the cast throws for other
		/// stored types. Subclasses with other key types should override both conversions together.
		/// </summary>
		protected virtual string ConvertDatabaseIdToItemId(object databaseId) => (string) databaseId;
		protected virtual object ConvertItemIdToDatabaseId(string itemId) => itemId;
		protected abstract IConnector CreateConnector();
		protected abstract SqliteSyncClientRepositoryItemSchema ItemSchema { get; }
		/// <summary>
		/// Overriding this changes both the sync info table and the version table name derived from
		/// it.
		/// </summary>
		protected virtual string SyncInfoTableName => SqliteSyncClientRepositoryUtility.DefaultSyncInfoTableName;

		private IConnector m_connector;
		private IDisposable m_connection;
		private IDisposable m_transaction;
		/// <summary>
		/// Set only after verification and its commit have succeeded.
		/// </summary>
		private bool m_syncInfoVerified;
	}
}
