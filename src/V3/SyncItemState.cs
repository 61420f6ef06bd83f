namespace Lorvinix.Sync.V3
{
	/// <summary>
	/// Tracks each sync item through a series of steps that ensure the integrity of the data
	/// even when the sync is interrupted.
	/// </summary>
	public enum SyncItemState
	{
		/// <summary>
		/// The item was not found during a sync operation.
		/// </summary>
		None,

		/// <summary>
		/// The item has been modified since the last time it was synced.
		/// </summary>
		Modified,

		/// <summary>
		/// The item is in the process of being uploaded. If the item is still in this state 
		/// when a client restarts, the item should be reverted to the Modified state.
		/// </summary>
		Submitting,

		/// <summary>
		/// An item has been submitted to the server, but this response has not been recorded 
		/// by the client. If the item is still in this state when a client restarts, the item 
		/// should be reverted to the SubmitError state to prevent it from being resubmitted 
		/// with a conflicting revision number.
		/// </summary>
		Submitted,

		/// <summary>
		/// The item has been successfully submitted to the server. This item matches the 
		/// current state of the client.
		/// </summary>
		Synced,

		/// <summary>
		/// Something went wrong during submit. This is a valid state that will cause 
		/// an item to be resubmitted during the SyncPurpose.RetryErrors operation.
		/// </summary>
		SubmitError,

		/// <summary>
		/// An item with an error downloading.
		/// </summary>
		DownloadError
	}
}
