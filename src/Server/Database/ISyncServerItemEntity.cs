/*
 * Server item entity contract whose one member returns the sync item id;
 * ISyncServerRevisionScope.AddRevision accepts it as its entity.
 */
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Transactions;
using Libronix.Utility;

namespace Lorvinix.Sync.Server.Database
{
	[SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces", Justification = "Used for generic constraint specification only.")]
	public interface ISyncServerItemEntity
	{
		string GetSyncItemId();
	}
}
