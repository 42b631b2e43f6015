using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace MeldaRel.GTNetworking
{
	public enum ConnectionStatus
	{
		Opening,
		Opened,
		Closing,
		Closed,
		Retrying
	}

	/// <summary>
	/// Client and Server are the roles of a link; ClientServer is the mode a SharedDictionary
	/// reports while its link holds either of them.
	/// </summary>
	public enum ConnectionType
	{
		None,
		Client,
		Server,
		ClientServer
	}

	/// <summary>
	/// A link to other stations, identified by a URL; subconnections are the ids of the stations
	/// reached through it.
	/// </summary>
	public abstract class Connection
	{
		private string url;
		private Guid id;
		private ConnectionStatus status;
		private ConnectionType connectionType;
		private object syncRoot;
		private GuidCollection subconnections;

		protected Connection( string url, Guid id )
		{
			this.url = url;
			this.id = id;
			this.status = ConnectionStatus.Closed;
			this.connectionType = ConnectionType.None;
			this.syncRoot = new object();
			this.subconnections = new GuidCollection();
		}

		public string Url { get { return this.url; } }

		public Guid Id { get { return this.id; } }

		public ConnectionStatus Status { get { return this.status; } }

		public ConnectionType ConnectionType { get { return this.connectionType; } }

		public object SyncRoot { get { return this.syncRoot; } }

		protected GuidCollection InnerSubconnectionList { get { return this.subconnections; } }

		protected void SetUrl( string url ) { this.url = url; }

		protected void SetId( Guid id ) { this.id = id; }

		protected void SetStatus( ConnectionStatus status ) { this.status = status; }

		protected void SetConnectionType( ConnectionType connectionType ) { this.connectionType = connectionType; }

		public event EventHandler Opened;
		public event EventHandler<DisconnectedEventArgs> Closed;
		public event EventHandler<ConnectionReceivedEventArgs> Received;
		public event EventHandler<SubconnectionEventArgs> Connected;
		public event EventHandler<SubconnectionEventArgs> Disconnected;

		protected virtual void OnOpened( EventArgs e )
		{
			if ( null != this.Opened ) this.Opened( this, e );
		}

		protected virtual void OnClosed( DisconnectedEventArgs e )
		{
			if ( null != this.Closed ) this.Closed( this, e );
		}

		protected virtual void OnReceived( ConnectionReceivedEventArgs e )
		{
			if ( null != this.Received ) this.Received( this, e );
		}

		protected virtual void OnConnected( SubconnectionEventArgs e )
		{
			lock ( this.subconnections.SyncRoot )
			{
				this.subconnections.Add( e.Subconnection, true );
			}
			if ( null != this.Connected ) this.Connected( this, e );
		}

		protected virtual void OnDisconnected( SubconnectionEventArgs e )
		{
			lock ( this.subconnections.SyncRoot )
			{
				this.subconnections.Remove( e.Subconnection, true );
			}
			if ( null != this.Disconnected ) this.Disconnected( this, e );
		}

		public abstract void Open( bool wait );

		public abstract void Close( bool wait );

		public abstract WaitHandle StatusWaitHandle { get; }

		public abstract void Connect( Guid subconnection );

		public abstract void Disconnect( Guid subconnection );

		public abstract void Send( byte[] buffer, int index, int count, bool encrypted, GuidCollection exclusions, GuidCollection inclusions );

		/// <summary>
		/// This machine, as named by "localhost" in a URL.
		/// </summary>
		public static IPAddress LocalHost { get { return IPAddress.Loopback; } }

		/// <summary>
		/// A hash that every process computes alike (String.GetHashCode may differ between
		/// runtimes), since both ends derive the named port and the password answer from it.
		/// </summary>
		public static int HashString( string s )
		{
			int hash = 17;
			foreach ( char c in s )
			{
				hash = unchecked( hash * 31 + c );
			}
			return hash;
		}

		/// <summary>
		/// Fills buffer with bytes that depend on the seed alone.
		/// </summary>
		public static void GetRandomBytes( int seed, byte[] buffer )
		{
			new Random( seed ).NextBytes( buffer );
		}

		/// <summary>
		/// Waits for the handle, keeping the Windows Forms message loop of this thread running.
		/// </summary>
		public static void WaitWithMessageLoop( WaitHandle handle )
		{
			while ( ! handle.WaitOne( 50, false ) )
			{
				if ( Application.MessageLoop ) Application.DoEvents();
			}
		}
	}
}
