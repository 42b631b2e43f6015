/*
 * Tests SharedDictionary stations that share one URL. Values written at one station reach the
 * others. Subscriptions with patterns report adds, changes and removes. Map values arrive as
 * separate copies. Path names are cleaned of invalid characters. Open and Listen are the helpers
 * that the file transfer and video chat tests also use.
 */
using System;
using System.Collections;
using MeldaRel.GTNetworking;
using Xunit;

public class DictionaryTests
{
	/// <summary>
	/// Sets Url before Open. Fails the test unless the station reports Opened as soon as Open
	/// returns.
	/// </summary>
	internal static SharedDictionary Open( string url )
	{
		SharedDictionary d = new SharedDictionary();
		d.Url = url;
		d.Open();
		Assert.Equal( ConnectionStatus.Opened, d.Status );
		return d;
	}

	/// <summary>
	/// Synchronized, since notifications from the link can arrive on another thread while the test
	/// reads the list. Each entry joins reason, path, value and previous value with spaces, so a
	/// missing previous value leaves a trailing space, as in "Add /abc one ".
	/// </summary>
	internal static ArrayList Listen( SharedDictionary d, string pattern )
	{
		ArrayList heard = ArrayList.Synchronized( new ArrayList() );
		Subscription s = new Subscription();
		s.Pattern = pattern;
		s.Notified += ( sender, e ) => heard.Add( e.Reason + " " + e.Path + " " + e.Value + " " + e.PreviousValue );
		s.Dictionary = d;
		return heard;
	}

	[Fact]
	public void StationsShareValuesAndNotify()
	{
		string url = LinkTests.Url();
		SharedDictionary server = Open( url ), client = Open( url ), later = null;
		try
		{
			Assert.Equal( ConnectionType.ClientServer, server.ConnectionType );
			Assert.Equal( ConnectionType.ClientServer, client.ConnectionType );
			ArrayList heard = Listen( server, "/a*" );
			client["/abc"] = "one";
			// The writer reads its own value back at once, without waiting for the link.
			Assert.Equal( "one", client["/abc"] );
			client["/b"] = true;
			LinkTests.WaitFor( () => true.Equals( server["/b"] ) );
			client["/abc"] = "two";
			LinkTests.WaitFor( () => 2 == heard.Count );
			// The pattern /a* hears /abc twice and never /b. The change carries the old value one
			// as PreviousValue.
			Assert.Equal( new object[] { "Add /abc one ", "Change /abc two one" }, heard.ToArray() );

			server["/c"] = 3;
			LinkTests.WaitFor( () => 3.Equals( client["/c"] ) );

			later = new SharedDictionary();
			later.Url = url;
			// Subscribed before Open, so a value already held by the others when this station
			// joins is reported as an Add.
			ArrayList joined = Listen( later, "/abc" );
			later.Open();
			LinkTests.WaitFor( () => 1 == joined.Count );
			Assert.Equal( "Add /abc two ", joined[0] );

			bool closed = false;
			client.Closed += ( s, e ) => closed = true;
			client.Close();
			// Closed is raised before Close returns.
			Assert.True( closed );
			Assert.Equal( ConnectionStatus.Closed, client.Status );
			Assert.Equal( ConnectionType.None, client.ConnectionType );
		}
		finally
		{
			if ( null != later ) later.Close();
			client.Close();
			server.Close();
		}
	}

	[Fact]
	public void MapCrossesTheLink()
	{
		string url = LinkTests.Url();
		SharedDictionary server = Open( url ), client = Open( url );
		try
		{
			Map map = new Map();
			map["Name"] = "Ann";
			map["Age"] = 7;
			client["/map"] = map;
			LinkTests.WaitFor( () => server.Contains( "/map" ) );
			Map copy = (Map) server["/map"];
			Assert.NotSame( map, copy );
			// Keys of the copy match without regard to case: NAME and age find Name and Age.
			Assert.Equal( "Ann", copy["NAME"] );
			Assert.Equal( 7, copy["age"] );
		}
		finally
		{
			client.Close();
			server.Close();
		}
	}

	[Fact]
	public void PatternsMatchWithinOnePathPart()
	{
		SharedDictionary d = new SharedDictionary();
		ArrayList star = Listen( d, "/*" ), one = Listen( d, "/a.b" ), mid = Listen( d, "/x*z/y" );
		foreach ( string key in new string[] { "/a.b", "/axb", "/a/b", "/xz/y", "/xyyz/y", "/x/z/y" } ) d[key] = 1;
		Assert.Equal( new object[] { "Add /a.b 1 ", "Add /axb 1 " }, star.ToArray() );
		Assert.Equal( new object[] { "Add /a.b 1 " }, one.ToArray() );
		Assert.Equal( new object[] { "Add /xz/y 1 ", "Add /xyyz/y 1 " }, mid.ToArray() );
	}

	[Fact]
	public void RemoveNotifiesAndLeavingEndsTheSubscription()
	{
		SharedDictionary d = new SharedDictionary();
		d["/a"] = "x";
		Subscription s = new Subscription();
		ArrayList heard = new ArrayList();
		s.Pattern = "/*";
		s.Notified += ( sender, e ) => heard.Add( e.Reason + " " + e.Path + " " + e.Value + " " + e.PreviousValue );
		s.SubscriptionChanged += ( sender, e ) => heard.Add( "Subscription " + e.Reason );
		s.Dictionary = d;
		// Removing a missing key a second time raises nothing. The one Remove notification has an
		// empty value and x as its previous value.
		d.Remove( "/a" );
		d.Remove( "/a" );
		Assert.False( d.Contains( "/a" ) );
		// Dispose detaches the subscription and reports it once as a Remove, so the later write to
		// /b goes unheard.
		s.Dispose();
		d["/b"] = "y";
		Assert.Equal( new object[] { "Add /a x ", "Remove /a  x", "Subscription Remove" }, heard.ToArray() );
	}

	[Fact]
	public void ReplaceInvalidCharsKeepsOnePathPart()
	{
		// Slash, star, colon and tab each become the replacement character and the dot stays,
		// which leaves a single path part.
		Assert.Equal( "a_b_c_d_e.txt", SharedDictionary.Path.ReplaceInvalidChars( "a/b*c:d\te.txt", '_' ) );
	}
}
