namespace Lorvinix.Sync.Client.Database
{
	/// <summary>
	/// Ways a sync item can change between syncs
	/// </summary>
	/// <remarks>
	/// The "kind" of change in combination with the "last known sync item state" is used 
	/// to integrate the change without another round-trip to the server.
	/// </remarks>
	public enum SyncItemChangeKind
	{
		/// <summary>
		/// The item was added and should be uploaded to the server.
		/// </summary>
		Add,

		/// <summary>
		/// The item was updated since the last sync.  It may never have synced.
		/// </summary>
		Update,

		/// <summary>
		/// The item was deleted and should be submitted to the server.
		/// </summary>
		Delete,
	}
}
