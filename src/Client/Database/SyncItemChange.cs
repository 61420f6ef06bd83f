/*
 * Holds one change to a sync item as an immutable value: the item id, the kind of change and an
 * optional untyped hint, all set once by the constructor.
 */
namespace Lorvinix.Sync.Client.Database
{
	public sealed class SyncItemChange
	{
		private readonly string m_itemId;
		private readonly SyncItemChangeKind m_kind;
		private readonly object m_hint;

		/// <summary>
		/// Chains to the full constructor with a null hint.
		/// </summary>
		public SyncItemChange(
			string itemId,
			SyncItemChangeKind kind)
			: this(itemId, kind, null)
		{
		}

		public SyncItemChange(
			string itemId,
			SyncItemChangeKind kind,
			object hint)
		{
			m_itemId = itemId;
			m_kind = kind;
			m_hint = hint;
		}

		public string ItemId
		{
			get { return m_itemId; }
		}

		public SyncItemChangeKind Kind
		{
			get { return m_kind; }
		}

		public object Hint
		{
			get { return m_hint; }
		}
	}
}
