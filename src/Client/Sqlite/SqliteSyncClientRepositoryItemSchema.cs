/*
 * Table and column names spliced into repository SQL; a null IsDeletedColumnName makes deletion
 * mean a missing row.
 */
namespace Lorvinix.Sync.Client.Sqlite
{
	public class SqliteSyncClientRepositoryItemSchema
	{
		public string TableName { get; set; }
		public string IdColumnName { get; set; }
		public string StateColumnName { get; set; }
		public string RevisionNumberColumnName { get; set; }
		public string IsDeletedColumnName { get; set; }
	}
}
