/*
 * Carries a client name and a flag telling whether a download took place, as read-only event data.
 */
using System;

namespace Lorvinix.Sync.Client
{
	public class ClientSuccessEventArgs : EventArgs
	{
		public ClientSuccessEventArgs(string clientName, bool didDownload)
		{
			ClientName = clientName;
			DidDownload = didDownload;
		}

		public string ClientName { get; }

		public bool DidDownload { get; }
	}
}
