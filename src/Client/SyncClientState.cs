/*
 * Immutable named status of the sync client, fixed at construction, whose Failed flag tells an
 * error state apart from a normal one.
 */
namespace Lorvinix.Sync.Client {
	public sealed class SyncClientState {
		public SyncClientState(string name, bool failed) {
			m_name = name;
			m_failed = failed;
		}

		readonly string m_name;
		readonly bool m_failed;
		
		public string Name { get { return m_name; } }

		/// <summary>
		/// Whether this is an error state
		/// </summary>
		public bool Failed { get { return m_failed; } }
	}
}
