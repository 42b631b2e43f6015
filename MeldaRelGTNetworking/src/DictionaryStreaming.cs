using System;

namespace MeldaRel.Utilities
{
	/// <summary>
	/// A value stored in a SharedDictionary that talks to its copies on the other stations.
	/// </summary>
	public interface IDictionaryStreamingDestination
	{
		void ReceiveMessage( object msg, Guid src );

		/// <summary>
		/// Gives the value its source while it is stored in an opened dictionary, and null once
		/// it is replaced, removed or the dictionary closes.
		/// </summary>
		void SetSource( IDictionaryStreamingSource sd );
	}

	/// <summary>
	/// The dictionary's side of one key: carries messages between the copies of its value.
	/// </summary>
	public interface IDictionaryStreamingSource
	{
		/// <summary>
		/// Sends to the copy on one station.
		/// </summary>
		void SendMessage( object msg, Guid dest );

		/// <summary>
		/// Sends to the other end: from a client to the server, from the server to every client.
		/// </summary>
		void SendMessage( object msg );

		/// <summary>
		/// Runs the notification once the current call into the value has returned, in order.
		/// </summary>
		void QueueNotification( IDictionaryStreamingNotification notification );

		bool IsServer { get; }
	}

	public interface IDictionaryStreamingNotification
	{
		void Invoke();
	}
}
