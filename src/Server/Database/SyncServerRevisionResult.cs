/*
 * Result of finishing a revision scope. SubmitItemsCore copies NewRevisionNumber and appends
 * SuccessfulItemIds when they are not null.
 */
using System.Collections.ObjectModel;

namespace Lorvinix.Sync.Server.Database
{
	public sealed class SyncServerRevisionResult
	{
		public ReadOnlyCollection<string> SuccessfulItemIds { get; set; }
		public long? NewRevisionNumber { get; set; }
	}
}
