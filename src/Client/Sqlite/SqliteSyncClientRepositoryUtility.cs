/*
 * Creates, upgrades and reads a key/value sync info table with a companion version table, and
 * manages a SyncItemsToPatch table of compressed JSON item snapshots. Every public Create overload
 * funnels into one private method. That method builds both tables at the current format version
 * and seeds a new client id, the server id, the item milestone and the contract version.
 * VerifySyncInfoTable instead brings an existing table forward step by step, from the old
 * single-row column layout (format 1) through format 2 to format 3. Its repository caller wraps it
 * in a transaction, because the upgrade drops and recreates the table. Table names are spliced
 * into SQL text, while keys and values go through parameters.
 */
using System;
using System.Globalization;
using Libronix.Utility;
using Libronix.Utility.Data;
using Libronix.Utility.Json;
using Lorvinix.Sync.Client;

namespace Lorvinix.Sync.Client.Sqlite
{
	public static class SqliteSyncClientRepositoryUtility
	{
		public const string DefaultSyncInfoTableName = "SyncInfo";

		public static void CreateSyncInfoTable(IConnector conn)
		{
			CreateSyncInfoTable(conn, DefaultSyncInfoTableName, serverId: null, itemMilestone: null);
		}

		public static void CreateSyncInfoTable(IConnector conn, int initialContractVersion)
		{
			CreateSyncInfoTable(conn, DefaultSyncInfoTableName, serverId: null, itemMilestone: null, contractVersion: initialContractVersion);
		}

		public static void CreateSyncInfoTable(IConnector conn, string tableName)
		{
			CreateSyncInfoTable(conn, tableName, serverId: null, itemMilestone: null);
		}

		public static void CreateSyncInfoTableWithServerId(IConnector conn, string serverId, long maxKnownRevision)
		{
			// The milestone starts one past the highest revision already known: maxKnownRevision
			// 41 gives a milestone at revision 42 with no item id.
			CreateSyncInfoTable(conn, DefaultSyncInfoTableName, serverId, SyncMilestone.FromRevisionNumberAndItemId(maxKnownRevision + 1, null));
		}

		public static void CreateSyncInfoTableWithServerId(IConnector conn, string serverId, long maxKnownRevision, int initialContractVersion)
		{
			CreateSyncInfoTable(conn, DefaultSyncInfoTableName, serverId, SyncMilestone.FromRevisionNumberAndItemId(maxKnownRevision + 1, null), contractVersion: initialContractVersion);
		}

		public static void CreateSyncInfoTableWithServerId(IConnector conn, string tableName, string serverId, long maxKnownRevision)
		{
			CreateSyncInfoTable(conn, tableName, serverId, SyncMilestone.FromRevisionNumberAndItemId(maxKnownRevision + 1, null));
		}

		public static void CreateSyncItemsToPatchTable(IConnector conn)
		{
			// Id is the primary key, so each item keeps at most one snapshot, whatever its
			// revision.
			conn.ExecuteNonQuery(@"
				create table SyncItemsToPatch (
					Id text primary key not null,
					Revision integer not null,
					Data blob not null
				);");
		}

		public static TSyncItem ReadItemToPatch<TSyncItem>(IConnector conn, string itemId, long? revisionNumber) where TSyncItem : SyncItem, new()
		{
			// With a revision number, only a snapshot at exactly that revision matches; without
			// one, the stored snapshot for the id is read whatever its revision.
			byte[] itemData = revisionNumber != null
				? conn.ExecuteScalar<byte[]>(@"select Data from SyncItemsToPatch where Id = @Id and Revision = @Revision", "Id", itemId, "Revision", revisionNumber.Value)
				: conn.ExecuteScalar<byte[]>(@"select Data from SyncItemsToPatch where Id = @Id", "Id", itemId);

			// When no data comes back, the result is default, which is null because TSyncItem
			// derives from the SyncItem class.
			return itemData != null ? JsonUtility.FromCompressedJson<TSyncItem>(itemData, SyncJsonUtility.CreateInputSettings<TSyncItem>()) : default(TSyncItem);
		}

		public static bool HasItemToPatch(IConnector conn, string itemId, long? revisionNumber)
		{
			long? exists;
			if (revisionNumber != null)
				exists = conn.ExecuteScalar<long?>(@"select 1 from SyncItemsToPatch where Id = @Id and Revision = @Revision", "Id", itemId, "Revision", revisionNumber.Value);
			else
				exists = conn.ExecuteScalar<long?>(@"select 1 from SyncItemsToPatch where Id = @Id", "Id", itemId);
			// Only a scalar of exactly 1 counts as present; a null result gives false.
			return exists == 1;
		}

		public static void UpdateItemToPatch<TSyncItem>(IConnector conn, TSyncItem item) where TSyncItem : SyncItem, new()
		{
			byte[] data = JsonUtility.ToCompressedJson(item, SyncJsonUtility.CreateOutputSettings<TSyncItem>());
			// Insert or replace on the Id key overwrites any older snapshot of the same item, even
			// one at a different revision.
			conn.ExecuteNonQuery(
				@"insert or replace into SyncItemsToPatch (Id, Revision, Data) values (@Id, @Revision, @Data)",
				"Id", item.Id, "Revision", item.RevisionNumber, "Data", data);
		}

		public static void ResetSyncItemsToPatch(IConnector conn)
		{
			conn.ExecuteNonQuery("delete from SyncItemsToPatch");
		}

		public static void SetLastKnownItemMilestone(IConnector conn, string tableName, SyncMilestone? milestone)
		{
			string milestoneText = milestone.HasValue ? milestone.Value.ToString() : null;
			SetSyncInfoValue(conn, tableName, LastKnownItemMilestoneKey, milestoneText);
		}

		internal static void VerifySyncInfoTable(IConnector conn, string tableName)
		{
			// For tables already at format 2 or later, "if not exists" makes this a no-op. For a
			// format-1 database it creates an empty version table, so the read below yields null
			// and the version defaults to 1.
			CreateSyncInfoVersionTable(conn, tableName, ifNotExists: true);

			int currentVersion = GetSyncInfoVersion(conn, tableName) ?? 1;
			if (currentVersion == 1)
			{
				string clientId, serverId, lkp, lki;
				// Format 1 stored each value as a column of a single row, with column names equal
				// to the current key names.
				using (var reader = conn.ExecuteReader($"select {ClientIdKey}, {ServerIdKey}, {LastKnownPermissionMilestoneKey}, {LastKnownItemMilestoneKey} from {tableName}"))
				{
					// This will also succeed if there is not exactly one row, but that should only happen
					// if the table is manually deleted.
					if (!reader.Read())
						throw new InvalidOperationException($"Attempted to upgrade empty {tableName} table.");

					reader.GetValues(out clientId, out serverId, out lkp, out lki);
				}

				// Dropping and recreating the table turns those columns into key/value rows, and
				// the four values read above are written back under the same keys.
				conn.ExecuteNonQuery($"drop table {tableName}");
				CreateEmptySyncInfoTable(conn, tableName);
				SetSyncInfoValue(conn, tableName, ClientIdKey, clientId);
				SetSyncInfoValue(conn, tableName, ServerIdKey, serverId);
				SetSyncInfoValue(conn, tableName, LastKnownPermissionMilestoneKey, lkp);
				SetSyncInfoValue(conn, tableName, LastKnownItemMilestoneKey, lki);

				currentVersion = 2;
				// The version table was created empty just above, so this first step inserts its
				// row; the later step updates that row instead.
				InsertSyncInfoVersion(conn, tableName, currentVersion);
			}

			if (currentVersion == 2)
			{
				// Version 3 adds the contract version feature.
				// Upgrading old versions, never had this, so it's version 1 (which might not even be correct.)
				SetSyncInfoValue(conn, tableName, SyncContractVersionKey, 1.ToString(CultureInfo.InvariantCulture));
				currentVersion = 3;
				UpdateSyncInfoVersion(conn, tableName, currentVersion);
			}

			// This should never happen, but what if they manually delete the Version table?
			if (currentVersion != CurrentVersion)
				throw new InvalidOperationException($"Could not upgrade {tableName} from {currentVersion} to {CurrentVersion}.");
		}

		private static void CreateSyncInfoTable(IConnector conn, string tableName, string serverId, SyncMilestone? itemMilestone, int contractVersion = DefaultSyncContractVersion)
		{
			CreateEmptySyncInfoTable(conn, tableName);
			// Without "if not exists", creation fails when the version table already exists, as
			// does creating the sync info table above, so this path suits only new databases.
			CreateSyncInfoVersionTable(conn, tableName, ifNotExists: false);
			InsertSyncInfoVersion(conn, tableName, CurrentVersion);

			// Format N produces 32 hex digits with no dashes.
			SetSyncInfoValue(conn, tableName, ClientIdKey, Guid.NewGuid().ToString("N"));
			SetSyncInfoValue(conn, tableName, ServerIdKey, serverId);
			// A null milestone is stored as a null value under the key.
			SetSyncInfoValue(conn, tableName, LastKnownItemMilestoneKey, itemMilestone.HasValue ? itemMilestone.ToString() : null);
			SetSyncInfoValue(conn, tableName, SyncContractVersionKey, contractVersion.ToString(CultureInfo.InvariantCulture));
		}

		private static void CreateEmptySyncInfoTable(IConnector conn, string tableName)
		{
			conn.ExecuteNonQuery($@"
				create table {tableName} (
					{KeyColumnName} text primary key not null,
					{ValueColumnName} text
				);
			");
		}

		private static void CreateSyncInfoVersionTable(IConnector conn, string tableName, bool ifNotExists)
		{
			// For the default table this produces "create table if not exists SyncInfoVersion
			// (Version int not null)".
			conn.ExecuteNonQuery(
				StringUtility.FormatInvariant("create table {0} {1} ({2} int not null)",
					ifNotExists ? "if not exists" : "", GetSyncInfoVersionTableName(tableName), VersionColumnName));
		}

		private static int? GetSyncInfoVersion(IConnector conn, string tableName)
		{
			// Reads the version from the table's row; an empty table gives null, which the upgrade
			// treats as format 1.
			return conn.ExecuteScalar<int?>($"select {VersionColumnName} from {GetSyncInfoVersionTableName(tableName)}");
		}

		private static void InsertSyncInfoVersion(IConnector conn, string tableName, int version)
		{
			conn.ExecuteNonQuery($"insert into {GetSyncInfoVersionTableName(tableName)} ({VersionColumnName}) values (@Version)", "Version", version);
		}

		private static void UpdateSyncInfoVersion(IConnector conn, string tableName, int version)
		{
			// Updates every row of the version table, which sets the single stored format number.
			conn.ExecuteNonQuery($"update {GetSyncInfoVersionTableName(tableName)} set {VersionColumnName} = @Version", "Version", version);
		}

		private static string GetSyncInfoVersionTableName(string tableName) => tableName + VersionTableSuffix;

		internal static string GetSyncInfoValue(IConnector conn, string tableName, string key)
		{
			// The key is the primary key, so this yields its value, or null when the key is absent
			// or its stored value is null.
			return conn.ExecuteScalar<string>($"select {ValueColumnName} from {tableName} where {KeyColumnName} = @Key limit 1", "Key", key);
		}

		internal static void SetSyncInfoValue(IConnector conn, string tableName, string key, string value)
		{
			// Insert or replace on the primary key works as an upsert: setting an existing key
			// overwrites its value instead of adding a row.
			conn.ExecuteNonQuery($"insert or replace into {tableName} ({KeyColumnName}, {ValueColumnName}) values (@Key, @Value)", "Key", key, "Value", value);
		}

		// Known sync info keys.
		internal const string ClientIdKey = "ClientId";
		internal const string ServerIdKey = "ServerId";
		internal const string ServerRevisionKey = "ServerRevision";
		internal const string LastKnownPermissionMilestoneKey = "LastKnownPermissionMilestone";
		internal const string LastKnownItemMilestoneKey = "LastKnownItemMilestone";
		internal const string SyncContractVersionKey = "SyncContractVersion";
		/// <summary>
		/// Format version of the sync info tables themselves, separate from the sync contract
		/// version stored as a value.
		/// </summary>
		private const int CurrentVersion = 3;
		private const int DefaultSyncContractVersion = 1;
		private const string KeyColumnName = "Key";
		private const string ValueColumnName = "Value";
		private const string VersionColumnName = "Version";
		/// <summary>
		/// Appended to the sync info table name, which gives SyncInfoVersion for the default table.
		/// </summary>
		private const string VersionTableSuffix = "Version";
	}
}
