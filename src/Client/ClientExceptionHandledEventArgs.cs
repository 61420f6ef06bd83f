/*
 * Carries the name of a client together with the exception it raised, as read-only data for event
 * handlers.
 */
using System;

namespace Lorvinix.Sync.Client
{
	public class ClientExceptionHandledEventArgs : EventArgs
	{
		public ClientExceptionHandledEventArgs(string clientName, Exception exception)
		{
			ClientName = clientName;
			Exception = exception;
		}

		public string ClientName { get; }

		public Exception Exception { get; }
	}
}
