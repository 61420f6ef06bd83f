namespace Lorvinix.Sync.Patch
{
	public interface IPatchableSyncItem
	{
		/// <summary>
		/// Returns true if the item is a patch.
		/// </summary>
		bool IsPatch();

		/// <summary>
		/// For clients: If this item is a patch, returns the revision number this patch modifies. Otherwise null. 
		/// For the server: If the item is not a patch, return the revision number. If client and server revisions are 
		/// mixed, return the smaller number.
		/// </summary>
		long? GetPatchedRevisionNumber();

		/// <summary>
		/// Apply this patch to a revision of the item it modifies.
		/// </summary>
		SyncItem ApplyPatchTo(SyncItem item);

		/// <summary>
		/// Return true if this item can be replaced by a patch.
		/// </summary>
		bool ShouldCreatePatch();

		/// <summary>
		/// Create a patch given another revision.
		/// </summary>
		SyncItem CreatePatchFrom(SyncItem item);
	}
}
