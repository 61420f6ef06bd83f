/*
 * Three ways to settle a sync conflict: merge, or overwrite one side.
 */
namespace Lorvinix.Sync
{
	public enum SyncConflictResolution
	{
		MergeItems,
		OverwriteClientItem,
		OverwriteServerItem,
	}
}
