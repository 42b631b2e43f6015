/*
 * Tests the VideoChatSchool form through a second station, home, on the same named URL. The form
 * runs on its own STA thread. Home's subscription to /Server* logs each notification as
 * path=value, so tests wait for entries such as /ServerIsHere=True. Field reaches the form's
 * private controls and state by reflection, and OnUi runs code on the form's thread through
 * Invoke. SHAREDPHIDGETS_ATTACHED is set before the form is built and cleared in Dispose.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using EasyImages;
using MeldaRel.GTNetworking;
using MeldaRel.SharedPhidgets;
using VideoChat;
using Xunit;

// The school station as Program starts it, on a UI thread of its own, with the home end as a
// second station at the same URL.
[Collection( "Windows Forms" )]
public class VideoChatTests : IDisposable
{
	/// <summary>
	/// A named port, the same for every test in this class.
	/// </summary>
	const string Url = "tcp://localhost:TwinnedMediaSpace";
	VideoChatSchool form;
	Thread ui;
	SharedDictionary home;
	/// <summary>
	/// Synchronized, because notifications are added from the link's threads while the test reads.
	/// </summary>
	ArrayList heard = ArrayList.Synchronized( new ArrayList() );

	/// <summary>
	/// With homeFirst, home opens before the form, takes the server role and the school joins it.
	/// Otherwise the form's station opens first.
	/// </summary>
	void Start( bool attached = false, bool homeFirst = false )
	{
		Environment.SetEnvironmentVariable( "SHAREDPHIDGETS_ATTACHED", attached ? "1" : null );
		// The null check keeps a home that the test opened itself.
		if ( homeFirst && null == home ) OpenHome();
		ManualResetEvent shown = new ManualResetEvent( false );
		ui = new Thread( () =>
		{
			form = new VideoChatSchool();
			form.Shown += ( s, e ) => shown.Set();
			Application.Run( form );
		} );
		ui.SetApartmentState( ApartmentState.STA );
		ui.Start();
		// Home opens only after the form is shown.
		Assert.True( shown.WaitOne( 20000 ) );
		if ( ! homeFirst ) OpenHome();
	}

	void OpenHome()
	{
		home = new SharedDictionary();
		home.Url = Url;
		Subscription s = new Subscription();
		// Only the school's /Server entries are heard.
		s.Pattern = "/Server*";
		// Images are logged as JPEG and other values as their text.
		s.Notified += ( sender, e ) => heard.Add( e.Path + "=" + ( e.Value is JPEG ? "JPEG" : e.Value ) );
		s.Dictionary = home;
		// Subscribed before Open, so entries that the school already holds are heard as adds.
		home.Open();
	}

	public void Dispose()
	{
		// The home end leaves first, so that the named port is free again for the next test.
		if ( null != home ) home.Close();
		if ( null != form ) OnUi( () => form.Close() );
		ui.Join( 10000 );
		Environment.SetEnvironmentVariable( "SHAREDPHIDGETS_ATTACHED", null );
	}

	/// <summary>
	/// Runs f on the form's thread and returns its result to the test thread.
	/// </summary>
	object OnUi( Func<object> f ) { return form.Invoke( f ); }

	void OnUi( Action a ) { form.Invoke( a ); }

	/// <summary>
	/// Reads a private field of the form. The test thread reads flags such as twoWayTransmitting
	/// directly, and controls only inside OnUi.
	/// </summary>
	T Field<T>( string name )
	{
		return (T) typeof( VideoChatSchool ).GetField( name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance ).GetValue( form );
	}

	void Click( string button ) { OnUi( () => Field<Button>( button ).PerformClick() ); }

	/// <summary>
	/// Counts exact matches, so frames heard so far can be compared with a later count.
	/// </summary>
	int Count( string entry ) { return Array.FindAll( heard.ToArray(), h => entry.Equals( h ) ).Length; }

	void WaitHeard( string entry ) { LinkTests.WaitFor( () => heard.Contains( entry ) ); }

	[Fact]
	public void StartsAsServerWithALiveMirror()
	{
		Start();
		SharedDictionary sd = Field<SharedDictionary>( "SD" );
		Assert.Equal( ConnectionStatus.Opened, sd.Status );
		Assert.Equal( ConnectionType.ClientServer, home.ConnectionType );
		// The school starts out not here.
		Assert.Equal( false, home["/ServerIsHere"] );
		PictureBox mirror = Field<PictureBox>( "mirrorDisplay" );
		Image first = null;
		LinkTests.WaitFor( () => null != ( first = (Image) OnUi( () => mirror.Image ) ) );
		// A later read must return a different Image object, which shows that the mirror keeps
		// updating.
		LinkTests.WaitFor( () => first != OnUi( () => mirror.Image ) );
	}

	[Fact]
	public void ControlsReachTheOtherStation()
	{
		Start();
		// Drops what was heard while joining, so each wait below needs a fresh notification.
		heard.Clear();
		WaitHeard( "/ServerImage=JPEG" );
		OnUi( () => Field<RadioButton>( "hereRadiobutton" ).Checked = true );
		WaitHeard( "/ServerIsHere=True" );
		OnUi( () => Field<TextBox>( "visitorTextBox" ).Text = "Ann" );
		WaitHeard( "/ServerCallerID=Ann" );
		OnUi( () => Field<TextBox>( "visitorTextBox" ).Text = "" );
		// An empty visitor name is published as --.
		LinkTests.WaitFor( () => "--".Equals( home["/ServerCallerID"] ) );
		Click( "stopButton" );
		WaitHeard( "/ServerCameraCapturing=False" );
		// With the camera stopped, the centre pixel (160, 120) of the published image is grey: red
		// and blue lie within 8 of 96.
		Color stopped = ( (Bitmap) ( (JPEG) home["/ServerImage"] ).GetImage() ).GetPixel( 160, 120 );
		Assert.True( Math.Abs( stopped.R - 96 ) < 8 && Math.Abs( stopped.B - 96 ) < 8, stopped.ToString() );
		Click( "playButton" );
		WaitHeard( "/ServerCameraCapturing=True" );
		OnUi( () => Field<RadioButton>( "notHereRadiobutton" ).Checked = true );
		WaitHeard( "/ServerIsHere=False" );
		// Awareness frames come every 3 s while nobody talks.
		int frames = Count( "/ServerImage=JPEG" );
		LinkTests.WaitFor( () => Count( "/ServerImage=JPEG" ) > frames );
	}

	[Fact]
	public void BothHereAndCapturingTransmitBothWays()
	{
		Start();
		OnUi( () => Field<RadioButton>( "hereRadiobutton" ).Checked = true );
		home["/ClientCameraCapturing"] = true;
		home["/ClientIsHere"] = true;
		// Both here and both capturing turns on two-way transmission.
		LinkTests.WaitFor( () => Field<bool>( "twoWayTransmitting" ) );
		// Five frames well within one awareness interval (3 s).
		int frames = Count( "/ServerImage=JPEG" );
		DateTime start = DateTime.Now;
		LinkTests.WaitFor( () => Count( "/ServerImage=JPEG" ) >= frames + 5 );
		Assert.True( DateTime.Now - start < TimeSpan.FromSeconds( 2.5 ) );

		Bitmap orange = new Bitmap( 32, 32 );
		using ( Graphics g = Graphics.FromImage( orange ) ) g.Clear( Color.Orange );
		home["/ClientImage"] = new JPEG( orange, 90 );
		PictureBox video = Field<PictureBox>( "videoDisplay" );
		LinkTests.WaitFor( () => null != OnUi( () => video.Image ) );
		// The orange frame sent from home is shown with red above 200.
		Assert.True( ( (Bitmap) OnUi( () => video.Image ) ).GetPixel( 16, 16 ).R > 200 );
		WaitHeard( "/ServerPing=ping!" );
	}

	[Fact]
	public void AttachedBoardsDrivePresenceCameraAndLight()
	{
		Start( attached: true );
		InterfaceKit kit = Field<InterfaceKit>( "interfaceKit1" );
		Servo servo = Field<Servo>( "servo1" );
		RFID rfid = Field<RFID>( "rfid1" );
		// With boards attached, the here buttons are disabled and presence comes from sensor 0.
		Assert.False( (bool) OnUi( () => Field<RadioButton>( "hereRadiobutton" ).Enabled ) );
		home["/TwinMediaRFIDS/t1"] = "Ann";
		// The tag is looked up in the school's copy, which the school's receive thread fills.
		LinkTests.WaitFor( () => Field<SharedDictionary>( "SD" ).Contains( "/TwinMediaRFIDS/t1" ) );

		// A reading of 50 on sensor 0 counts as present. A reading of 150 later counts as absent.
		OnUi( () => kit.RaiseSensorChange( 0, 50 ) );
		WaitHeard( "/ServerIsHere=True" );
		OnUi( () => rfid.RaiseTag( "t1" ) );
		WaitHeard( "/ServerCallerID=Ann" );
		// A tag missing from /TwinMediaRFIDS gives the caller ID Visitor.
		OnUi( () => rfid.RaiseTag( "unknown" ) );
		LinkTests.WaitFor( () => "Visitor".Equals( home["/ServerCallerID"] ) );

		home["/ClientCameraCapturing"] = true;
		home["/ClientIsHere"] = true;
		LinkTests.WaitFor( () => Field<bool>( "twoWayTransmitting" ) );
		Thread.Sleep( 600 );
		// Output 2, the light, is on during two-way transmission.
		Assert.True( kit.Outputs[2].State );

		// Five readings of 220 on sensor 1 stop the camera, turn the servo to 180 and switch the
		// light off.
		for ( int i = 0; i < 5; i++ ) OnUi( () => kit.RaiseSensorChange( 1, 220 ) );
		WaitHeard( "/ServerCameraCapturing=False" );
		Assert.Equal( 180, servo.Motors[0].Position );
		Assert.False( kit.Outputs[2].State );
		// One 220 and then a 100 break the run, so four more 220s leave the camera off and only
		// the fifth in a row starts it again, with the servo back at 0.
		OnUi( () => kit.RaiseSensorChange( 1, 220 ) );
		OnUi( () => kit.RaiseSensorChange( 1, 100 ) );
		for ( int i = 0; i < 4; i++ ) OnUi( () => kit.RaiseSensorChange( 1, 220 ) );
		Assert.False( Field<bool>( "cameraCapturing" ) );
		OnUi( () => kit.RaiseSensorChange( 1, 220 ) );
		WaitHeard( "/ServerCameraCapturing=True" );
		Assert.Equal( 0, servo.Motors[0].Position );

		OnUi( () => kit.RaiseSensorChange( 0, 150 ) );
		WaitHeard( "/ServerIsHere=False" );
		// Leaving clears the caller ID to --.
		LinkTests.WaitFor( () => "--".Equals( home["/ServerCallerID"] ) );
	}

	[Fact]
	public void BoardAttachedAfterTheStartDrivesPresence()
	{
		Start();
		// An auto-attaching kit may attach once the form is up.
		Environment.SetEnvironmentVariable( "SHAREDPHIDGETS_ATTACHED", "1" );
		OnUi( () => Field<InterfaceKit>( "interfaceKit1" ).RaiseSensorChange( 0, 50 ) );
		WaitHeard( "/ServerIsHere=True" );
	}

	[Fact]
	public void OtherStationsFlagsFromBeforeTheSchoolJoinedStay()
	{
		OpenHome();
		// Home's flags are set before the school joins.
		home["/ClientIsHere"] = true;
		home["/ClientCameraCapturing"] = true;
		Start( homeFirst: true );
		OnUi( () => Field<RadioButton>( "hereRadiobutton" ).Checked = true );
		LinkTests.WaitFor( () => Field<bool>( "twoWayTransmitting" ) );
		// The school's start does not overwrite the flags that home set earlier.
		Assert.Equal( true, home["/ClientIsHere"] );
		Assert.Equal( true, home["/ClientCameraCapturing"] );
	}

	[Fact]
	public void ClosingPublishesNotCapturing()
	{
		// The home end is the server here, so that the school leaves first.
		Start( homeFirst: true );
		SharedDictionary sd = Field<SharedDictionary>( "SD" );
		// Capturing true comes first, so the later false is the one published while closing.
		WaitHeard( "/ServerCameraCapturing=True" );
		OnUi( () => form.Close() );
		// Cleared so that Dispose does not close the form again.
		form = null;
		WaitHeard( "/ServerCameraCapturing=False" );
		// Closing the form also closes its station.
		Assert.Equal( ConnectionStatus.Closed, sd.Status );
	}

	// checkPresence: two-way transmission only when both are here and both capture; the light
	// is solid then, blinks while this camera captures otherwise, and is off once it does not.
	[Fact]
	public void PresenceStatesDecideTransmissionAndLight()
	{
		Start();
		Label label = Field<Label>( "recordingLabel" );
		SharedDictionary sd = Field<SharedDictionary>( "SD" );
		// Arguments: whether the school is here, whether home is here, whether home captures,
		// whether to press play, the expected light colour and whether two-way transmission is
		// expected.
		Action<bool, bool, bool, bool, Color, bool> check = ( here, otherHere, otherCapturing, play, light, twoWay ) =>
		{
			OnUi( () => Field<RadioButton>( here ? "hereRadiobutton" : "notHereRadiobutton" ).Checked = true );
			if ( play ) Click( "playButton" );
			home["/ClientCameraCapturing"] = otherCapturing;
			home["/ClientIsHere"] = otherHere;
			// Once the school holds the values, the last notification decides as they do.
			LinkTests.WaitFor( () => otherHere.Equals( sd["/ClientIsHere"] ) && otherCapturing.Equals( sd["/ClientCameraCapturing"] )
				&& light == (Color) OnUi( () => label.ForeColor ) && twoWay == Field<bool>( "twoWayTransmitting" ) );
		};
		// Each case follows a solid one, so that the wait sees it decided.
		check( true, true, true, false, Color.Red, true );
		check( true, false, true, false, Color.Goldenrod, false );
		// While the school is here and home is not, the school publishes /WaitingOnHome as true.
		LinkTests.WaitFor( () => true.Equals( home["/WaitingOnHome"] ) );
		check( true, true, true, false, Color.Red, true );
		check( false, true, true, false, Color.Goldenrod, false );
		check( true, true, true, false, Color.Red, true );
		check( false, false, true, false, Color.Goldenrod, false );
		check( true, true, true, false, Color.Red, true );
		check( true, true, false, false, Color.Goldenrod, false );
		check( true, true, true, false, Color.Red, true );
		Click( "stopButton" );
		// With the camera stopped, the light is LightGray and there is no two-way transmission,
		// even when all else holds.
		check( true, true, true, false, Color.LightGray, false );
		// Play restarts capture, which brings back the red light and two-way transmission.
		check( true, true, true, true, Color.Red, true );
	}
}
