using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.Json.Web;
using Lorvinix.Sync.V3.Responses;

namespace Lorvinix.Sync.V3
{
	/// <summary>
	/// Contains functionality common to all document clients. A "document" is a single item,
	/// such as a collection, with an item-specific <see cref="SyncId"/>.
	/// </summary>
	public abstract class DocumentClient : JsonWebServiceClientBase
	{
		/// <summary>
		/// Initializes the document client.
		/// </summary>
		/// <param name="baseUri">The base URI of the web service.</param>
		/// <param name="settings">Settings for configuring the document client.</param>
		protected DocumentClient(Uri baseUri, JsonWebServiceClientSettings settings)
			: base(baseUri, settings)
		{
		}

		/// <summary>
		/// Returns the server ID asynchronously.
		/// </summary>
		public Task<ServerIdResponse> GetServerIdAsync()
		{
			return GetServerIdAsyncCore();
		}

		/// <summary>
		/// Asynchronously returns a sync item by ID. The sync item
		/// may be a valid sync item or an invalid sync item depending on validation results.
		/// </summary>
		/// <param name="syncId">The item-specific sync ID of the sync item.</param>
		public Task<SyncItemResponse> GetSyncItemAsync(string syncId)
		{
			if (syncId == null)
				throw new ArgumentNullException(nameof(syncId));

			if (StringUtility.IsNullOrWhiteSpace(syncId))
				throw new ArgumentException($"{nameof(syncId)} must not be empty or whitespace.");

			return GetSyncItemAsyncCore(syncId);
		}

		/// <summary>
		/// Asynchronously returns a batch of sync items by ID.
		/// Each sync item may be a valid sync item or an invalid sync item depending on validation results.
		/// </summary>
		/// <param name="syncIds">The item-specific sync IDs of the sync items to get.</param>
		/// <remarks>
		/// The number of sync items must not exceed <see cref="MaxSyncItemBatchSize"/>.
		/// </remarks>
		/// <exception cref="ArgumentException">The sync item batch size exceeds
		/// <see cref="MaxSyncItemBatchSize"/>.</exception>
		public Task<ReadOnlyCollection<SyncItemResponse>> GetSyncItemBatchAsync(IEnumerable<string> syncIds)
		{
			if (syncIds == null)
				throw new ArgumentNullException(nameof(syncIds));

			var syncIdCollection = syncIds.ToReadOnlyCollection();

			if (syncIdCollection.Count > MaxSyncItemBatchSize)
				throw new ArgumentException(StringUtility.FormatInvariant("Sync item batch size must not exceed {0}.", MaxSyncItemBatchSize));

			if (syncIdCollection.Any(x => StringUtility.IsNullOrWhiteSpace(x)))
				throw new ArgumentException("Sync ID must not be null, empty, or whitespace.");

			return GetSyncItemBatchAsyncCore(syncIdCollection);
		}

		/// <summary>
		/// Returns the maximum number of sync items in a call to <see cref="GetSyncItemBatchAsync"/>.
		/// Attempting to fetch more than this many sync items will result in an <see cref="ArgumentException"/>.
		/// </summary>
		public int MaxSyncItemBatchSize => MaxSyncItemBatchSizeCore;

		/// <summary>
		/// Asynchronously returns items newer than the milestone.
		/// </summary>
		/// <param name="serverId">The server ID.</param>
		/// <param name="clientId">The client's private ID.</param>
		/// <param name="milestone">The value of a previous <see cref="LatestItems.NextMilestone"/> from
		/// <see cref="GetLatestItemsAsync"/>.</param>
		public Task<LatestItemsResponse> GetLatestItemsAsync(string serverId, string clientId, string milestone)
		{
			if (serverId == null)
				throw new ArgumentNullException(nameof(serverId));

			if (StringUtility.IsNullOrWhiteSpace(serverId))
				throw new ArgumentException($"{nameof(serverId)} must not be empty or whitespace.");

			if (clientId == null)
				throw new ArgumentNullException(nameof(clientId));

			if (StringUtility.IsNullOrWhiteSpace(clientId))
				throw new ArgumentException($"{nameof(clientId)} must not be empty or whitespace.");

			return GetLatestItemsAsyncCore(serverId, clientId, milestone);
		}

		/// <summary>
		/// Asynchronously submits items.
		/// Returns information about the submission.
		/// </summary>
		/// <param name="serverId">The server ID.</param>
		/// <param name="clientId">The client's private ID.</param>
		/// <param name="items">The items to update in the server.</param>
		public Task<UploadItemsResponse> SubmitItemsAsync(string serverId, string clientId, IEnumerable<SyncItem> items)
		{
			if (serverId == null)
				throw new ArgumentNullException(nameof(serverId));

			if (StringUtility.IsNullOrWhiteSpace(serverId))
				throw new ArgumentException($"{nameof(serverId)} must not be empty or whitespace.");

			if (clientId == null)
				throw new ArgumentNullException(nameof(clientId));

			if (StringUtility.IsNullOrWhiteSpace(clientId))
				throw new ArgumentException($"{nameof(clientId)} must not be empty or whitespace.");

			if (items == null)
				throw new ArgumentNullException(nameof(items));

			return SubmitItemsAsyncCore(serverId, clientId, items);
		}

		/// <summary>
		/// When overridden, asynchronously returns the server ID.
		/// </summary>
		protected abstract Task<ServerIdResponse> GetServerIdAsyncCore();

		/// <summary>
		/// When overridden, asynchronously returns a sync item.
		/// </summary>
		protected abstract Task<SyncItemResponse> GetSyncItemAsyncCore(string syncId);

		/// <summary>
		/// When overridden, asynchronously returns a batch of sync items.
		/// </summary>
		/// <remarks>
		/// The default implementation fetches each sync item asynchronously and sequentially. Override
		/// this for a more optimal implementation.
		/// </remarks>
		protected virtual async Task<ReadOnlyCollection<SyncItemResponse>> GetSyncItemBatchAsyncCore(IEnumerable<string> syncIds)
		{
			var syncIdCollection = syncIds.ToReadOnlyCollection();
			var responses = new List<SyncItemResponse>(syncIdCollection.Count);

			// Don't do this in parallel
			foreach (var syncId in syncIdCollection)
			{
				responses.Add(await GetSyncItemAsyncCore(syncId).ConfigureAwait(false));
			}

			return responses.AsReadOnly();
		}

		/// <summary>
		/// When overridden, returns the maximum number of sync items in a call to <see
		/// cref="GetSyncItemBatchAsyncCore"/>. The default implementation returns 1.
		/// </summary>
		protected virtual int MaxSyncItemBatchSizeCore => 1;

		/// <summary>
		/// When overridden, asynchronously gets items newer than the milestone.
		/// </summary>
		protected abstract Task<LatestItemsResponse> GetLatestItemsAsyncCore(string serverId, string clientId,
			string milestone);

		/// <summary>
		/// When overridden, asynchronously submits items.
		/// </summary>
		protected abstract Task<UploadItemsResponse> SubmitItemsAsyncCore(string serverId, string clientId,
			IEnumerable<SyncItem> items);

		public sealed class ServerIdResponse : DocumentResponse
		{
			public ServerIdInfo OK { get; set; }
		}

		public sealed class SyncItemResponse : DocumentResponse
		{
			public SyncItem OK { get; set; }
		}

		public sealed class LatestItemsResponse : DocumentResponse
		{
			public Responses.LatestItems OK { get; set; }
		}

		public sealed class UploadItemsResponse : DocumentResponse
		{
			public UploadInfo Accepted { get; set; }
			public bool RequestEntityTooLarge { get; set; }
		}

		public abstract class DocumentResponse : LorvinixAuthenticationWebServiceResponse
		{
			public BadRequestResponse BadRequestResponse { get; set; }
			public bool NotFound { get; set; }
			public NotAcceptableResponse NotAcceptableResponse { get; set; }
			public UnavailableResponse UnavailableResponse { get; set; }
		}
	}
}
