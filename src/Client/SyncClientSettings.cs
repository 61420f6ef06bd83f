/*
 * Plain settings holder for the sync client: upload delay, submit batch cap, user event and logger
 * names.
 */
using System;

namespace Lorvinix.Sync.Client {
	public class SyncClientSettings {
		public TimeSpan? SyncUploadDelay { get; set; }
		public int? MaxItemsPerSubmit { get; set; }
		public IUserEventManager UserEventManager { get; set; }
		public string UserEventName { get; set; }
		public string LoggerName { get; set; }
	}
}
