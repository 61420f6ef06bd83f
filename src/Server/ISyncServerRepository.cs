/*
 * Server sync entry point that exposes its id and name, takes submitted items from identified
 * clients, and returns the latest items after the given milestones.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Transactions;

namespace Lorvinix.Sync.Server
{
	public interface ISyncServerRepository
	{
		string ServerId { get; }
		string ServerName { get; }
		SyncSubmitResult<SyncItem> SubmitItems(SyncClientIds clientIds, IEnumerable<SyncItem> items, SyncSubmitItemsSettings settings);
		SyncLatestItemsResult<SyncItem> GetLatestItems(SyncClientIds clientIds, SyncMilestones milestones, SyncLatestItemsSettings settings);
	}
}
