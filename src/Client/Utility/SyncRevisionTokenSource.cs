/*
 * Hands out one shared token per item and revision, so every holder of a token sees revision
 * changes applied to it later. GetToken reuses the cached token only while its revision still
 * matches, and otherwise replaces it. UpdateTokens changes the revisions of cached tokens in
 * place. ResetTokens drops entries, so the next request creates a new token. One lock guards the
 * dictionary.
 */
using System.Collections.Generic;

namespace Lorvinix.Sync.Client.Utility
{
	public sealed class SyncRevisionToken
	{
		public string ItemId => m_itemId;
		public long? RevisionNumber => m_revisionNumber;

		internal SyncRevisionToken(string itemId, long? revisionNumber)
		{
			m_itemId = itemId;
			m_revisionNumber = revisionNumber;
		}

		internal void SetRevisionNumber(long? revisionNumber)
		{
			m_revisionNumber = revisionNumber;
		}

		private readonly string m_itemId;
		private long? m_revisionNumber;
	}

	public sealed class SyncRevisionTokenSource
	{
		public SyncRevisionTokenSource()
		{
			m_tokens = new Dictionary<string, SyncRevisionToken>();
			m_lock = new object();
		}

		public SyncRevisionToken GetToken(string itemId, long? revisionNumber)
		{
			lock (m_lock)
			{
				SyncRevisionToken token;
				if (!m_tokens.TryGetValue(itemId, out token) || token.RevisionNumber != revisionNumber)
					m_tokens[itemId] = token = new SyncRevisionToken(itemId, revisionNumber);
				return token;
			}
		}

		public void UpdateTokens(IEnumerable<SyncItemIdAndRevisionNumber> itemIdAndRevisionNumbers)
		{
			lock (m_lock)
			{
				foreach (var itemIdAndRevisionNumber in itemIdAndRevisionNumbers)
				{
					SyncRevisionToken token;
					// Ids with no cached token are skipped, not added.
					if (m_tokens.TryGetValue(itemIdAndRevisionNumber.ItemId, out token))
						token.SetRevisionNumber(itemIdAndRevisionNumber.RevisionNumber);
				}
			}
		}

		public void ResetTokens(IEnumerable<string> itemIds)
		{
			lock (m_lock)
			{
				foreach (var itemId in itemIds)
					m_tokens.Remove(itemId);
			}
		}

		private readonly Dictionary<string, SyncRevisionToken> m_tokens;
		private readonly object m_lock;
	}
}
