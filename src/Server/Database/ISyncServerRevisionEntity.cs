using System;

namespace Lorvinix.Sync.Server.Database
{
	/// <summary>
	/// Describes a simple entity with definition in a database.
	/// </summary>
	public interface ISyncServerRevisionEntity
	{
		/// <summary>
		/// Gets the client that is currently blessed to decide when a patch should be created.
		/// </summary>
		string ClientId { get; }

		bool IsDeleted { get; }

		DateTimeOffset ModifiedDate { get; }

		long RevisionNumber { get; }
	}
}
