/*
 * Holds string error codes for sync failures, such as a missing permission, a wrong server id,
 * invalid items and patches that fail to apply.
 */
namespace Lorvinix.Sync
{
	public static class SyncErrorCode
	{
		public const string NoPermission = "noPermission";
		public const string WrongServerId = "wrongServerId";
		public const string InvalidItemUploaded = "invalidItemUploaded";
		public const string InvalidItemDownloaded = "invalidItemDownloaded";
		public const string UnableToApplyPatch = "unableToApplyPatch";
		public const string PendingSubmit = "pendingSubmit";
	}
}
