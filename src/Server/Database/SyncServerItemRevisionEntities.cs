/*
 * Pairs one item entity with one revision entity.
 */
namespace Lorvinix.Sync.Server.Database
{
	public class SyncServerItemRevisionEntities
	{
		public ISyncServerItemEntity Item { get; set; }
		public ISyncServerRevisionEntity Revision { get; set; }
	}
}
