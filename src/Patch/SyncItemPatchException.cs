namespace Lorvinix.Sync.Patch
{
	/// <summary>
	/// Thrown when an exception occurs applying a patch to a <see cref="SyncItem" />.
	/// </summary>
	public class SyncItemPatchException : JsonPatchException
	{
		/// <summary>
		/// Creates a new instance of the <see cref="SyncItemPatchException" />.
		/// </summary>
		/// <param name="message">The exception message.</param>
		/// <param name="originalSyncItem">The <see cref="SyncItem" /> that the patch was applied to.</param>
		/// <param name="patchableSyncItem">The <see cref="SyncItem" /> that attempted to apply the patch.</param>
		public SyncItemPatchException(string message, SyncItem originalSyncItem, IPatchableSyncItem patchableSyncItem)
			: base(message)
		{
			OriginalSyncItem = originalSyncItem;
			PatchableSyncItem = patchableSyncItem;
		}

		/// <summary>
		/// The <see cref="SyncItem" /> that the patch was applied to.
		/// </summary>
		public SyncItem OriginalSyncItem { get; private set; }

		/// <summary>
		/// The <see cref="SyncItem" /> that attempted to apply the patch.
		/// </summary>
		public IPatchableSyncItem PatchableSyncItem { get; private set; }
	}
}
