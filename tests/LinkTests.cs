/*
 * Tests TcpConnection and its helper types. Url gives every test its own localhost port, and
 * WaitFor polls a condition with a time limit. LinkTests covers the plain exchange: open, connect,
 * addressed sends and disconnect. LinkRuleTests covers retries after a close, accepting after
 * clients that reset, key changes under load, password refusal, URL parsing, GuidCollection
 * operators and DisconnectedEventArgs rules. Each test closes both ends in finally, whatever
 * failed.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MeldaRel.GTNetworking;
using Xunit;

// One test at a time, so that no link test's threads run beside a form that another test starts
// or closes.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

public class LinkTests
{
	// A port of its own for each test, below the ports that Linux gives outgoing connections
	// (32768 and up), where every named port lies: there a port can be taken by one, or a client
	// that finds no server can connect to itself.
	static int port = 20000 + new Random().Next( 10000 );

	internal static string Url( string password = null )
	{
		return "tcp://" + ( null == password ? "" : password + "@" ) + "localhost:" + Interlocked.Increment( ref port );
	}

	/// <summary>
	/// Polls every 50 ms, that is 20 times a second, for up to seconds seconds (10 s gives 200
	/// tries). It then asserts once more, so a timeout fails the test on the latest state.
	/// </summary>
	internal static void WaitFor( Func<bool> condition, int seconds = 10 )
	{
		for ( int i = 0; i < seconds * 20 && ! condition(); i++ ) Thread.Sleep( 50 );
		Assert.True( condition() );
	}

	[Fact]
	public void ClientAndServerExchangeBytes()
	{
		string url = Url();
		Guid serverId = Guid.NewGuid(), clientId = Guid.NewGuid();
		// Both ends get the same URL. The order of Open decides their roles.
		Connection server = TcpConnection.CreateInstance( url, serverId );
		Connection client = TcpConnection.CreateInstance( url, clientId );
		ArrayList connected = new ArrayList(), disconnected = new ArrayList();
		string atServer = null, atClient = null;
		Guid fromClient = Guid.Empty, fromServer = Guid.Empty;
		server.Connected += ( s, e ) => connected.Add( e.Subconnection );
		server.Disconnected += ( s, e ) => disconnected.Add( e.Subconnection );
		server.Received += ( s, e ) => { fromClient = e.Source; atServer = Encoding.UTF8.GetString( e.Buffer, e.Offset, e.Count ); };
		client.Received += ( s, e ) => { fromServer = e.Source; atClient = Encoding.UTF8.GetString( e.Buffer, e.Offset, e.Count ); };
		try
		{
			// Opened first, the server listens and the second end becomes Client.
			server.Open( true );
			client.Open( true );
			Assert.Equal( ConnectionType.Server, server.ConnectionType );
			Assert.Equal( ConnectionType.Client, client.ConnectionType );
			Assert.Equal( ConnectionStatus.Opened, client.Status );
			// The server's Connected event names the client by the client's Guid.
			WaitFor( () => connected.Contains( clientId ) );

			byte[] hello = Encoding.UTF8.GetBytes( "hello" );
			client.Send( hello, 0, hello.Length, true, null, null );
			WaitFor( () => null != atServer );
			Assert.Equal( "hello", atServer );
			Assert.Equal( clientId, fromClient );

			byte[] other = Encoding.UTF8.GetBytes( "other" );
			// Addressed to an unknown Guid, this message reaches nobody, so the first text the
			// client gets is back.
			server.Send( other, 0, other.Length, true, null, new GuidCollection( Guid.NewGuid() ) );
			byte[] back = Encoding.UTF8.GetBytes( "back" );
			server.Send( back, 0, back.Length, true, null, new GuidCollection( clientId ) );
			WaitFor( () => null != atClient );
			Assert.Equal( "back", atClient );
			// The client sees the server's own Guid as the source.
			Assert.Equal( serverId, fromServer );

			// Closing the client is reported at the server by Disconnected with the client's Guid.
			client.Close( true );
			Assert.Equal( ConnectionStatus.Closed, client.Status );
			WaitFor( () => disconnected.Contains( clientId ) );
		}
		finally
		{
			client.Close( true );
			server.Close( true );
		}
	}
}

/// <summary>
/// Rules of the link beyond plain exchange, each test on its own URL.
/// </summary>
public class LinkRuleTests
{
	[Fact]
	public void ClientRetriesWhenTheServerGoesAway()
	{
		string url = LinkTests.Url();
		Connection server = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		Connection client = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		int closed = 0;
		// Only the first Closed asks for a retry. Later calls change nothing.
		client.Closed += ( s, e ) =>
		{
			if ( 0 != closed++ ) return;
			e.Retry = true;
			// Until the closed server's connections have left TIME_WAIT (up to a minute here),
			// Linux lets no new listener have its port.
			e.RetryCount = 300;
			// 300 tries, 250 ms apart, span 75 s, the same as the wait below.
			e.RetryTimeout = 250;
		};
		try
		{
			server.Open( true );
			client.Open( true );
			server.Close( true );
			// Retrying after its server closed, the client finds no listener and takes the server
			// role itself.
			LinkTests.WaitFor( () => 1 == closed && ConnectionStatus.Opened == client.Status, 75 );
			Assert.Equal( ConnectionType.Server, client.ConnectionType );
		}
		finally
		{
			client.Close( true );
			server.Close( true );
		}
	}

	[Fact]
	public void ServerReopenedByItsRetryStaysServer()
	{
		string url = LinkTests.Url();
		Connection server = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		Connection client = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		int closed = 0;
		server.Closed += ( s, e ) =>
		{
			if ( 0 != closed++ ) return;
			e.Retry = true;
			e.RetryTimeout = 250;
		};
		try
		{
			server.Open( true );
			// With a retry requested, this close is followed by the same connection opening again.
			server.Close( true );
			LinkTests.WaitFor( () => ConnectionStatus.Opened == server.Status );
			// Well past the retry interval, the server still listens and a client joins it.
			Thread.Sleep( 1000 );
			Assert.Equal( ConnectionType.Server, server.ConnectionType );
			client.Open( true );
			Assert.Equal( ConnectionType.Client, client.ConnectionType );
			Assert.Equal( ConnectionStatus.Opened, client.Status );
		}
		finally
		{
			client.Close( true );
			server.Close( true );
		}
	}

	[Fact]
	public void ServerGoesOnAcceptingAfterClientsThatReset()
	{
		string url = LinkTests.Url();
		Connection server = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		Connection client = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		try
		{
			server.Open( true );
			string password;
			// Only the port is used, to reach the server with raw sockets.
			IPEndPoint ep = TcpConnection.ParseUrl( url, out password );
			// Clients that connect and reset at once, as a killed program's do.
			for ( int i = 0; i < 20; i++ )
			{
				using ( Socket s = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp ) )
				{
					// A linger of zero makes the dispose at the end of using send a reset instead
					// of a normal close.
					s.LingerState = new LingerOption( true, 0 );
					s.Connect( new IPEndPoint( IPAddress.Loopback, ep.Port ) );
				}
			}
			// Status is polled rather than checked as soon as Open(false) returns.
			client.Open( false );
			LinkTests.WaitFor( () => ConnectionStatus.Opened == client.Status );
		}
		finally
		{
			client.Close( true );
			server.Close( true );
		}
	}

	[Fact]
	public void KeyChangesUnderTrafficKeepEveryMessage()
	{
		string url = LinkTests.Url();
		Connection server = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		Connection client = TcpConnection.CreateInstance( url, Guid.NewGuid() );
		Connection[] senders = { client, server };
		int[] sent = new int[ 2 ], received = new int[ 2 ];
		bool intact = true, connected = false, done = false;
		// Each message is 64 bytes and holds its sequence number 16 times. A wrong length, or a
		// copy that differs from the count received so far on that side, clears intact. For
		// example, the fifth message on a side must hold 4 in all 16 ints.
		Action<int, ConnectionReceivedEventArgs> check = ( side, e ) =>
		{
			for ( int i = 0; i < 16; i++ )
			{
				if ( 64 != e.Count || received[ side ] != BitConverter.ToInt32( e.Buffer, e.Offset + 4 * i ) ) intact = false;
			}
			received[ side ]++;
		};
		server.Connected += ( s, e ) => connected = true;
		// Side 0 counts what the server receives from the client (senders[0]), and side 1 what the
		// client receives from the server.
		server.Received += ( s, e ) => check( 0, e );
		client.Received += ( s, e ) => check( 1, e );
		System.Reflection.BindingFlags own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
		// SendNewDESKey and desin are private. Reflection starts each key change and reads desin
		// to see when it has changed.
		System.Reflection.MethodInfo newKey = typeof( TcpConnection ).GetMethod( "SendNewDESKey", own );
		System.Reflection.FieldInfo desin = typeof( TcpConnection ).GetField( "desin", own );
		Thread[] threads = new Thread[ 2 ];
		try
		{
			server.Open( true );
			client.Open( true );
			LinkTests.WaitFor( () => connected );
			// The first entry of the server's downlinks is its end towards this client. That end
			// is a TcpConnection too, so the same private members apply to it.
			object downlink = ( (ArrayList)typeof( TcpConnection ).GetField( "downlinks", own ).GetValue( server ) )[ 0 ];
			for ( int side = 0; side < 2; side++ )
			{
				// The for loop has one variable shared by every closure, so each thread gets its
				// own copy of the side.
				int n = side;
				threads[ n ] = new Thread( () =>
				{
					while ( ! done )
					{
						// At most 100 messages on their way.
						if ( sent[ n ] - received[ n ] > 100 )
						{
							Thread.Sleep( 1 );
							continue;
						}
						byte[] message = new byte[ 64 ];
						// Fills all 16 ints with the current sequence number.
						for ( int i = 0; i < 16; i++ ) BitConverter.GetBytes( sent[ n ] ).CopyTo( message, 4 * i );
						senders[ n ].Send( message, 0, message.Length, true, null, null );
						// Counted only after Send returns, so the gap to received can exceed 100
						// by one.
						sent[ n ]++;
					}
				} );
				threads[ n ].Start();
			}
			// The keys of the handshake are in use once a message has come each way.
			LinkTests.WaitFor( () => received[ 0 ] > 0 && received[ 1 ] > 0 );
			// Both ends change keys, as their timers would, while both send; each change is
			// acknowledged before the next.
			for ( int change = 0; change < 10; change++ )
			{
				// Records both current keys, starts a change at each end with a null argument, and
				// waits until both have changed before the next round.
				object clientKey = desin.GetValue( client ), downlinkKey = desin.GetValue( downlink );
				newKey.Invoke( client, new object[] { null } );
				newKey.Invoke( downlink, new object[] { null } );
				LinkTests.WaitFor( () => clientKey != desin.GetValue( client ) && downlinkKey != desin.GetValue( downlink ) );
				// After the swap the receive thread still renews the spare key; a timer never
				// fires that soon.
				Thread.Sleep( 100 );
			}
			// Stops the senders, then waits up to 30 s until every message sent has been received,
			// so none was lost across the ten changes.
			done = true;
			foreach ( Thread thread in threads ) thread.Join();
			LinkTests.WaitFor( () => received[ 0 ] == sent[ 0 ] && received[ 1 ] == sent[ 1 ], 30 );
			Assert.True( intact );
			Assert.Equal( ConnectionStatus.Opened, client.Status );
			Assert.Equal( ConnectionStatus.Opened, server.Status );
		}
		finally
		{
			done = true;
			client.Close( true );
			server.Close( true );
		}
	}

	[Fact]
	public void WrongPasswordIsRefused()
	{
		// A name in place of a number becomes a port, and the fresh Guid makes the name unique to
		// this test.
		string name = "localhost:Test" + Guid.NewGuid().ToString( "N" );
		Connection server = TcpConnection.CreateInstance( "tcp://secret@" + name, Guid.NewGuid() );
		Connection client = TcpConnection.CreateInstance( "tcp://other@" + name, Guid.NewGuid() );
		string message = null;
		bool opened = false;
		client.Closed += ( s, e ) => message = e.Message;
		client.Opened += ( s, e ) => opened = true;
		try
		{
			server.Open( true );
			client.Open( true );
			// The refusal comes through Closed with this message before Open returns, and Opened
			// is never raised.
			Assert.Equal( "Invalid password.", message );
			Assert.False( opened );
			Assert.Equal( ConnectionStatus.Closed, client.Status );
		}
		finally
		{
			client.Close( true );
			server.Close( true );
		}
	}

	[Fact]
	public void UrlFormsGiveThePortAndPassword()
	{
		string password;
		System.Net.IPEndPoint named = TcpConnection.ParseUrl( "tcp://localhost:SomeName", out password );
		Assert.Equal( "", password );
		Assert.Equal( Connection.LocalHost, named.Address );
		// A name becomes a port from 32768 to 65535: the low 15 bits of the lower-cased name's
		// hash, with the top bit set. A hash ending in 0x1234 gives 0x9234, which is 37428.
		Assert.Equal( 0x8000 | ( Connection.HashString( "somename" ) & 0x7fff ), named.Port );
		// Spaces around the name and its case make no difference to the port.
		Assert.Equal( named.Port, TcpConnection.ParseUrl( "tcp://localhost: SOMENAME ", out password ).Port );
		// A number outside 1..65535 is a name too.
		Assert.True( TcpConnection.ParseUrl( "tcp://localhost:70000", out password ).Port >= 0x8000 );

		System.Net.IPEndPoint numeric = TcpConnection.ParseUrl( "tcp://secret@127.0.0.1:4000", out password );
		Assert.Equal( "secret", password );
		Assert.Equal( 4000, numeric.Port );
		Assert.Equal( "tcp://secret@127.0.0.1:4000", TcpConnection.NumericalizeUrl( "tcp://secret@localhost:4000" ) );
		// Only the tcp scheme is accepted.
		Assert.Throws<ArgumentException>( () => TcpConnection.ParseUrl( "http://localhost:80", out password ) );
	}

	[Fact]
	public void GuidCollectionSetOperators()
	{
		Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
		GuidCollection ab = new GuidCollection( new Guid[] { a, b } );
		GuidCollection bc = new GuidCollection( new Guid[] { b, c } );
		Assert.NotNull( ab.SyncRoot );
		// & intersects. | unites in first-seen order. - keeps the left's items that are not in the
		// right. ^ keeps the items that are in one side but not both.
		Assert.Equal( new Guid[] { b }, ( ab & bc ).ToArray() );
		Assert.Equal( new Guid[] { a, b, c }, ( ab | bc ).ToArray() );
		Assert.Equal( new Guid[] { a }, ( ab - bc ).ToArray() );
		Assert.Equal( new Guid[] { a, c }, ( ab ^ bc ).ToArray() );
		// An empty right side of * leaves the left whole; otherwise it intersects.
		Assert.Equal( new Guid[] { a, b }, ( ab * GuidCollection.Empty ).ToArray() );
		Assert.Equal( new Guid[] { b }, ( ab * bc ).ToArray() );
		// A null left operand behaves as an empty collection.
		Assert.Empty( ( null & ab ).ToArray() );
	}

	[Fact]
	public void DisconnectedEventArgsRetryRules()
	{
		// Retry starts true with a false third argument and false with a true one.
		Assert.True( new DisconnectedEventArgs( "lost", null, false ).Retry );
		DisconnectedEventArgs e = new DisconnectedEventArgs( "closed", null, true );
		Assert.False( e.Retry );
		e.Retry = true;
		// CanRetry needs Retry, a RetryCount of at least 1 and a finite RetryTimeout. Retry alone
		// is not enough, an Infinite timeout still fails, and 10 ms succeeds.
		Assert.False( e.CanRetry );
		e.RetryCount = 1;
		e.RetryTimeout = System.Threading.Timeout.Infinite;
		Assert.False( e.CanRetry );
		e.RetryTimeout = 10;
		Assert.True( e.CanRetry );
		// Negative counts are refused. Of the negative timeouts, only Timeout.Infinite (-1) is
		// accepted.
		Assert.Throws<ArgumentOutOfRangeException>( () => e.RetryCount = -1 );
		Assert.Throws<ArgumentOutOfRangeException>( () => e.RetryTimeout = -2 );
	}
}
