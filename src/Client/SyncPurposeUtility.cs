/*
 * Extension methods that read what a sync purpose calls for and combine two pending purposes into
 * one. Merge chooses by fixed precedence: Refresh, then RetryErrors, Shutdown and Startup. Any
 * other unequal pair becomes Normal; for example, Periodic merged with Normal gives Normal.
 */
namespace Lorvinix.Sync.Client
{
	public static class SyncPurposeUtility
	{
		public static bool ShouldRetryErrors(this SyncPurpose purpose)
		{
			// Periodic is not retrying errors because then this would break auto-retry.
			return purpose == SyncPurpose.RetryErrors || purpose == SyncPurpose.Refresh;
		}

		public static bool ShouldDownload(this SyncPurpose purpose)
		{
			// Only Upload and Shutdown skip the download step.
			return purpose != SyncPurpose.Upload && purpose != SyncPurpose.Shutdown;
		}

		public static SyncPurpose Merge(this SyncPurpose purpose, SyncPurpose otherPurpose)
		{
			if (purpose == otherPurpose)
				return purpose;

			if (purpose == SyncPurpose.Refresh || otherPurpose == SyncPurpose.Refresh)
				return SyncPurpose.Refresh;

			if (purpose == SyncPurpose.RetryErrors || otherPurpose == SyncPurpose.RetryErrors)
				return SyncPurpose.RetryErrors;

			if (purpose == SyncPurpose.Shutdown || otherPurpose == SyncPurpose.Shutdown)
				return SyncPurpose.Shutdown;

			if (purpose == SyncPurpose.Startup || otherPurpose == SyncPurpose.Startup)
				return SyncPurpose.Startup;

			// Ignore periodic for returning base case.
			return SyncPurpose.Normal;
		}
	}
}
