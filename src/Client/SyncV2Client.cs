/*
 * Wraps a SyncClient behind the ISyncClient interface. It forwards the name, upload delay and
 * mismatch detection, and collapses the client's per-direction error counts into one SyncResult.
 * Its two events relay the wrapped client's events with this wrapper as sender. The wrapper
 * subscribes to an inner event only while at least one outside handler is attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Libronix.Utility.Logging;
using Libronix.Utility;
using Libronix.Utility.Threading;

namespace Lorvinix.Sync.Client
{
	public sealed class SyncV2Client : ISyncClient
	{
		public SyncV2Client(SyncClient syncClient)
		{
			if (syncClient == null)
				throw new ArgumentNullException(nameof(syncClient));

			m_syncClient = syncClient;
		}

		public event EventHandler SyncUploadRequested
		{
			add
			{
				// The first handler added hooks the inner event and the last one removed unhooks
				// it, so the wrapper holds no inner subscription while nobody listens.
				if (m_syncUploadRequested == null)
					m_syncClient.SyncUploadRequested += RaiseSyncUploadRequested;
				m_syncUploadRequested += value;
			}
			remove
			{
				m_syncUploadRequested -= value;
				if (m_syncUploadRequested == null)
					m_syncClient.SyncUploadRequested -= RaiseSyncUploadRequested;
			}
		}

		public event EventHandler SyncDownloadRequested
		{
			add
			{
				if (m_syncDownloadRequested == null)
					m_syncClient.SyncDownloadRequested += RaiseSyncDownloadRequested;
				m_syncDownloadRequested += value;
			}
			remove
			{
				m_syncDownloadRequested -= value;
				if (m_syncDownloadRequested == null)
					m_syncClient.SyncDownloadRequested -= RaiseSyncDownloadRequested;
			}
		}

		public string ShortName => m_syncClient.ShortName;

		public TimeSpan? SyncUploadDelay => m_syncClient.SyncUploadDelay;

		public SyncResult Sync(SyncPurpose purpose, SyncRestrictions restrictions, IWorkState workState)
		{
			var result = m_syncClient.Sync(purpose, restrictions, workState);

			if (result.UploadErrorCount != 0 || result.DownloadErrorCount != 0)
				Log.Error("Sync client errors: {0} upload, {1} download", result.UploadErrorCount, result.DownloadErrorCount);

			// Report the result back.
			if (result.UploadErrorCount != 0)
				return SyncResult.ClientError;
			// Upload errors take precedence: 2 upload and 3 download errors give ClientError, and
			// download errors alone give ServerError.
			if (result.DownloadErrorCount != 0)
				return SyncResult.ServerError;
			return SyncResult.Success;
		}

		public bool DetectMismatches(IWorkState state, SyncMismatchBehavior mismatchBehavior, ISyncMismatchReporter mismatchReporter)
		{
			return m_syncClient.DetectMismatches(state, mismatchBehavior, mismatchReporter);
		}

		private void RaiseSyncUploadRequested(object sender, EventArgs e)
		{
			// Passes this wrapper to Raise in place of the inner sender and arguments.
			m_syncUploadRequested.Raise(this);
		}

		private void RaiseSyncDownloadRequested(object sender, EventArgs e)
		{
			m_syncDownloadRequested.Raise(this);
		}

		private static readonly Logger Log = LogManager.GetLogger("SyncV2Client");

		private readonly SyncClient m_syncClient;

		private EventHandler m_syncUploadRequested;
		private EventHandler m_syncDownloadRequested;
	}

	/// <summary>
	/// Result holder for an item update: conflicts, errors, successful ids and an optional new
	/// revision number.
	/// </summary>
	public class UpdateItemsResult
	{
		public IEnumerable<SyncConflict<SyncItem>> Conflicts { get; set; }
		public long? NewRevisionNumber { get; set; }
		public IEnumerable<SyncError> Errors { get; set; }
		public IEnumerable<string> SuccessfulItemIds { get; set; }
	}

	/// <summary>
	/// Settable flags and details from a user event manager update, including the names of changed
	/// events.
	/// </summary>
	public sealed class UserEventManagerUpdate
	{
		public bool Succeeded { get; set; }
		public bool WasUnauthorized { get; set; }
		public bool WasCanceled { get; set; }
		public Libronix.Utility.Net.WebServiceException WebException { get; set; }
		public ReadOnlyCollection<string> ChangedEvents { get; set; }
	}
}
