/*
 * Mutable tally for one sync run: counts of upload outcomes, permissions gained and lost, download
 * outcomes, and an optional elapsed time, all starting at zero or null.
 */
using System;

namespace Lorvinix.Sync.Client {
	public class SyncClientSyncResult {
		public int UploadSuccessCount { get; set; }
		public int UploadConflictCount { get; set; }
		public int UploadErrorCount { get; set; }
		public int GainedPermissionCount { get; set; }
		public int LostPermissionCount { get; set; }
		public int DownloadSuccessCount { get; set; }
		public int DownloadNeededCount { get; set; }
		public int DownloadErrorCount { get; set; }
		public TimeSpan? ElapsedTime { get; set; }
	}
}
