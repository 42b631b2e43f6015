/*
 * Carries a Connection over TCP sockets using a small framed protocol. Every message starts with a
 * 4-byte header: the low 28 bits hold the payload length and the top 4 bits hold the message type.
 * Opening runs in retryTimer_Elapsed. For a local host it tries to listen on the port and become a
 * server; otherwise it connects as a client. Each accepted socket becomes a child TcpConnection,
 * kept in zombies until its handshake finishes and then moved to downlinks. Both ends run the same
 * handshake: version string, RSA public keys, password challenge and response, then the DES IV and
 * key. socket_Receive is an asynchronous state machine that parses and dispatches messages.
 * HandleError and Close tear down and may schedule a retry, with shared state guarded by SyncRoot.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MeldaRel.GTNetworking
{
	public class TcpConnection : Connection
	{
		private const int INPUT_BUFFER_LENGTH = 65536;
		/// <summary>
		/// Default delay in milliseconds between open attempts, given to OnClosed handlers in
		/// DisconnectedEventArgs.RetryTimeout.
		/// </summary>
		private const int RETRY_TIMER_DELAY = 20000;
		/// <summary>
		/// Default number of open attempts, given to OnClosed handlers in
		/// DisconnectedEventArgs.RetryCount.
		/// </summary>
		private const int RETRY_REPEAT_COUNT = 3;
		/// <summary>
		/// Period in milliseconds (five minutes) for re-keying the inbound DES key. The timer
		/// starts once the peer's password response is accepted.
		/// </summary>
		private const int NEWSYMKEY_INTERVAL = 5 * 60 * 1000;
		/// <summary>
		/// Size of the random challenge each end sends; an incoming PasswordChallenge of any other
		/// length is a protocol violation.
		/// </summary>
		private const int PASSWORD_CHALLENGE_LENGTH = 16;
		/// <summary>
		/// Milliseconds a new session may take from InitializeSession to its first SymKeyXchg
		/// before zombiekill_Elapsed aborts it.
		/// </summary>
		private const int ZOMBIEKILL_TIMEOUT = 30 * 1000;

		public static Connection CreateInstance( string url, Guid id )
		{
			return new TcpConnection( url, id );
		}

		public static string NumericalizeUrl( string url )
		{
			// extract elements from a TCP url
			string password;
			// Throws ArgumentException for text the URL pattern does not match.
			IPEndPoint ep = ParseUrl( url, out password );

			// make sure the host is not a host name, and return in correct form
			if ( string.Empty != password )
			{
				return string.Format( "tcp://{2}@{0}:{1}", ep.Address, ep.Port, password );
			}
			else
			{
				return string.Format( "tcp://{0}:{1}", ep.Address, ep.Port );
			}
		}

		public static IPEndPoint ParseUrl( string url, out string password )
		{
			// The host is everything up to the first colon after the optional password; the port
			// is the rest of the text.
			Regex re = new Regex( @"tcp://((?<password>[^@]*)@)?(?<host>[^:]+):(?<port>.+)" );
			Match m = re.Match( url );
			if ( ! m.Success )
			{
				throw new ArgumentException( url + " is not a valid TCP URL." );
			}

			StringBuilder sb = new StringBuilder( m.Groups[ "password" ].Value );
			for ( int i = sb.Length - 1; 0 <= i; i-- )
			{
				if ( '@' == sb[ i ] )
				{
					sb.Remove( i, 1 );
				}
			}
			password = sb.ToString();

			IPAddress host;
			string hostAddress = m.Groups[ "host" ].Value;
			// Only the exact text "localhost" maps to Connection.LocalHost. retryTimer_Elapsed
			// compares against that same address to decide whether to try becoming the server.
			if ( "localhost" == hostAddress )
			{
				host = Connection.LocalHost;
			}
			else
			{
				try
				{
					host = IPAddress.Parse( hostAddress );
				}
				catch ( FormatException )
				{
					// A name that is not a literal address is looked up in DNS, and the first
					// address returned is used.
					host = Dns.GetHostByName( hostAddress ).AddressList[ 0 ];
				}
			}

			string portAddress = m.Groups[ "port" ].Value;
			int port = 0;
			try
			{
				port = Int32.Parse( portAddress );
			}
			catch ( Exception )
			{
				port = 0;
			}
			// A port that is not a number, or is outside 1–65535 (such as "0" or "70000"), is
			// treated as a name. That name is trimmed, lowercased and hashed into 32768–65535 by
			// setting the top bit of the low 15 hash bits.
			if ( port < 1 || 65535 < port )
			{
				portAddress = portAddress.Trim().ToLower();
				port = 0x8000 | ( Connection.HashString( portAddress ) & 0x7fff );
			}

			return new IPEndPoint( host, port );
		}

		/// <summary>
		/// Builds a URL for an endpoint. It prefers the reverse-DNS host name and falls back to the
		/// literal address when the lookup throws. The password part is left out when it is empty.
		/// </summary>
		public static string FormatUrl( IPEndPoint ep, string password )
		{
			StringBuilder sb = new StringBuilder( password );
			for ( int i = sb.Length - 1; 0 <= i; i-- )
			{
				if ( '@' == sb[ i ] )
				{
					sb.Remove( i, 1 );
				}
			}
			password = sb.ToString();

			try
			{
				if ( null != password && string.Empty != password )
				{
					return string.Format( "tcp://{2}@{0}:{1}", Dns.GetHostByAddress( ep.Address ).HostName, ep.Port, password );
				}
				else
				{
					return string.Format( "tcp://{0}:{1}", Dns.GetHostByAddress( ep.Address ).HostName, ep.Port );
				}
			}
			catch ( Exception )
			{
				if ( null != password && string.Empty != password )
				{
					return string.Format( "tcp://{2}@{0}:{1}", ep.Address, ep.Port, password );
				}
				else
				{
					return string.Format( "tcp://{0}:{1}", ep.Address, ep.Port );
				}
			}
		}


        /// <summary>
        /// True while socket_Receive is dispatching messages. Close reads it so that it never
        /// blocks the receive thread, which has to finish the close itself.
        /// </summary>
        bool insideReceive = false;
        /// <summary>
        /// Set by Close when it runs during dispatch; it makes socket_Receive re-arm the receive so
        /// the closing can still complete.
        /// </summary>
        bool closeCalledInsideReceive = false;

		/// <summary>
		/// Builds an unopened connection. The three callbacks are created once and reused for every
		/// BeginAccept, BeginConnect and BeginReceive. openedClosed starts signalled because
		/// nothing is pending. ParseUrl runs here to reject a bad URL early and to take the
		/// password.
		/// </summary>
		protected TcpConnection( string url, Guid id )
			: base( url, id )
		{
            this.server = null;
			this.socket = null;
            this.inlen = 0;
            this.inbuf = null;
            this.inofs = 0;
            this.remoteId = Guid.Empty;

			this.acceptor = new AsyncCallback( this.socket_Accept );
			this.connector = new AsyncCallback( this.socket_Connect );
			this.receiver = new AsyncCallback( this.socket_Receive );

			this.zombies = new ArrayList();
		    this.downlinks = new ArrayList();

			this.openedClosed = new ManualResetEvent( true );
            this.insideHandleErrorFlag = 0;

			TcpConnection.ParseUrl( url, out this.password );
		}

		/// <summary>
		/// Wraps a socket accepted by a server. It shares the server's id and password, and its Url
		/// is replaced with the remote endpoint. It is a Client in Opening state, and openedClosed
		/// stays reset until its handshake ends or fails.
		/// </summary>
		private TcpConnection( TcpConnection server, Socket socket )
			: this( server.Url, server.Id )
		{
			this.server = server;
			this.socket = socket;
			this.socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.Debug, 1 );

			this.password = server.password;
			this.SetUrl( TcpConnection.FormatUrl( this.socket.RemoteEndPoint as IPEndPoint, this.password ) );
			this.SetConnectionType( ConnectionType.Client );
			this.SetStatus( ConnectionStatus.Opening );
			this.SetId( this.server.Id );

			this.openedClosed.Reset();
		}

		/// <summary>
		/// Called by socket_Accept after the child is in the server's zombies list. It sends this
		/// end's handshake and arms the first 4-byte header read.
		/// </summary>
		private void Start()
		{
			this.InitializeSession();
			this.socket.BeginReceive( this.inbuf, this.inofs, this.inlen, SocketFlags.None, this.receiver, null );
		}

		/// <summary>
		/// Fires once. A null zombiekill means the first SymKeyXchg already arrived and the session
		/// is open, so nothing is aborted.
		/// </summary>
		private void zombiekill_Elapsed( object state )
		{
			if ( null != this.zombiekill )
			{
				this.zombiekill.Dispose();
				this.zombiekill = null;
				this.HandleError(
					"The connection was aborted because the protocol for establishing a new connection took longer than the maximum allowed time.",
					new ProtocolViolationException( "Took too longer to initialize the connection." ) );
			}
		}

		/// <summary>
		/// Resets the receive state to expect a header and creates fresh keys for one session.
		/// desin decrypts inbound data with a locally made key; desout encrypts outbound data with
		/// the IV and key the peer sends. rsain is this end's key pair, and its public half is sent
		/// to the peer; rsaout is later loaded with the peer's public key. nextdesin starts with
		/// desin's IV and key and holds the next inbound key until the peer acknowledges it.
		/// </summary>
		private void InitializeSession()
		{
			this.zombiekill = new Timer( new TimerCallback( this.zombiekill_Elapsed ), null, ZOMBIEKILL_TIMEOUT, 0 );

			this.inmode = false;
            this.lenbuf = new byte[ 4 ];
			this.inbuf = this.lenbuf;
			this.inofs = 0;
			this.inlen = 4;
            this.msglen = 0;
			this.intype = WireProtocolMessageType.None;

			this.desin = new DESCryptoServiceProvider();
			this.desin.GenerateIV();
			this.desin.GenerateKey();
			this.desout = new DESCryptoServiceProvider();

			this.rsain = new RSACryptoServiceProvider();
			this.rsaout = new RSACryptoServiceProvider();

			this.nextdesin = new DESCryptoServiceProvider();
			this.nextdesin.IV = this.desin.IV;
			this.nextdesin.Key = this.desin.Key;

			this.gotsymkey = false;
			this.gotasymkey = false;
			this.gotversionstring = false;
			this.gotpassword = false;
			this.gotchallenge = false;

			this.challenge = new byte[ PASSWORD_CHALLENGE_LENGTH ];
			using ( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
			{
				rng.GetBytes( this.challenge );
			}

			byte[] id = this.Id.ToByteArray();
			// The peer compares this assembly-qualified type name with its own, so both ends must
			// run the same class.
			byte[] typename = Encoding.UTF8.GetBytes( this.GetType().AssemblyQualifiedName );

			// Create build version string from my Guid + class name.
			byte[] packet = new byte[ id.Length + typename.Length ];
			Array.Copy( id, 0, packet, 0, id.Length );
			Array.Copy( typename, 0, packet, id.Length, typename.Length );

			// Send my build version string.
			this.Send( packet, 0, Math.Min( 255, packet.Length ), WireProtocolMessageType.VersionString );

			// Export my public asymmetric key parameters
			packet = Encoding.UTF8.GetBytes( this.rsain.ToXmlString( false ) );

			// Send my public asymmetric key parameters.
			this.Send( packet, 0, packet.Length, WireProtocolMessageType.AsymKeyXchg );
		}

		/// <summary>
		/// Runs from the newsymkey timer and once directly after the password is verified. It puts
		/// a new key into nextdesin, keeping the IV, and sends it encrypted with the peer's public
		/// key. desin keeps decrypting with the old key until SymKeyXchgAck swaps them.
		/// </summary>
		private void SendNewDESKey( object state )
		{
			byte[] newkey = null;
			lock( this.SyncRoot )
			{
				// Nothing is sent before the peer's public key is loaded into rsaout.
				if ( this.gotasymkey )
				{
				    this.nextdesin.GenerateKey();
				    newkey = this.rsaout.Encrypt( this.nextdesin.Key, false );
				}
			}

			if ( null != newkey )
			{
				this.Send( newkey, 0, newkey.Length, WireProtocolMessageType.SymKeyXchg );
			}
		}

		/// <summary>
		/// Writes one framed message. The header is len | type &lt;&lt; 28 in BitConverter byte
		/// order. For a 16-byte ClientConnected message that is 0x80000010, a negative int, which
		/// the reader masks back to type 8. Any exception goes to HandleError, including the
		/// NullReferenceException from a socket that HandleError already set to null.
		/// </summary>
		private void Send( byte[] data, int ofs, int len, WireProtocolMessageType type )
		{
			try
			{
				// Keep two datagrams together.
				lock ( this.SyncRoot )
				{
					// Make sure that the type won't conflict with other bits.
					len &= 0x0fffffff;

					// Send length of data + message type. (Four bytes.) Sent at once, so that a
					// message sent before the socket is closed still goes out.
					this.socket.Send( BitConverter.GetBytes( len | ( (int)type << 28 ) ), 0, 4, SocketFlags.None );

					// Send data. (Depends on length field.)
					if ( len > 0 )
					{
						this.socket.Send( data, ofs, len, SocketFlags.None );
					}
				}
			}
			catch ( Exception ex )
			{
				this.HandleError( "A network transmission error occured.", ex );
			}
		}

        /// <summary>
        /// One open attempt, run on the thread pool by Open and later by retryTimer. It re-reads
        /// Url and password. For a local address it first tries to own the port as a server. If
        /// binding throws SocketException, it connects as a client to the loopback address on the
        /// same port; a remote address is always connected as a client. The lock is entered and
        /// left by hand so that it is released before OnOpened handlers run.
        /// </summary>
        private void retryTimer_Elapsed( object state )
        {
            IPEndPoint ep = TcpConnection.ParseUrl( this.Url, out this.password );
            bool tryLocal = ( ep.Address.ToString() == Connection.LocalHost.ToString() );

            Monitor.Enter( this.SyncRoot );
            bool exited = false;

			this.SetConnectionType( ConnectionType.None );

            if ( tryLocal )
            {
                try
                {
                    // Binding to any address on the port lets both local and remote clients reach
                    // this server.
                    IPEndPoint local = new IPEndPoint( IPAddress.Any, ep.Port );
				    this.socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
					this.socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.Debug, 1 );
					this.socket.Bind( local );

					this.firewall = new WindowsFirewall();
					this.firewall.BeginInit();
					this.firewall.Description = "MeldaRel.Networking.SharedDictionary " + this.Url;
					this.firewall.Enabled = true;
					this.firewall.Port = ep.Port;
					this.firewall.Protocol = ProtocolType.Tcp;
					this.firewall.EndInit();

				    // A server is Opened as soon as it listens. The handshake happens separately
				    // on each accepted child.
				    this.SetConnectionType( ConnectionType.Server );
					// At most 2 pending connections wait in the accept backlog.
					this.socket.Listen( 2 );
					this.socket.BeginAccept( this.acceptor, null );
					this.SetStatus( ConnectionStatus.Opened );

					Monitor.Exit( this.SyncRoot );
					exited = true;

					this.OnOpened( EventArgs.Empty );
	                this.openedClosed.Set();
			        return;
                }
                catch ( SocketException )
                {
					// The port is taken: the socket made for the server is closed, and this end is a client.
					if ( null != this.socket ) this.socket.Close();
                }

                // The port is already served on this machine, so the server instance is reached
                // through the loopback address.
                ep = new IPEndPoint( IPAddress.Loopback, ep.Port );
            }

			this.SetConnectionType( ConnectionType.Client );
		    this.socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
			this.socket.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.Debug, 1 );
		    // The result arrives in socket_Connect. A failure there goes to HandleError, which
		    // uses retryTimer to schedule the next attempt.
		    this.socket.BeginConnect( ep, this.connector, null );

			if ( ! exited ) Monitor.Exit( this.SyncRoot );
        }

		/// <summary>
		/// Turns each accepted socket into a child connection and always re-arms the accept. The
		/// child is added to zombies before Start, so a server close or error that sweeps zombies
		/// also reaches a child still in its handshake.
		/// </summary>
		private void socket_Accept( IAsyncResult ar )
		{
			TcpConnection that = null;
			try
			{
				that = new TcpConnection( this, this.socket.EndAccept( ar ) );

				lock ( this.zombies.SyncRoot )
				{
					this.zombies.Add( that );
				}

				that.Start();
			}
			catch ( Exception ex )
			{
				// A client that failed to start (it reset, say) is closed; the next one is still accepted.
				if ( null != that ) that.HandleError( "A network transmission error occured.", ex );
			}
			try
			{
				this.socket.BeginAccept( this.acceptor, null );
			}
			catch ( Exception )
			{
				// The listening socket was closed.
			}
		}

		/// <summary>
		/// On success it cancels the retry timer and clears retryCount, so later errors close the
		/// connection instead of counting as failed attempts. It then starts this client's
		/// handshake and the first header read.
		/// </summary>
		private void socket_Connect( IAsyncResult ar )
		{
			try
			{
				this.socket.EndConnect( ar );
                if ( null != this.retryTimer )
			    {
			        this.retryTimer.Dispose();
			        this.retryTimer = null;
			    }
				this.retryCount = 0;
			}
			catch ( Exception ex )
			{
				this.HandleError( "The network connection could not be opened.", ex );
				return;
			}

			try
			{
				this.InitializeSession();
				this.socket.BeginReceive( this.inbuf, this.inofs, this.inlen, SocketFlags.None, this.receiver, null );
			}
			catch( Exception ex )
			{
				this.HandleError( "A network transmission error occured.", ex );
			}
		}

        /// <summary>
        /// 0 or 1, swapped with Interlocked so that only the first thread into HandleError tears
        /// the connection down.
        /// </summary>
        private int insideHandleErrorFlag;

		/// <summary>
		/// inbuf, inofs and inlen describe the bytes still missing from the current read. While
		/// inmode is false, 4 header bytes are read into lenbuf; while it is true, msglen payload
		/// bytes are read into a fresh inbuf. A short read leaves inlen above zero, so nothing is
		/// dispatched and the receive resumes at the new offset. For example, 2 of the 4 header
		/// bytes give inofs 2 and inlen 2.
		/// </summary>
		private void socket_Receive( IAsyncResult ar )
		{
			// HandleError may have closed the socket and set it to null before this callback ran.
			if ( null == this.socket ) return;

			int received = 0;

			try
			{
				received = this.socket.EndReceive( ar );
			}
			catch( Exception ex )
			{
				this.HandleError( "A network transmission error occured.", ex );
				return;
			}

			// Zero bytes means the peer shut down its side. When Close started that with a
			// half-close, status is Closing and the close is reported as graceful.
			if ( 0 == received )
			{
				this.HandleError( "The network connection was closed gracefully.", null );
				return;
			}
			else
			{
				this.inlen -= received;
				this.inofs += received;
			}

            bool autoReceive = true;
            this.insideReceive = true;
            this.closeCalledInsideReceive = false;
			// The loop repeats only for a zero-length payload. Such a message is dispatched at
			// once without waiting for more bytes.
			bool next = true;

			try
			{
			while ( next )
			{
				next = false;

				if ( 0 == this.inlen )
				{
					if ( this.inmode )
					{
						byte[] buf;
						Guid id;
						ICryptoTransform t;
						byte[] unpacked;
                        bool firstKey;
                        int res, i, answer;
                        DESCryptoServiceProvider swap;
                        string typeName;

						// Parse inbound data
						switch ( this.intype )
						{
							// The payload's first 16 bytes are the Guid of a subconnection the
							// peer has joined.
							case WireProtocolMessageType.ClientConnected:
								if ( ConnectionStatus.Opened == Status )
								{
									buf = new byte[ 16 ];
									Array.Copy( inbuf, 0, buf, 0, 16 );

									id = new Guid( buf );

									this.OnConnected( new SubconnectionEventArgs( id ) );
								}
								else
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("A user datagram was received at the wrong connection state.") );
								}
								break;

							case WireProtocolMessageType.ClientDisconnected:
								if ( ConnectionStatus.Opened == Status )
								{
									buf = new byte[ 16 ];
									Array.Copy( this.inbuf, 0, buf, 0, 16 );
									id = new Guid( buf );

									this.OnDisconnected( new SubconnectionEventArgs( id ) );
								}
								else
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("A user datagram was received at the wrong connection state.") );
								}
								break;

							case WireProtocolMessageType.Unencrypted:
								if ( ConnectionStatus.Opened == Status )
								{
									// An accepted child reports data through its server, so the
									// application sees every downlink's traffic on the one server
									// object. remoteId tells which peer sent it.
									if ( null != this.server )
									{
										this.server.OnReceived( new ConnectionReceivedEventArgs( this.remoteId, inbuf, 0, inbuf.Length, false ) );
									}
									else
									{
										this.OnReceived( new ConnectionReceivedEventArgs( this.remoteId, inbuf, 0, inbuf.Length, false ) );
									}
								}
								else
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("A user datagram was received at the wrong connection state.") );
								}
								break;

							case WireProtocolMessageType.Encrypted:
								if ( ConnectionStatus.Opened == Status )
								{
								    // desin holds the inbound key now in force. Each message gets
								    // its own decryptor, which is disposed in finally.
								    t = this.desin.CreateDecryptor();
								    try
								    {
									    unpacked = t.TransformFinalBlock( inbuf, 0, inbuf.Length );

									    if ( null != this.server )
									    {
										    this.server.OnReceived( new ConnectionReceivedEventArgs( this.remoteId, unpacked, 0, unpacked.Length, true ) );
									    }
									    else
									    {
										    this.OnReceived( new ConnectionReceivedEventArgs( this.remoteId, unpacked, 0, unpacked.Length, true ) );
									    }
								    }
								    catch ( CryptographicException ex )
								    {
									    this.HandleError( "A message could not be decrypted.", ex );
									    // Returning here skips re-arming the receive, so a
									    // connection that cannot decrypt stops reading.
									    return;
								    }
							        finally
							        {
							            if (t != null) t.Dispose();
							        }
								}
								else
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("A user datagram was received at the wrong connection state.") );
								}
								break;

							case WireProtocolMessageType.SymIvXchg:
								// This end's gotpassword means it has already verified the peer's
								// response. Keys are accepted only after that, and the peer sends
								// them only after verifying this end, so both passwords must match
								// before data can flow.
								if ( ! this.gotpassword )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException( "Symmetric key exchange attempted before asymmetric key exchange complete." ) );
									return;
								}
								// The peer's inbound IV, encrypted with this end's public key,
								// becomes the IV for everything this end sends.
								this.desout.IV = this.rsain.Decrypt( inbuf, false );
								break;

							case WireProtocolMessageType.SymKeyXchg:
								if ( ! this.gotpassword )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException( "Symmetric key exchange attempted before asymmetric key exchange complete." ) );
									return;
								}
								firstKey = ! this.gotsymkey;
								this.gotsymkey = true;
								byte[] key = this.rsain.Decrypt( inbuf, false );
								// The key changes and is acknowledged under the lock that each send holds, so
								// that no message under the old key follows the acknowledgement. Later keys
								// change on a thread of their own, so that this thread goes on reading while
								// a send waits for the other end to read.
								WaitCallback change = delegate
								{
									lock ( this.SyncRoot )
									{
										if ( null == this.desout ) return;
										this.desout.Key = key;
										byte[] ack = new byte[] { 0 };
										this.Send( ack, 0, 1, WireProtocolMessageType.SymKeyXchgAck );
									}
								};
								if ( firstKey ) change( null ); else ThreadPool.QueueUserWorkItem( change );

								// The first key completes the handshake. The session becomes
								// Opened and the abort timer stops. A client raises OnOpened and
								// signals waiters; an accepted child moves into its server's
								// downlinks instead. The child is added only while the server is
								// still Opened.
								if ( firstKey )
								{
									this.SetStatus( ConnectionStatus.Opened );
									if ( null != this.zombiekill )
									{
										this.zombiekill.Change( -1, -1 );
										this.zombiekill.Dispose();
										this.zombiekill = null;
									}

									if ( null == this.server )
									{
									    this.OnOpened( EventArgs.Empty );
									    this.openedClosed.Set();
									}
									else
									{
										// Moves from zombies to downlinks under the server's lock, which
										// Close holds while it closes both, so that none is left open.
										lock ( this.server.SyncRoot )
										{
											lock( this.server.zombies.SyncRoot )
											{
												this.server.zombies.Remove( this );
											}
											if ( ConnectionStatus.Opened == this.server.Status )
											{
												lock ( this.server.downlinks.SyncRoot )
												{
													this.server.downlinks.Add( this );
												}
											}
										}
									}

                                    // Reports the peer's id, which the version string added to the
                                    // subconnection list; for a child this also reaches the
                                    // server.
                                    this.OnConnected( new SubconnectionEventArgs( remoteId ) );
								}
								break;

							case WireProtocolMessageType.PasswordChallenge:
								if ( ! this.gotasymkey )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException( "Password challenge attempted before asymmetric key exchange complete." ) );
									return;
								}

								if ( this.gotchallenge )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Password challenge already received.") );
									return;
								}
		
								if ( PASSWORD_CHALLENGE_LENGTH != this.msglen )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Password challenge not expected length.") );
									return;
								}
		
								// Answers the challenge without sending the password. buf is
								// filled by GetRandomBytes from the password hash, XORed byte by
								// byte with the challenge, and summed into an int. Byte i is
								// shifted by 8 × (i mod 4), so byte 5 lands in bits 8–15. Only the
								// 4-byte result is sent.
								res = TcpConnection.HashString( this.password );
								buf = new byte[ PASSWORD_CHALLENGE_LENGTH ];
                                TcpConnection.GetRandomBytes( res, buf );
								for ( i = 0; i < PASSWORD_CHALLENGE_LENGTH; i++ )
								{
									res += ( buf[ i ] ^ inbuf[ i ] ) << ( 8 * ( i & 3 ) );
								}
                                buf = BitConverter.GetBytes( res );
								this.Send( buf, 0, 4, WireProtocolMessageType.PasswordResponse );
								break;

							case WireProtocolMessageType.PasswordResponse:
								if ( ! this.gotasymkey )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException( "Password response given before asymmetric key exchange complete." ) );
									return;
								}

								if ( this.gotpassword )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Password response already received.") );
									return;
								}
		
								if ( 4 != this.msglen )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Password response not correct size.") );
									return;
								}

								// Computes the expected answer the same way, using this end's own
								// challenge. Only a peer holding the same password produces the
								// same int.
								res = TcpConnection.HashString( this.password );
								buf = new byte[ PASSWORD_CHALLENGE_LENGTH ];
								TcpConnection.GetRandomBytes( res, buf );
                                for ( i = 0; i < PASSWORD_CHALLENGE_LENGTH; i++ )
								{
									res += ( buf[ i ] ^ this.challenge[ i ] ) << ( 8 * ( i & 3 ) );
								}
		
								answer = BitConverter.ToInt32( inbuf, 0 );
								if ( answer != res )
								{
									this.HandleError( "Invalid password.", new SecurityException ("Invalid password.") );
									return;
								}

								// Once the peer is verified, this end sends its inbound IV and
								// first inbound key, then re-keys every NEWSYMKEY_INTERVAL.
								this.gotpassword = true;
								buf = this.rsaout.Encrypt( this.desin.IV, false );
		
								this.Send( buf, 0, buf.Length, WireProtocolMessageType.SymIvXchg );
								this.SendNewDESKey( null );

								this.newsymkey = new Timer( new TimerCallback( this.SendNewDESKey ), null, NEWSYMKEY_INTERVAL, NEWSYMKEY_INTERVAL );
								break;

							case WireProtocolMessageType.AsymKeyXchg:
								if ( this.gotasymkey )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Asymmetric key exchange attempted when already complete.") );
									return;
								}

								if ( ! this.gotversionstring )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Asymmetric key exchange attempted before protocol version confirmed.") );
								}

								// The payload is the peer's public key as XML, as exported in
								// InitializeSession. Only the first msglen bytes are read.
								this.rsaout.FromXmlString( Encoding.UTF8.GetString( inbuf, 0, this.msglen ) );
		
								this.gotasymkey = true;
								// Sending the challenge only after the peer's key arrives keeps
								// the challenge and response after the key exchange on both sides.
								this.Send( this.challenge, 0, this.challenge.Length, WireProtocolMessageType.PasswordChallenge );
								break;

							// The peer has switched to the key from SendNewDESKey. Its
							// acknowledgement is written under the same lock as its sends, so
							// every later message uses the new key. Swapping here, in message
							// order, changes the decrypting key exactly at that boundary. The old
							// provider gets a new key to become the next pending one.
							case WireProtocolMessageType.SymKeyXchgAck:
								if ( ! this.gotpassword )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException( "Symmetric key exchange acknowledged before asymmetric key exchange complete." ) );
									return;
								}

								swap = this.desin;
								this.desin = this.nextdesin;
								this.nextdesin = swap;
								swap.GenerateKey();
								swap.GenerateKey();
								break;

							case WireProtocolMessageType.VersionString:
								if ( this.gotversionstring )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Already got version string.") );
									return;
								}

								if ( 16 > this.msglen )
								{
									this.HandleError( "Protocol violation.", new ProtocolViolationException ("Version string shorter than its id.") );
									return;
								}

								// The peer's Guid becomes remoteId and is recorded as a
								// subconnection before the type name is compared.
								buf = new byte[ 16 ];
                                Array.Copy( inbuf, 0, buf, 0, 16 );
								this.remoteId = new Guid( buf );
                                this.InnerSubconnectionList.Add( this.remoteId );
		
								typeName = Encoding.UTF8.GetString( inbuf, 16, this.msglen - 16 );
								if ( this.GetType().AssemblyQualifiedName != typeName )
								{
									this.HandleError( "The computer on the other end of the connection is expecting a different wire protocol: " + typeName, new ArgumentException( "Wrong protocol version." ) );
									return;
								}

								this.gotversionstring = true;
								break;
						}

						// Reset/Advance state.
						this.inmode = false;
						this.inbuf = lenbuf;
						this.inlen = 4;
						this.inofs = 0;
						this.intype = WireProtocolMessageType.None;
						next = false;
					}
					else
					{
						// Handle the data length, start receiving underlying data.
						int len = BitConverter.ToInt32( inbuf, 0 );
						this.inofs = 0;
						this.inmode = true;
						this.inlen = len & 0x0fffffff;
                        this.msglen = this.inlen;
						this.intype = (WireProtocolMessageType) ( ( len >> 28 ) & 0xf );

						// Until the version string is accepted, only a VersionString of at most
						// 255 bytes is allowed.
						if ( ! this.gotversionstring &&
							( WireProtocolMessageType.VersionString != this.intype  || this.inlen > 255 ) )
						{
							this.HandleError( "The computer on the other end of the connection does not implement the expected wire protocol.", new ProtocolViolationException( "The other computer sent an incorrectly formatted message, or a message of a different class than is presently allowed." ) );
							autoReceive = false;
							next = false;
						}
						// Before the session is Opened, payloads over 4096 bytes are refused,
						// which limits what an unverified peer can make this end allocate.
						if ( ConnectionStatus.Opened != this.Status &&
							4096 < this.inlen )
						{
							this.HandleError( "The computer on the other end of the connection is attempting to overload this computer with data.", new ProtocolViolationException( "Message bigger than expected." ) );
							autoReceive = false;
							next = false;
						}
						this.inbuf = new byte[ this.inlen ];
	
						if ( 0 == this.inlen ) next = true;
					}
				}
			}
			}
			finally
			{
				// Also on the returns after an error, so that a later Close( true ) waits.
				this.insideReceive = false;
			}

            // The returns inside the dispatch skip this, so a connection that failed mid-message
            // stops reading.
            if ( autoReceive || closeCalledInsideReceive )
            {
			    try
			    {
				    this.socket.BeginReceive( this.inbuf, this.inofs, this.inlen, SocketFlags.None, this.receiver, null );
			    }
			    catch( Exception ex )
			    {
				    this.HandleError( "A network transmission error occured.", ex );
			    }
            }
		}

        /// <summary>
        /// Forwards subconnection events from an accepted child to its server, so the server
        /// reports joins from every downlink.
        /// </summary>
        protected override void OnConnected( SubconnectionEventArgs e )
        {
            base.OnConnected( e );
            if ( null != this.server ) this.server.OnConnected( e );
        }

        protected override void OnDisconnected(SubconnectionEventArgs e)
        {
            base.OnDisconnected(e);
            if (null != this.server) this.server.OnDisconnected(e);
        }

		/// <summary>
		/// Tears down once, on the first thread in. While an open attempt is being retried, it only
		/// closes the socket and reschedules. Otherwise it releases timers and keys, reports every
		/// known subconnection as disconnected, and, for a top-level connection, closes all
		/// children and raises OnClosed. Clearing the key providers makes Send(…, bool) return
		/// early on any later call.
		/// </summary>
		private void HandleError( string message, Exception innerException )
		{
            // if this connection already closed, don't do it again.
			if ( this.Status == ConnectionStatus.Closed ) return;

            // only use the first thread in to dispose of the connection, and
            // kick out everyone else.
            if ( 0 != Interlocked.Exchange( ref insideHandleErrorFlag, 1 ) ) return;

			// Clean up resources.
			if ( null != this.socket )
			{
				this.socket.Close();
				this.socket = null;
			}
			if ( null != this.firewall )
			{
				this.firewall.Dispose();
				this.firewall = null;
			}
			if ( null != this.zombiekill )
			{
				this.zombiekill.Change( -1, -1 );
				this.zombiekill.Dispose();
				this.zombiekill = null;
			}
			// retryTimer exists only during open attempts. With retryCount 3, the first failure
			// leaves 2 and retries, the second leaves 1 and retries, and the third reaches 0 and
			// closes fully, giving three attempts in all.
			if ( null != this.retryTimer )
			{
				this.retryCount--;
				if ( this.retryCount > 0 )
				{
				    // The flag is cleared so that the next attempt's failure can run this method
				    // again.
				    this.retryTimer.Change( this.retryInterval, 0 );
                    // stop using the error flag now that we'll reuse the error machinery from inside.
                    Interlocked.Exchange( ref insideHandleErrorFlag, 0 );
                    return;
				}
				else
				{
				    this.retryTimer.Dispose();
				    this.retryTimer = null;
				}
			}
			if ( null != this.newsymkey )
			{
				this.newsymkey.Dispose();
				this.newsymkey = null;
			}
			if ( null != this.rsain )
			{
				this.rsain.Clear();
				this.rsain = null;
			}
			if ( null != this.rsaout )
			{
				this.rsaout.Clear();
				this.rsaout = null;
			}
			if ( null != this.desin )
			{
				this.desin.Clear();
				this.desin = null;
			}
			if ( null != this.desout )
			{
				this.desout.Clear();
				this.desout = null;
			}
			if ( null != this.nextdesin )
			{
				this.nextdesin.Clear();
				this.nextdesin = null;
			}

			// An accepted child is removed from both of its server's lists and only reports its
			// subconnections gone. The server itself stays open.
			if ( null != this.server )
			{
				// Clean up
				this.SetStatus( ConnectionStatus.Closed );
				this.openedClosed.Set();

				lock ( this.server.downlinks.SyncRoot )
				{
					this.server.downlinks.Remove( this );
				}
				lock ( this.server.zombies.SyncRoot )
				{
					this.server.zombies.Remove( this );
				}

				// The list is copied and cleared under its lock, and the events are raised outside
				// it so that handlers are not run while it is held.
				GuidCollection connections;
				lock ( this.InnerSubconnectionList.SyncRoot )
				{
					connections = this.InnerSubconnectionList.Clone() as GuidCollection;
                    this.InnerSubconnectionList.Clear();
				}
				foreach ( Guid id in connections ) this.OnDisconnected( new SubconnectionEventArgs( id ) );
			}
			else
			{
				// Clean up downlinks
				GuidCollection connections;
				lock ( this.InnerSubconnectionList.SyncRoot )
				{
					connections = this.InnerSubconnectionList.Clone() as GuidCollection;
                    this.InnerSubconnectionList.Clear();
				}
				foreach ( Guid id in connections ) this.OnDisconnected( new SubconnectionEventArgs( id ) );

				ArrayList sweep;
				
				// Clean up zombies
				lock ( this.zombies.SyncRoot )
				{
					sweep = this.zombies.Clone() as ArrayList;
					this.zombies.Clear();
				}
				// Children are closed without waiting; waiting here could block the thread
				// handling this error.
				foreach ( TcpConnection zomb in sweep )
				{
					zomb.Close( false );
				}
				
				// Close downlinks
				lock ( this.downlinks.SyncRoot )
				{
					sweep = this.downlinks.Clone() as ArrayList;
					this.downlinks.Clear();
				}
				foreach ( TcpConnection link in sweep )
				{
					link.Close( false );
				}

				// Clean up
				DisconnectedEventArgs e = new DisconnectedEventArgs( message, innerException, ConnectionStatus.Closing == this.Status );
				e.RetryCount = RETRY_REPEAT_COUNT;
				e.RetryTimeout = RETRY_TIMER_DELAY;
				this.SetStatus( ConnectionStatus.Closed );
				e.Retry = false;
				this.OnClosed( e );
				// openedClosed is reset first, so waiters keep blocking if a retry follows and are
				// released only when no retry is made.
				this.openedClosed.Reset();
				this.SetConnectionType( ConnectionType.None );

				// Retry?
				if ( e.CanRetry )
				{
					this.SetStatus( ConnectionStatus.Retrying );
					this.retryCount = e.RetryCount;
					this.retryInterval = e.RetryTimeout;
					// Due time 0 starts the first new attempt at once.
					this.retryTimer = new Timer( new TimerCallback( this.retryTimer_Elapsed ), null, 0, 0 );
				}
				else
				{
					this.openedClosed.Set();
				}
			}

            // Repudiate the ErrorInProgress semaphore
            Interlocked.Exchange( ref insideHandleErrorFlag, 0 );
		}

		/// <summary>
		/// Encrypts one message for this peer with desout and writes it, all under SyncRoot, so a
		/// key change from SymKeyXchg cannot fall between encrypting and sending.
		/// </summary>
		private void Send( byte[] buf, int ofs, int len, bool encrypted )
		{
            encrypted = true;
			ICryptoTransform t;
			lock( this.SyncRoot )
			{
				// A downlink that closed after the server chose it has no key left.
				if ( null == this.desout ) return;
			    t = this.desout.CreateEncryptor();
			    try
			    {
				    buf = t.TransformFinalBlock( buf, ofs, len );
				    ofs = 0;
				    len = buf.Length;
			    }
			    finally
			    {
			        if (t != null) t.Dispose();
			    }
				// Written under the same hold, so that no message under an old key follows a key change.
				this.Send( buf, ofs, len, encrypted ? WireProtocolMessageType.Encrypted : WireProtocolMessageType.Unencrypted );
			}
		}

		/// <summary>
		/// Acts only while Opened, Retrying or Opening. An open top-level client half-closes its
		/// send side. The peer then closes, and the pending receive gets 0 bytes, so HandleError
		/// reports a graceful close and signals openedClosed. An open accepted child is torn down
		/// at once. A server, or a connection still opening, closes its socket and children here
		/// and raises OnClosed itself.
		/// </summary>
		public override void Close(bool wait)
		{
            bool exited = false;
			Monitor.Enter( this.SyncRoot );
			try
			{
			if ( ConnectionStatus.Opened == this.Status ||
				ConnectionStatus.Retrying == this.Status ||
                ConnectionStatus.Opening == this.Status)
			{
				this.openedClosed.Reset();
				if ( null != this.retryTimer )
				{
					this.retryTimer.Dispose();
					this.retryTimer = null;
				}

                if (ConnectionType.Client == this.ConnectionType && ConnectionStatus.Opening != this.Status)
                {
					this.SetStatus( ConnectionStatus.Closing );
					// The lock is released before HandleError or the shutdown, so the event
					// handlers run without it.
					Monitor.Exit( this.SyncRoot );
                    exited = true;

                    if ( null != this.server )
                    {
						this.HandleError( "The downlink client is being forced to close.", null );
                    }
                    else
					{
						// The receive thread may close the socket meanwhile (HandleError): then the close is under way.
						Socket socket = this.socket;
						try { if ( null != socket ) socket.Shutdown( SocketShutdown.Send ); }
						catch ( ObjectDisposedException ) { }
					}
                }
                else
                {
					this.SetStatus( ConnectionStatus.Closing );

					// Clean up resources.
					if ( null != this.socket )
					{
						this.socket.Close();
						this.socket = null;
					}
					if ( null != this.firewall )
					{
						this.firewall.Dispose();
						this.firewall = null;
					}

					ArrayList children;
					lock ( this.zombies.SyncRoot )
					{
						children = this.zombies.Clone() as ArrayList;
						this.zombies.Clear();
					}
					foreach ( TcpConnection child in children )
					{
						child.Close( false );
					}

					lock ( this.downlinks.SyncRoot )
					{
						children = this.downlinks.Clone() as ArrayList;
						this.downlinks.Clear();
					}
					// Only downlinks get the caller's wait; zombies, still in their handshake, are
					// closed without waiting.
					foreach ( TcpConnection child in children )
					{
						child.Close( wait );
					}

					this.SetStatus( ConnectionStatus.Closed );
					Monitor.Exit( this.SyncRoot );
                    exited = true;

					DisconnectedEventArgs e = new DisconnectedEventArgs( "The server connection was closed after all downlink connections were closed gracefully.", null, true );
					e.RetryCount = RETRY_REPEAT_COUNT;
					e.RetryTimeout = RETRY_TIMER_DELAY;

					this.OnClosed( e );

                    this.SetConnectionType( ConnectionType.None );

					if ( e.CanRetry )
					{
						this.SetStatus( ConnectionStatus.Retrying );
						this.openedClosed.Reset();
						// openedClosed stays reset while retrying, so waiting here would block
						// until a reopen; the wait is dropped.
						wait = false;
						this.retryCount = e.RetryCount;
						this.retryInterval = e.RetryTimeout;
						this.retryTimer = new Timer( new TimerCallback( this.retryTimer_Elapsed ), null, 0, 0 );
					}
					else
					{
						this.openedClosed.Set();
					}
                }
			}
			}
			finally
			{
                if ( ! exited ) Monitor.Exit( this.SyncRoot );
			}

            // If closing was called from beneath one of the BeginReceive callbacks
            // then the BeginReceive needs to be called again (in modified form) but
            // we don't want to do that yet without calling EndReceive.  So we're
            // just storing information in order to escape from this Close call and
            // allow the thread to return to the BeginReceive callback.
            //
            // Once this occurs it's important that we don't throw any exceptions,
            // since this could disrupt the application which is using this component.
            if ( insideReceive )
            {
                closeCalledInsideReceive = true;
            }
            else if ( wait )
			{
				Connection.WaitWithMessageLoop( this.openedClosed );
			}
		}

		/// <summary>
		/// Signalled when no open or close is pending: set on opening, on a final close, and when
		/// no retry follows. It is reset during Opening, Closing and Retrying.
		/// </summary>
		public override WaitHandle StatusWaitHandle
		{
			get
			{
				return this.openedClosed;
			}
		}

        /// <summary>
        /// Records a subconnection id. Only an Opened client tells its peer with ClientConnected,
        /// so a duplicate id sends nothing. The call is still passed to every downlink, and each
        /// one checks for duplicates itself. The downlink list is copied so that it is not locked
        /// while sending.
        /// </summary>
        public override void Connect( Guid subconnection )
        {
            bool added = false;
            lock ( this.InnerSubconnectionList.SyncRoot )
            {
                if ( ! this.InnerSubconnectionList.Contains( subconnection ) )
                {
                    this.InnerSubconnectionList.Add( subconnection );
                    added = true;
                }
            }

            if ( added &&
                ConnectionType.Client == this.ConnectionType &&
                ConnectionStatus.Opened == this.Status )
            {
                this.Send( subconnection.ToByteArray(), 0, 16, WireProtocolMessageType.ClientConnected );
            }

            ICollection clone;
            lock ( this.downlinks.SyncRoot )
            {
                clone = this.downlinks.Clone() as ICollection;
            }
            foreach ( TcpConnection link in clone )
            {
                link.Connect( subconnection );
            }
        }

        /// <summary>
        /// Mirrors Connect. Removing an unknown id sends nothing, but the call still reaches every
        /// downlink.
        /// </summary>
        public override void Disconnect( Guid subconnection )
        {
            bool subtracted = false;
            lock ( this.InnerSubconnectionList.SyncRoot )
            {
                if ( this.InnerSubconnectionList.Contains( subconnection ) )
                {
                    this.InnerSubconnectionList.Remove( subconnection );
                    subtracted = true;
                }
            }

            if ( subtracted &&
                ConnectionType.Client == this.ConnectionType &&
                ConnectionStatus.Opened == this.Status )
            {
                this.Send( subconnection.ToByteArray(), 0, 16, WireProtocolMessageType.ClientDisconnected );
            }

            ICollection clone;
            lock ( this.downlinks.SyncRoot )
            {
                clone = this.downlinks.Clone() as ICollection;
            }
            foreach ( TcpConnection link in clone )
            {
                link.Disconnect( subconnection );
            }
        }

		/// <summary>
		/// Closes any current session first, waiting if asked. It then marks Opening, resets the
		/// wait handle and runs one open attempt on the thread pool. With wait, it blocks until
		/// OnOpened succeeds or a final failure signals the handle.
		/// </summary>
		public override void Open( bool wait )
		{
			this.Close( wait );
			this.SetStatus( ConnectionStatus.Opening );
			this.openedClosed.Reset();
            ThreadPool.QueueUserWorkItem( new WaitCallback( this.retryTimer_Elapsed ) );
			if ( wait )
			{
				Connection.WaitWithMessageLoop( this.openedClosed );
			}
		}

        /// <summary>
        /// Checks whether this link has a subconnection left after filtering. The list is combined
        /// with &amp; against inclusions and with - against exclusions. A null or empty filter is
        /// skipped, so with neither given, any known subconnection makes this true.
        /// </summary>
        private bool CanSend( GuidCollection exclusions, GuidCollection inclusions )
        {
            if ( null == exclusions ) exclusions = GuidCollection.Empty;
            if ( null == inclusions ) inclusions = GuidCollection.Empty;

            GuidCollection targets = this.InnerSubconnectionList;
            if ( inclusions.Count > 0 )
            {
                targets &= inclusions;
            }
            if ( exclusions.Count > 0 )
            {
                targets -= exclusions;
            }

            return targets.Count > 0;
        }

        /// <summary>
        /// Does nothing unless Opened. A non-empty password forces encryption. A client sends to
        /// its own peer; a server sends to each downlink that passes CanSend. Targets are chosen
        /// under SyncRoot but sent to outside it, each under its own lock.
        /// </summary>
        public override void Send( byte[] buffer, int index, int count, bool encrypted, GuidCollection exclusions, GuidCollection inclusions )
		{
			if ( ConnectionStatus.Opened != Status ) return;

			if ( string.Empty != this.password ) encrypted = true;

			if ( null == buffer )
			{
				throw new ArgumentNullException( "buffer" );
			}
			if ( 0 > index )
			{
				throw new ArgumentOutOfRangeException( "index", index, "index was less than zero." );
			}
			if ( 0 > count )
			{
				throw new ArgumentOutOfRangeException( "count", count, "count was less than zero." );
			}
			// For example, index 2 and count 5 on a 6-byte buffer reach 7, which throws.
			if ( index + count > buffer.Length )
			{
				throw new ArgumentOutOfRangeException( "index + count", index + count, "index + count must be less than or equal to the length of the buffer." );
			}

            ArrayList targets = new ArrayList();
            lock ( this.SyncRoot )
            {
                if ( ConnectionType.Client == this.ConnectionType )
                {
                    if ( this.CanSend( exclusions, inclusions ) )
                    {
                        targets.Add( this );
                    }
                }
                else
                {
				    lock ( this.downlinks.SyncRoot )
				    {
					    foreach ( TcpConnection next in this.downlinks )
					    {
                            if ( next.CanSend( exclusions, inclusions ) )
                            {
                                targets.Add( next );
                            }
					    }
				    }
                }
            }

            foreach( TcpConnection next in targets )
            {
                next.Send( buffer, index, count, encrypted );
            }
		}

	    /// <summary>
	    /// Listening socket for a server and connected socket for a client or child; null after
	    /// teardown.
	    /// </summary>
	    private Socket socket;
		private WindowsFirewall firewall;
		/// <summary>
		/// The listening connection that accepted this one; null for connections the application
		/// created.
		/// </summary>
		private TcpConnection server;
		private AsyncCallback acceptor;
		private AsyncCallback receiver;
		private AsyncCallback connector;
		private Timer retryTimer;
		/// <summary>
		/// Attempts left while opening; HandleError counts it down and socket_Connect clears it.
		/// </summary>
		private int retryCount;
		private int retryInterval;
		/// <summary>
		/// Taken from the URL; both ends must hold the same value for the challenge answers to
		/// match.
		/// </summary>
		private string password;
		private Timer newsymkey;
		private Timer zombiekill;
		private bool gotasymkey;
		private bool gotsymkey;
		private bool gotversionstring;
		private bool gotpassword;
		private bool gotchallenge;
		/// <summary>
		/// The random bytes this end sent; the peer's PasswordResponse is checked against them.
		/// </summary>
		private byte[] challenge;
        private bool inmode;
        private byte[] inbuf, lenbuf;
        private int inofs;
        private int inlen;
        /// <summary>
        /// Length of the payload being read. It stays fixed while inlen counts the bytes still
        /// missing.
        /// </summary>
        private int msglen;
        private WireProtocolMessageType intype;
		private RSACryptoServiceProvider rsain;
		private RSACryptoServiceProvider rsaout;
		private DESCryptoServiceProvider desin;
		private DESCryptoServiceProvider desout;
		private DESCryptoServiceProvider nextdesin;
	    /// <summary>
	    /// Accepted children still in their handshake; a child moves from here to downlinks on its
	    /// first SymKeyXchg.
	    /// </summary>
	    private ArrayList zombies;
		private ArrayList downlinks;
	    private ManualResetEvent openedClosed;
	    /// <summary>
	    /// The peer's Guid from its version string; it tags received data and connect events.
	    /// </summary>
	    private Guid remoteId;

		// wire protocol
		private enum WireProtocolMessageType
		{
			/// <summary>
			/// Every value fits in the header's top 4 bits; None marks that no message is being
			/// read.
			/// </summary>
			None = 0x00,
			Unencrypted = 0x01,
			Encrypted = 0x02,
			SymIvXchg = 0x03,
			SymKeyXchg = 0x04,
			SymKeyXchgAck = 0x05,
			AsymKeyXchg = 0x06,
			VersionString = 0x07,
			ClientConnected = 0x08,
			ClientDisconnected = 0x09,
			PasswordChallenge = 0x0a,
			PasswordResponse = 0x0b
		}
	}
}
