/*
 * Adapts a SyncServer to ISyncService by calling it directly in the same process. Connect copies
 * the server's id, and each submit or fetch sends that id with the current ClientId and UserId.
 * Before Connect and after Disconnect, requests carry a null ServerId.
 */
using System.Collections.Generic;
using Libronix.Utility.Threading;
using Lorvinix.Sync.Server;

namespace Lorvinix.Sync.Client.InMemory
{
    public class InMemorySyncService : ISyncService
    {
        readonly SyncServer m_server;
        string m_serverId;

        public InMemorySyncService(SyncServer server)
        {
            m_server = server;
        }

        public string ClientId { get; set; }

        public string UserId { get; set; }

        public string ServerId => m_serverId;

        public void Connect(IWorkState state)
        {
            m_serverId = m_server.ServerId;
        }

        public SyncSubmitResult<SyncItem> SubmitItems(IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings, IWorkState state)
        {
            return m_server.SubmitItems(CreateSyncClientIds(), items, settings);
        }

        public SyncLatestItemsResult<SyncItem> GetLatestItems(
            SyncMilestones milestones, SyncLatestItemsSettings settings, IWorkState state)
        {
            // Null settings are replaced with defaults before reaching the server.
            settings = settings ?? new SyncLatestItemsSettings();
            return m_server.GetLatestItems(CreateSyncClientIds(), milestones, settings);
        }

        public void Disconnect(IWorkState state)
        {
            m_serverId = null;
        }

        /// <summary>
        /// Built fresh on each call, so changes to ClientId or UserId apply to the next request.
        /// </summary>
        private SyncClientIds CreateSyncClientIds() => new SyncClientIds
        {
            ServerId = m_serverId,
            ClientId = ClientId,
            UserId = UserId
        };
    }
}
