using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.Logging;
using Libronix.Utility.Net;
using Libronix.Utility.Threading;

namespace Lorvinix.Sync.Client
{
	public sealed class SyncManager : DisposableService
	{
		public static readonly TimeSpan DefaultWebConnectRetryDelay = TimeSpan.FromSeconds(5);
		public static readonly int DefaultWebExceptionRetryCount = 5;

		public static readonly ReadOnlyCollection<WebExceptionStatus> WebExceptionStatusesToRetry = ListUtility.CreateReadOnlyCollection(
			WebExceptionStatus.ConnectFailure,
			WebExceptionStatus.SendFailure,
			WebExceptionStatus.ConnectionClosed,
			WebExceptionStatus.ReceiveFailure,
			WebExceptionStatus.NameResolutionFailure);

		public static readonly TimeSpan DefaultSyncDownloadInterval = TimeSpan.FromMinutes(5);
		public static readonly TimeSpan DefaultSyncUploadDelay = TimeSpan.FromSeconds(10);

		private static readonly Logger Log = LogManager.GetLogger(nameof(SyncManager));

		private readonly object m_lock;
		private SyncManagerState m_state;
		private readonly List<ISyncClient> m_clients;
		private readonly HashSet<ISyncClient> m_failedClients;
		private TimeSpan? m_syncDownloadInterval;
		private TimeSpan m_syncUploadDelay;
		private SyncRestrictions m_restrictions;
		private SyncMismatchBehavior? m_mismatchBehavior;
		private Thread m_thread;
		private OurWorkState m_workState;
		private ManualResetEvent m_threadCompleted;
		private TimeoutTimer m_syncSoonTimeoutTimer;
		private TimeoutTimer m_syncIntervalTimeoutTimer;
		private bool m_isStopped;
		private TimeSpan m_webExceptionRetryDelay;
		private Dictionary<ISyncClient, int> m_clientToNumberOfTriesWithWebConnectErrors;
		private int m_maxWebExceptionRetryCount;
		private int m_consecutiveSyncsWithWebException;
		private SyncSettings m_pendingSyncSettings;

		public SyncManager()
		{
			m_clients = new List<ISyncClient>();
			m_failedClients = new HashSet<ISyncClient>();
			m_lock = new object();
			m_syncDownloadInterval = DefaultSyncDownloadInterval;
			m_syncUploadDelay = DefaultSyncUploadDelay;
			m_webExceptionRetryDelay = DefaultWebConnectRetryDelay;
			m_maxWebExceptionRetryCount = DefaultWebExceptionRetryCount;
		}

		public event EventHandler<GenericEventArgs<SyncManagerState>> StateChanged;
		public event EventHandler<ClientExceptionHandledEventArgs> ClientExceptionHandled;
		public event EventHandler<ClientSuccessEventArgs> ClientSuccess;
		public event EventHandler<GenericEventArgs<Exception>> ExceptionHandled;

		public TimeSpan WebConnectRetryDelay
		{
			get { lock (m_lock) return m_webExceptionRetryDelay; }
			set { lock (m_lock) m_webExceptionRetryDelay = value; }
		}

		public int WebExceptionRetryCount
		{
			get { lock (m_lock) return m_maxWebExceptionRetryCount; }
			set { lock (m_lock) m_maxWebExceptionRetryCount = value; }
		}

		public TimeSpan? SyncDownloadInterval
		{
			get { lock (m_lock) return m_syncDownloadInterval; }
			set
			{
				lock (m_lock)
				{
					m_syncDownloadInterval = value;
					m_syncIntervalTimeoutTimer = (m_syncDownloadInterval != null) ? new TimeoutTimer(m_syncDownloadInterval.Value) : null;
					Monitor.Pulse(m_lock);
				}
			}
		}

		public TimeSpan SyncUploadDelay
		{
			get { lock (m_lock) return m_syncUploadDelay; }
			set { lock (m_lock) m_syncUploadDelay = value; }
		}

		public SyncRestrictions Restrictions
		{
			get { lock (m_lock) return m_restrictions; }
			set { lock (m_lock) m_restrictions = value; }
		}

		public SyncManagerState State { get { lock (m_lock) return m_state; } }

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Object is accurate in this context")]
		public ReadOnlyCollection<SyncClientState> SyncClientStates
		{
			get
			{
				lock (m_lock)
					return m_clients.Select(client => new SyncClientState(client.ShortName, m_failedClients.Contains(client))).ToReadOnlyCollection();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Reviewed. Suppression is OK here.")]
		public void AddClient(ISyncClient client)
		{
			Log.Info("Adding sync client: {0}", client.ShortName);

			lock (m_lock)
			{
				m_clients.Add(client);
				client.SyncUploadRequested += ClientOnSyncUploadRequested;
				client.SyncDownloadRequested += ClientOnSyncDownloadRequested;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Reviewed. Suppression is OK here.")]
		public void AddClient(SyncClient client)
		{
			AddClient(new SyncV2Client(client));
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Object is accurate in this context")]
		public void ResetFailedClients()
		{
			lock (m_lock)
				m_failedClients.Clear();
		}

		public void Start()
		{
			if (m_state != SyncManagerState.Inactive)
				throw new InvalidOperationException("Sync manager must be inactive before starting.");

			m_state = SyncManagerState.Idle;
			RaiseStateChanged();

			Log.Info("Starting sync manager thread.");
			m_workState = new OurWorkState();
			m_clientToNumberOfTriesWithWebConnectErrors = new Dictionary<ISyncClient, int>();
			m_threadCompleted = new ManualResetEvent(false);
			m_syncIntervalTimeoutTimer = (m_syncDownloadInterval != null) ? new TimeoutTimer(m_syncDownloadInterval.Value) : null;
			m_thread = new Thread(SyncManagerThread) { Name = GetType().Name };
			m_thread.Start();
		}

		public void SyncNow(SyncPurpose purpose)
		{
			SyncNow(purpose, null);
		}

		/// <param name="clientNames">Null or empty means all clients.</param>
		public void SyncNow(SyncPurpose purpose, IEnumerable<string> clientNames)
		{
			List<string> clientNamesList = (clientNames != null) ? clientNames.ToList() : null;
			if (clientNamesList != null && clientNamesList.Count == 0)
				return;

			var validatedClientNames = (clientNamesList != null) ? GetValidClientNames(clientNamesList) : null;
			if (validatedClientNames != null && validatedClientNames.Count == 0)
				return;

			SyncSoon(TimeSpan.Zero, SyncSettings.Create(purpose, validatedClientNames));
		}

		public async Task<bool> SyncNowAsync(SyncPurpose purpose, IEnumerable<string> clientNames, CancellationToken cancellationToken)
		{
			List<string> clientNamesList = clientNames?.ToList();
			if (clientNamesList != null && clientNamesList.Count == 0)
				return true;

			var validatedClientNames = (clientNamesList != null) ? GetValidClientNames(clientNamesList) : null;
			if (validatedClientNames != null && validatedClientNames.Count == 0)
				return false;

			var completionSource = SyncSoon(TimeSpan.Zero, SyncSettings.Create(purpose, validatedClientNames));
			if (completionSource != null)
			{
				// Cancel the task if the token is canceled.
				using (cancellationToken.Register(() => completionSource.TrySetCanceled()))
					return await completionSource.Task.ConfigureAwait(false);
			}

			return false;
		}

		public void Stop()
		{
			Log.Info("Stopping sync manager.");

			lock (m_lock)
			{
				m_isStopped = true;
				Monitor.Pulse(m_lock);
			}
		}

		public void DetectMismatchesOnNextSync(SyncMismatchBehavior mismatchBehavior)
		{
			lock (m_lock)
			{
				m_mismatchBehavior = mismatchBehavior;
				m_pendingSyncSettings = SyncSettings.Merge(m_pendingSyncSettings, SyncSettings.Create(SyncPurpose.Refresh), null);
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Wait for sync manager thread to be done before disposing mutex, etc.
					if (m_threadCompleted != null)
					{
						Log.Info("Dispose: Cancelling sync manager thread.");
						m_workState.Cancel();
						lock (m_lock)
							Monitor.Pulse(m_lock); // If waiting for work, wake up and recheck cancellation

						Log.Info("Dispose: Waiting for sync manager thread to terminate.");
						m_threadCompleted.WaitOne();
						DisposableUtility.Dispose(ref m_threadCompleted);
						m_workState.Dispose();
					}

					if (m_pendingSyncSettings != null)
					{
						m_pendingSyncSettings.Cancel();
						m_pendingSyncSettings = null;
					}

					lock (m_lock)
					{
						foreach (var client in m_clients)
						{
							client.SyncUploadRequested -= ClientOnSyncUploadRequested;
							client.SyncDownloadRequested -= ClientOnSyncDownloadRequested;
						}

						m_clients.Clear();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		private TaskCompletionSource<bool> SyncSoon(TimeSpan timeSpan, SyncSettings settings)
		{
			TaskCompletionSource<bool> completionSource = null;

			if (m_threadCompleted != null) // only sync when the manager is running
			{
				Log.Debug("SyncSoon: {0}", timeSpan);
				bool raiseStateChanged = false;
				lock (m_lock)
				{
					if (m_state == SyncManagerState.Idle || m_state == SyncManagerState.Error)
					{
						m_state = SyncManagerState.Pending;
						raiseStateChanged = true;
					}

					completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
					SetPendingSyncWithinLock(timeSpan, settings, completionSource);
					Monitor.Pulse(m_lock);
				}

				if (raiseStateChanged)
					RaiseStateChanged();
			}

			return completionSource;
		}

		/// <summary>
		/// Sets the values for pending sync. Only one pending sync will be done, so if multiple syncs are requested, the pending sync settings are merged.
		/// </summary>
		/// <param name="timeSpan">The amount of time that must pass before sync is ready to occur, provided other sync requests don't override it.</param>
		/// <param name="settings">The sync purpose and intended clients to sync.</param>
		/// <param name="completionSource">
		/// An optional TaskCompletionSource that will be given the result of the next sync.
		/// It will be given a boolean value of true if there were no client failures.
		/// Depending upon the circumstances, it may be canceled or faulted instead.
		/// </param>
		private void SetPendingSyncWithinLock(TimeSpan timeSpan, SyncSettings settings, TaskCompletionSource<bool> completionSource)
		{
			m_pendingSyncSettings = SyncSettings.Merge(m_pendingSyncSettings, settings, completionSource);

			// If there is no timer or the timeout hasn't occurred yet, reset timeout timer.
			if (m_syncSoonTimeoutTimer == null || !m_syncSoonTimeoutTimer.TimedOut)
				m_syncSoonTimeoutTimer = new TimeoutTimer(timeSpan);
		}

		private void ClientOnSyncUploadRequested(object sender, EventArgs e)
		{
			var client = ((ISyncClient) sender);
			var timeout = client.SyncUploadDelay ?? SyncUploadDelay;
			SyncSoon(timeout, SyncSettings.Create(SyncPurpose.Upload));
		}

		private void ClientOnSyncDownloadRequested(object sender, EventArgs e)
		{
			SyncNow(SyncPurpose.Download);
		}

		// ReSharper disable once FunctionComplexityOverflow // appease the resharper gods
		private void SyncManagerThread()
		{
			Log.Info("Sync manager thread started.");
			SyncSettings syncCompletionSource = null;
			SyncPurpose purpose;
			SyncMismatchBehavior? mismatchBehavior;
			bool atLeastOneClientFailed;
			List<ISyncClient> clients;
			bool retryDelayedSync;

			while (!m_workState.Canceled)
			{
				HashSet<string> clientNames;
				lock (m_lock)
				{
					// Wait until timers have both passed or sync is stopped or canceled.
					while (!m_isStopped && !m_workState.Canceled &&
						(m_syncSoonTimeoutTimer == null || !m_syncSoonTimeoutTimer.TimedOut) &&
						(m_syncIntervalTimeoutTimer == null || !m_syncIntervalTimeoutTimer.TimedOut))
					{
						int milliseconds = Math.Min(m_syncIntervalTimeoutTimer?.RemainingMilliseconds ?? int.MaxValue,
							m_syncSoonTimeoutTimer?.RemainingMilliseconds ?? int.MaxValue);
						Monitor.Wait(m_lock, milliseconds);
					}

					if (m_isStopped || m_workState.Canceled)
						break;

					m_syncSoonTimeoutTimer = null;
					m_state = SyncManagerState.Syncing;

					mismatchBehavior = m_mismatchBehavior;
					m_mismatchBehavior = null;

					// Getting close to download interval: add a download to the pending sync.
					if (m_syncIntervalTimeoutTimer != null && m_syncIntervalTimeoutTimer.RemainingMilliseconds < 1000)
					{
						// Reset the download timer, so it won't sync again until its timeout has passed again.
						m_syncIntervalTimeoutTimer = null;
						m_pendingSyncSettings = SyncSettings.Merge(m_pendingSyncSettings, SyncSettings.Create(SyncPurpose.Download), null);
					}

					// We only read the m_pendingSyncSettings within a lock, and we don't store a copy,
					// so it will stay the same object until the next assignment where it reads a merged copy of itself as input,
					// so we can set the variables outside the lock.
					purpose = m_pendingSyncSettings?.Purpose ?? default(SyncPurpose);
					clientNames = m_pendingSyncSettings?.ClientNames?.ToSet();
					syncCompletionSource = m_pendingSyncSettings;
					m_pendingSyncSettings = null;
				}

				RaiseStateChanged();

				atLeastOneClientFailed = false;

				if (clientNames == null)
					Log.Info("Requesting sync on all sync clients");
				else
					Log.Info("Requesting sync on sync clients: {0}", StringUtility.Join(clientNames, ", "));

				lock (m_lock)
				{
					clients = new List<ISyncClient>(m_clients.Where(x => clientNames?.Contains(x.ShortName) ?? true));
				}

				retryDelayedSync = false;
				foreach (var client in clients)
				{
					bool isFailedClient;
					lock (m_lock)
						isFailedClient = m_failedClients.Contains(client);

					if (isFailedClient)
					{
						Log.Warn("Not syncing client due to previous fatal error: {0}", client.ShortName);
						atLeastOneClientFailed = true;
						continue;
					}

					try
					{
						SyncResult result;

						// Sync client.
						var v3Client = client as Lorvinix.Sync.V3.SyncV3Client;
						var v2Client = client as SyncV2Client;
						if (v3Client != null)
						{
							result = v3Client.SyncAsync(purpose, m_restrictions, m_workState).GetAwaiter().GetResult();
						}
						else if (v2Client != null)
						{
							result = v2Client.Sync(purpose, m_restrictions, m_workState);
						}
						else
						{
							throw new InvalidOperationException(StringUtility.FormatInvariant("Unable to sync client {0}", client.ShortName));
						}

						if (result == SyncResult.Success)
						{
							ClientSuccess.Raise(this, new ClientSuccessEventArgs(client.ShortName, purpose.ShouldDownload()));
						}
						else
						{
							Log.Error("Sync client {0} error: {1} ({2})", client.ShortName, result, purpose);
							atLeastOneClientFailed = true;
						}

						// Detect mismatches.
						if (mismatchBehavior != null)
						{
							var behavior = mismatchBehavior.Value;
							using (Log.TimedInfo("Detecting mismatches: {0}", behavior))
							{
								bool mismatchesPresent = client.DetectMismatches(m_workState, behavior, new MismatchReporter(client));
								if (mismatchesPresent && behavior == SyncMismatchBehavior.Repair)
									SyncNow(SyncPurpose.Refresh);
							}
						}

						m_clientToNumberOfTriesWithWebConnectErrors.Remove(client); // reset
					}
					catch (Exception ex)
					{
						if (ex is OutOfMemoryException || ex is ThreadAbortException || ex is StackOverflowException)
							throw; // Don't catch these.

						// If we get a web exception, wait and try again later (eventually).
						// If we get a web service exception, web connection had an issue, and we're probably on a non-windows platform, wait and try again later (eventually).
						var webException = FindException<WebException>(ex);
						var webServiceException = FindException<WebServiceException>(ex);
						if (webException == null && webServiceException == null && !ShouldIgnoreException(ex))
						{
							lock (m_lock)
								m_failedClients.Add(client);

							atLeastOneClientFailed = true;
						}
						else if (ShouldRetrySyncForWebExceptions(webException, webServiceException, client))
						{
							retryDelayedSync = true;
						}
						else
						{
							atLeastOneClientFailed = true;
						}

						if (atLeastOneClientFailed)
							RaiseClientExceptionHandled(ex, client);
					}

					if (m_workState.Canceled)
						break;
				}

				// Report the success or failure if this was a queued sync
				// We don't want to report the status of syncs that failed because of connection problems,
				// because they might eventually succeed next time and give a false failure notification.
				if (!retryDelayedSync)
					syncCompletionSource?.SetResult(!atLeastOneClientFailed);

				if (clientNames == null)
					Log.Info("Finished requesting sync on all sync clients.");
				else
					Log.Info("Finished requesting sync on sync clients: {0}", StringUtility.Join(clientNames, ", "));

				if (m_workState.Canceled)
					break;

				lock (m_lock)
				{
					if (retryDelayedSync)
					{
						if ((m_pendingSyncSettings?.Purpose != SyncPurpose.Shutdown) &&
							purpose != SyncPurpose.Shutdown &&
							m_consecutiveSyncsWithWebException < m_maxWebExceptionRetryCount)
						{
							// Pass null since we don't want to report on the retried sync completion
							// An alternative would be to pass syncCompletionSource if it there is no pending sync; however that would add complexity
							// For now, let's only report when we actually have a result of this invokation, instead of trying to merge it with a later sync
							SetPendingSyncWithinLock(m_webExceptionRetryDelay, syncCompletionSource, null);
						}
						else
						{
							// No retry will follow, so report the failure now.
							syncCompletionSource?.SetResult(false);
						}

						atLeastOneClientFailed = true;
						m_consecutiveSyncsWithWebException++;
					}
					else if (!atLeastOneClientFailed)
					{
						// if none of the sync clients failed, reset the number of consecutive syncs with web exceptions.
						m_consecutiveSyncsWithWebException = 0;
					}

					// Check to see if a new sync has been requested
					m_state = (m_syncSoonTimeoutTimer != null) ? SyncManagerState.Pending :
						(atLeastOneClientFailed ? SyncManagerState.Error :  SyncManagerState.Idle);

					// The download timeout timer was already reset if we'll be downloading, so we don't reset it here.
					if (m_syncIntervalTimeoutTimer == null)
						m_syncIntervalTimeoutTimer = (m_syncDownloadInterval != null) ? new TimeoutTimer(m_syncDownloadInterval.Value) : null;
				}

				syncCompletionSource = null;

				RaiseStateChanged();
			}

			bool ShouldIgnoreException(Exception ex)
			{
				return ex is SyncClientException || ex is WebServiceException || ex is WebException;
			}

			syncCompletionSource?.Cancel();

			lock (m_lock)
				m_state = SyncManagerState.Stopped;
			RaiseStateChanged();

			m_threadCompleted.Set();
			Log.Info("Sync manager thread terminated.");
		}

		private bool ShouldRetrySyncForWebExceptions(WebException webException, WebServiceException webServiceException, ISyncClient client)
		{
			bool isRecoverableWebException = webException != null && WebExceptionStatusesToRetry.Contains(webException.Status);
			bool isRecoverableNonWindowsWebServiceException = webException == null && webServiceException != null && EnvironmentUtility.IsMacOS;
			if (isRecoverableWebException || isRecoverableNonWindowsWebServiceException)
			{
				int retryAttemptNumber = m_clientToNumberOfTriesWithWebConnectErrors.GetValueOrDefault(client) + 1;
				m_clientToNumberOfTriesWithWebConnectErrors[client] = retryAttemptNumber;

				if (retryAttemptNumber <= m_maxWebExceptionRetryCount)
				{
					Log.Info("Sync failed for {0} with connection error. Retry attempt number {1} will attempt to retry",
						client.ShortName, m_clientToNumberOfTriesWithWebConnectErrors[client], m_webExceptionRetryDelay);
					return true;
				}
			}

			return false;
		}

		private IReadOnlyList<string> GetValidClientNames(IEnumerable<string> clientNames)
		{
			HashSet<string> allClientNames;
			lock (m_lock)
				allClientNames = m_clients.Select(x => x.ShortName).ToSet();

			var validClientNames = new List<string>();
			var invalidClientNames = new List<string>();

			foreach (var clientName in clientNames)
			{
				if (allClientNames.Contains(clientName))
					validClientNames.Add(clientName);
				else
					invalidClientNames.Add(clientName);
			}

			if (invalidClientNames.Count != 0)
				Log.Error("Attempted to sync unknown clients: {0}", StringUtility.Join(invalidClientNames, ", "));

			return validClientNames;
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Object is accurate in this context")]
		private void RaiseStateChanged()
		{
			var state = m_state;
			Log.Debug("StateChanged: {0}", state);
			StateChanged.Raise(this, new GenericEventArgs<SyncManagerState>(state));
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Object is accurate in this context")]
		private void RaiseClientExceptionHandled(Exception e, ISyncClient client)
		{
			ApplicationUtility.LogException(e, "Exception while syncing client: " + client.ShortName);
			Log.Info("ClientExceptionHandled: {0}", e);
			ClientExceptionHandled.Raise(this, new ClientExceptionHandledEventArgs(client.ShortName, e));
			ExceptionHandled.Raise(this, e);
		}

		internal static T FindException<T>(Exception ex) where T : Exception
		{
			if(ex == null)
				return null;

			var exAsT = ex as T;
			if(exAsT != null)
				return exAsT;

			return FindException<T>(ex.InnerException);
		}

		private sealed class OurWorkState : IWorkState, IDisposable
		{
			public OurWorkState()
			{
				m_cancellationTokenSource = new CancellationTokenSource();
			}

			public void Cancel()
			{
				m_cancellationTokenSource.Cancel();
			}

			public bool Canceled
			{
				get { return m_cancellationTokenSource.IsCancellationRequested; }
			}

			public CancellationToken CancellationToken
			{
				get { return m_cancellationTokenSource.Token; }
			}

			public void Dispose()
			{
				m_cancellationTokenSource.Dispose();
			}

			private readonly CancellationTokenSource m_cancellationTokenSource;
		}

		private sealed class MismatchReporter : ISyncMismatchReporter
		{
			public MismatchReporter(ISyncClient client)
			{
				m_client = client;
				m_headers = new Stack<string>();
			}

			public IDisposable BeginScopedReporting(string item)
			{
				m_headers.Push(item);
				return Scope.Create(() => m_headers.Pop());
			}

			public void OnMismatch(string clientItem, string serverItem)
			{
				if (m_headers.Count > 0 && m_headers.Peek() != null)
				{
					WriteMessage("Extended mismatch found for item. (client: " + m_client.ShortName + ")" + Environment.NewLine + GetIndent() + m_headers.Pop());
					m_headers.Push(null);
				}

				if (clientItem == null)
				{
					WriteMessage("Mismatch: client item missing; see server item below. (client: " + m_client.ShortName + ")" + Environment.NewLine + GetIndent() + Truncate(serverItem));
				}
				else if (serverItem == null)
				{
					WriteMessage("Mismatch: server item missing; see client item below. (client: " + m_client.ShortName + ")" + Environment.NewLine + GetIndent() + Truncate(clientItem));
				}
				else
				{
					WriteMessage("Mismatch: client and server items don't match; see client and server items below (client: " + m_client.ShortName + ")" +
						Environment.NewLine + GetIndent() + Truncate(clientItem) + Environment.NewLine + GetIndent() + Truncate(serverItem));
				}
			}

			private void WriteMessage(string message)
			{
				string text = GetIndent() + message;
				ApplicationUtility.LogError(text);
				Log.Error(text);
			}

			private string GetIndent()
			{
				return new string(' ', m_headers.Count * 4);
			}

			private static string Truncate(string text)
			{
				const int maxLength = 10000;
				return (text.Length > maxLength) ? (text.Substring(0, maxLength) + "...") : text;
			}

			private readonly ISyncClient m_client;
			private readonly Stack<string> m_headers;
		}

		private sealed class SyncSettings
		{
			public static SyncSettings Create(SyncPurpose? purpose)
			{
				return new SyncSettings(purpose, null, null);
			}

			public static SyncSettings Create(SyncPurpose? purpose, IEnumerable<string> clientNames)
			{
				return new SyncSettings(purpose, clientNames, null);
			}

			/// <summary>
			/// Returns a new SyncSettings object derived from the two arguments. Does not modify the inputs.
			/// </summary>
			/// <param name="left">A SyncSettings object, or null. If non-null and right is also non-null, this will only
			/// contribute its completion sources to the merged object, and not its settings.</param>
			/// <param name="right">A SyncSettings object, or null.</param>
			/// <param name="completionSource">An optional TaskCompletionSource that will be given a value when the next sync is done.</param>
			public static SyncSettings Merge(SyncSettings left, SyncSettings right, TaskCompletionSource<bool> completionSource)
			{
				if ((left == null) && (right == null))
				{
					completionSource?.SetResult(true);
					return null;
				}

				if ((left == null) || (right == null))
				{
					var nonNull = left ?? right;
					IEnumerable<TaskCompletionSource<bool>> sources = nonNull.m_completionSources;
					if (completionSource != null)
						sources = sources.Append(completionSource);
					return new SyncSettings(nonNull.Purpose, nonNull.ClientNames, sources.NullIfEmpty());
				}

				var purpose = right.Purpose ?? left.Purpose;
				if (left.Purpose != null && right.Purpose != null)
					purpose = left.Purpose.Value.Merge(right.Purpose.Value);

				IEnumerable<string> clientNames;
				if (left.ClientNames != null && right.ClientNames != null)
					clientNames = left.ClientNames.Concat(right.ClientNames).Distinct();
				else
					clientNames = null;

				var completionSources = left.m_completionSources.Concat(right.m_completionSources);
				if (completionSource != null)
					completionSources = completionSources.Append(completionSource);

				return new SyncSettings(purpose, clientNames, completionSources);
			}

			public SyncPurpose? Purpose { get; }
			public IReadOnlyList<string> ClientNames { get; }

			public void Cancel()
			{
				foreach (var source in m_completionSources)
					source.TrySetCanceled();
			}

			public void SetResult(bool result)
			{
				foreach (var source in m_completionSources)
					source.TrySetResult(result);
			}

			private SyncSettings(SyncPurpose? purpose, IEnumerable<string> clientNames, IEnumerable<TaskCompletionSource<bool>> completionSources)
			{
				Purpose = purpose;
				ClientNames = clientNames?.ToList();
				m_completionSources = completionSources?.ToList() ?? new List<TaskCompletionSource<bool>>();
			}

			private readonly IReadOnlyList<TaskCompletionSource<bool>> m_completionSources;
		}
	}
}
