using System;
using System.Collections;
using System.Text;
using System.Threading;
using MeldaRel.GTNetworking;
using Xunit;

public class LinkTests
{
	// A name of its own for each test, so that no two tests share a port.
	internal static string Url( string password = null )
	{
		return "tcp://" + ( null == password ? "" : password + "@" ) + "localhost:Test" + Guid.NewGuid().ToString( "N" );
	}

	internal static void WaitFor( Func<bool> condition )
	{
		for ( int i = 0; i < 200 && ! condition(); i++ ) Thread.Sleep( 50 );
		Assert.True( condition() );
	}

	[Fact]
	public void ClientAndServerExchangeBytes()
	{
		string url = Url();
		Guid serverId = Guid.NewGuid(), clientId = Guid.NewGuid();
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
			server.Open( true );
			client.Open( true );
			Assert.Equal( ConnectionType.Server, server.ConnectionType );
			Assert.Equal( ConnectionType.Client, client.ConnectionType );
			Assert.Equal( ConnectionStatus.Opened, client.Status );
			WaitFor( () => connected.Contains( clientId ) );

			byte[] hello = Encoding.UTF8.GetBytes( "hello" );
			client.Send( hello, 0, hello.Length, true, null, null );
			WaitFor( () => null != atServer );
			Assert.Equal( "hello", atServer );
			Assert.Equal( clientId, fromClient );

			byte[] other = Encoding.UTF8.GetBytes( "other" );
			server.Send( other, 0, other.Length, true, null, new GuidCollection( Guid.NewGuid() ) );
			byte[] back = Encoding.UTF8.GetBytes( "back" );
			server.Send( back, 0, back.Length, true, null, new GuidCollection( clientId ) );
			WaitFor( () => null != atClient );
			Assert.Equal( "back", atClient );
			Assert.Equal( serverId, fromServer );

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
