/*
 * Placeholder item of an unrecognized kind; it adds no data to SyncItem, and validation accepts
 * anything.
 */
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
	public sealed class FutureSyncItem : SyncItem
	{
		public FutureSyncItem()
		{
		}

		public FutureSyncItem Clone()
		{
			return (FutureSyncItem)CloneCore();
		}

		/// <summary>
		/// Only the type is compared, never the content.
		/// </summary>
		protected override bool IsEquivalentToCore(SyncItem other)
		{
			return other is FutureSyncItem;
		}

		protected override SyncItem CloneCore()
		{
			return new FutureSyncItem(this);
		}

		protected override void ValidateCore()
		{

		}

		private FutureSyncItem(FutureSyncItem info)
			: base(info)
		{
		}
	}
}
