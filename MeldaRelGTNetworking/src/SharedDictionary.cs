using System;
using System.Collections;
using System.Text;
using System.Threading;
using MeldaRel.Utilities;

namespace MeldaRel.GTNetworking
{
	/// <summary>
	/// A dictionary of path to value shared between stations through a TcpConnection. The first
	/// station at a local URL is the server and the next ones its clients. A set is seen at once
	/// here and reaches every other station through the server; a station that joins gets the
	/// entries already there. Values cross the link serialized.
	/// </summary>
	public class SharedDictionary
	{
		private const int SET = 0;
		private const int REMOVE = 1;
		private const int STREAM = 2;
		private const int SYNCED = 3;

		private Hashtable entries = new Hashtable();
		private ArrayList subscriptions = new ArrayList();
		private ArrayList notifications = new ArrayList();
		private object receiving = new object();
		private ComAwareBinaryFormatter fmt = new ComAwareBinaryFormatter();
		private Guid id = Guid.NewGuid();
		private string url;
		private Connection connection;
		private ManualResetEvent synced = new ManualResetEvent( false );

		// How deep this thread is in calls into stored values; notifications wait for zero.
		[ThreadStatic]
		private static int delivering;

		public event EventHandler Opened;

		/// <summary>
		/// Raised with the link's DisconnectedEventArgs, whose Retry a handler may set.
		/// </summary>
		public event EventHandler Closed;

		public string Url
		{
			get { return this.url; }
			set { this.url = value; }
		}

		public ConnectionStatus Status
		{
			get { return ( null == this.connection ) ? ConnectionStatus.Closed : this.connection.Status; }
		}

		public ConnectionType ConnectionType
		{
			get
			{
				Connection c = this.connection;
				if ( null != c && ( ConnectionType.Client == c.ConnectionType || ConnectionType.Server == c.ConnectionType ) )
					return ConnectionType.ClientServer;
				return ConnectionType.None;
			}
		}

		/// <summary>
		/// Opens the link at Url and returns once it is opened, with a client holding the
		/// server's entries, or has failed.
		/// </summary>
		public void Open()
		{
			this.Close();
			this.synced.Reset();
			this.connection = TcpConnection.CreateInstance( this.url, this.id );
			this.connection.Opened += new EventHandler( this.connection_Opened );
			this.connection.Closed += new EventHandler<DisconnectedEventArgs>( this.connection_Closed );
			this.connection.Received += new EventHandler<ConnectionReceivedEventArgs>( this.connection_Received );
			this.connection.Connected += new EventHandler<SubconnectionEventArgs>( this.connection_Connected );
			this.connection.Open( true );
			if ( ConnectionType.Client == this.connection.ConnectionType ) Connection.WaitWithMessageLoop( this.synced );
		}

		public void Close()
		{
			if ( null != this.connection ) this.connection.Close( true );
		}

		public object this[ string path ]
		{
			get
			{
				lock ( this.entries.SyncRoot ) return this.entries[ path ];
			}
			set
			{
				// Sent before it is stored, so that what the value sends once it has a source
				// reaches the other end after the value itself.
				this.Send( SET, path, value, null, null );
				this.Store( path, value, false );
			}
		}

		public bool Contains( string path )
		{
			lock ( this.entries.SyncRoot ) return this.entries.ContainsKey( path );
		}

		public void Remove( string path )
		{
			this.Send( REMOVE, path, null, null, null );
			this.Store( path, null, true );
		}

		private void Send( int kind, string path, object value, GuidCollection exclusions, GuidCollection inclusions )
		{
			Connection c = this.connection;
			if ( null == c || ConnectionStatus.Opened != c.Status ) return;
			byte[] buf = this.fmt.Serialize( new object[] { kind, path, ( null == value ) ? null : new SerializedObject( this.fmt, value ) } );
			c.Send( buf, 0, buf.Length, true, exclusions, inclusions );
		}

		private void Store( string path, object value, bool remove )
		{
			bool existed;
			object previous;
			lock ( this.entries.SyncRoot )
			{
				existed = this.entries.ContainsKey( path );
				previous = this.entries[ path ];
				if ( remove ) this.entries.Remove( path );
				else this.entries[ path ] = value;
			}
			if ( remove && ! existed ) return;
			if ( previous != value )
			{
				this.SetSource( previous, null );
				// Until a client is synced, Synced hands the sources out.
				if ( ConnectionStatus.Opened == this.Status && this.synced.WaitOne( 0 ) ) this.SetSource( value, path );
			}
			this.Notify( new SubscriptionEventArgs( path, value, previous,
				remove ? SubscriptionNotification.Remove : existed ? SubscriptionNotification.Change : SubscriptionNotification.Add ) );
		}

		private void Notify( SubscriptionEventArgs e )
		{
			Subscription[] subs;
			lock ( this.subscriptions.SyncRoot )
			{
				subs = (Subscription[]) this.subscriptions.ToArray( typeof( Subscription ) );
			}
			foreach ( Subscription s in subs )
			{
				if ( s.Matches( e.Path ) ) s.OnNotified( e );
			}
		}

		internal void Subscribe( Subscription s )
		{
			lock ( this.subscriptions.SyncRoot ) this.subscriptions.Add( s );
			foreach ( DictionaryEntry entry in this.Entries() )
			{
				if ( s.Matches( (string) entry.Key ) )
					s.OnNotified( new SubscriptionEventArgs( (string) entry.Key, entry.Value, null, SubscriptionNotification.Add ) );
			}
		}

		internal void Unsubscribe( Subscription s )
		{
			lock ( this.subscriptions.SyncRoot ) this.subscriptions.Remove( s );
		}

		private DictionaryEntry[] Entries()
		{
			lock ( this.entries.SyncRoot )
			{
				DictionaryEntry[] held = new DictionaryEntry[ this.entries.Count ];
				this.entries.CopyTo( held, 0 );
				return held;
			}
		}

		private void SetSource( object value, string path )
		{
			IDictionaryStreamingDestination d = value as IDictionaryStreamingDestination;
			if ( null != d ) this.Deliver( delegate { d.SetSource( ( null == path ) ? null : new Source( this, path ) ); } );
		}

		private void Deliver( ThreadStart call )
		{
			delivering++;
			try
			{
				call();
			}
			finally
			{
				delivering--;
			}
			this.RunNotifications();
		}

		private void RunNotifications()
		{
			while ( 0 == delivering )
			{
				IDictionaryStreamingNotification n;
				lock ( this.notifications.SyncRoot )
				{
					if ( 0 == this.notifications.Count ) return;
					n = (IDictionaryStreamingNotification) this.notifications[ 0 ];
					this.notifications.RemoveAt( 0 );
				}
				n.Invoke();
			}
		}

		/// <summary>
		/// A client is opened once the server's entries have come (SYNCED), so that they do not
		/// overwrite what it sets from then on.
		/// </summary>
		private void connection_Opened( object sender, EventArgs e )
		{
			if ( ConnectionType.Server == this.connection.ConnectionType ) this.Synced( e );
		}

		private void Synced( EventArgs e )
		{
			foreach ( DictionaryEntry entry in this.Entries() ) this.SetSource( entry.Value, (string) entry.Key );
			if ( null != this.Opened ) this.Opened( this, e );
			this.synced.Set();
		}

		private void connection_Closed( object sender, DisconnectedEventArgs e )
		{
			// Closed from inside a call into a value, as when its send fails, the values lose
			// their sources once that call has returned.
			SourcesDropped dropped = new SourcesDropped( this );
			if ( 0 < delivering ) lock ( this.notifications.SyncRoot ) this.notifications.Add( dropped );
			else dropped.Invoke();
			if ( null != this.Closed ) this.Closed( this, e );
			this.synced.Set();
		}

		/// <summary>
		/// The server hands a station that joins the entries already there.
		/// </summary>
		private void connection_Connected( object sender, SubconnectionEventArgs e )
		{
			if ( ConnectionType.Server != this.connection.ConnectionType ) return;
			GuidCollection station = new GuidCollection( e.Subconnection );
			foreach ( DictionaryEntry entry in this.Entries() ) this.Send( SET, (string) entry.Key, entry.Value, null, station );
			this.Send( SYNCED, null, null, null, station );
		}

		private void connection_Received( object sender, ConnectionReceivedEventArgs e )
		{
			// A server hears each station on a thread of its own; their messages are handled
			// one at a time, so that a value never gets a message while it is being removed.
			lock ( this.receiving ) this.Receive( e );
		}

		private void Receive( ConnectionReceivedEventArgs e )
		{
			object[] msg = (object[]) this.fmt.Deserialize( e.Buffer, e.Offset, e.Count );
			int kind = (int) msg[ 0 ];
			string path = (string) msg[ 1 ];
			object value = ( null == msg[ 2 ] ) ? null : ( (SerializedObject) msg[ 2 ] ).GetObject( this.fmt );
			if ( SYNCED == kind )
			{
				this.Synced( EventArgs.Empty );
				return;
			}
			if ( STREAM == kind )
			{
				IDictionaryStreamingDestination d;
				lock ( this.entries.SyncRoot ) d = this.entries[ path ] as IDictionaryStreamingDestination;
				if ( null != d ) this.Deliver( delegate { d.ReceiveMessage( value, e.Source ); } );
				return;
			}
			// The server passes a station's change on to the other stations before it stores it.
			if ( ConnectionType.Server == this.connection.ConnectionType )
				this.connection.Send( e.Buffer, e.Offset, e.Count, true, new GuidCollection( e.Source ), null );
			this.Store( path, value, REMOVE == kind );
		}

		private sealed class Source : IDictionaryStreamingSource
		{
			private SharedDictionary dictionary;
			private string path;

			public Source( SharedDictionary dictionary, string path )
			{
				this.dictionary = dictionary;
				this.path = path;
			}

			public void SendMessage( object msg, Guid dest )
			{
				this.dictionary.Send( STREAM, this.path, msg, null, new GuidCollection( dest ) );
			}

			public void SendMessage( object msg )
			{
				this.dictionary.Send( STREAM, this.path, msg, null, null );
			}

			public void QueueNotification( IDictionaryStreamingNotification notification )
			{
				lock ( this.dictionary.notifications.SyncRoot ) this.dictionary.notifications.Add( notification );
				this.dictionary.RunNotifications();
			}

			public bool IsServer
			{
				get { return ConnectionType.Server == this.dictionary.connection.ConnectionType; }
			}
		}

		private sealed class SourcesDropped : IDictionaryStreamingNotification
		{
			private SharedDictionary dictionary;

			public SourcesDropped( SharedDictionary dictionary )
			{
				this.dictionary = dictionary;
			}

			public void Invoke()
			{
				foreach ( DictionaryEntry entry in this.dictionary.Entries() ) this.dictionary.SetSource( entry.Value, null );
			}
		}

		/// <summary>
		/// Paths are keys whose parts are separated by '/'.
		/// </summary>
		public static class Path
		{
			private const string InvalidChars = "\"<>|:*?\\/";

			/// <summary>
			/// Replaces each character that may not stand in one path part, nor in a file name.
			/// </summary>
			public static string ReplaceInvalidChars( string part, char replacement )
			{
				StringBuilder sb = new StringBuilder( part );
				for ( int i = 0; i < sb.Length; i++ )
				{
					if ( sb[ i ] < ' ' || 0 <= InvalidChars.IndexOf( sb[ i ] ) ) sb[ i ] = replacement;
				}
				return sb.ToString();
			}
		}
	}
}
