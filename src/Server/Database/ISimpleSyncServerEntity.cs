using System;

namespace Lorvinix.Sync.Server.Database
{
	/// <summary>
	/// Describes a simple sync item entity stored in a database.
	/// </summary>
	public interface ISimpleSyncServerEntity
	{
		string GetSyncItemId();

		string ClientId { get; }

		bool IsDeleted { get; }

		DateTimeOffset ModifiedDate { get; }

		long RevisionNumber { get; }
	}
}
