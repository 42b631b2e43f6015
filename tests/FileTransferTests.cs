/*
 * Tests FileTransfer values shared through SharedDictionary. Three stations open on one URL:
 * server, a and b. A transfer stored in a's dictionary uploads the file, and the copy that b
 * receives downloads it through SaveAs. The tests check the bytes, pause and resume,
 * block-by-block comparison, cancellation when the entry or the server goes, and
 * FileTransferControl's list and menu items, which are reached by reflection. Each test gets its
 * own URL and temporary directory, and Dispose removes both.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MeldaRel.GTNetworking;
using Xunit;

/// <summary>
/// Keeps these tests in one collection with the video chat tests, so that their forms never run
/// together.
/// </summary>
[Collection( "Windows Forms" )]
public class FileTransferTests : IDisposable
{
	/// <summary>
	/// xUnit builds the class anew for each test, so every test gets a fresh port and directory.
	/// </summary>
	string url = LinkTests.Url();
	string dir = Path.Combine( Path.GetTempPath(), "ft" + Guid.NewGuid().ToString( "N" ) );
	SharedDictionary server, a, b;

	/// <summary>
	/// The server opens first, because the first station opened on a URL takes the server role.
	/// </summary>
	public FileTransferTests()
	{
		Directory.CreateDirectory( dir );
		server = DictionaryTests.Open( url );
		a = DictionaryTests.Open( url );
		b = DictionaryTests.Open( url );
	}

	/// <summary>
	/// Closes the stations in the reverse order of opening, server last, then deletes the directory
	/// with everything written into it.
	/// </summary>
	public void Dispose()
	{
		b.Close();
		a.Close();
		server.Close();
		Directory.Delete( dir, true );
	}

	/// <summary>
	/// Random content makes a wrong or misplaced block show up in the byte comparison.
	/// </summary>
	byte[] MakeFile( string name, int length )
	{
		byte[] data = new byte[length];
		new Random().NextBytes( data );
		File.WriteAllBytes( Path.Combine( dir, name ), data );
		return data;
	}

	// Client A uploads the file; returns B's copy once the server holds the whole file.
	FileTransfer Upload( string name )
	{
		FileTransfer up = new FileTransfer( Path.Combine( dir, name ) );
		a["/" + name] = up;
		// Waits for a's upload to finish and for b to hold the entry. The next wait is for the
		// server's copy, so that b's download finds the whole file there.
		LinkTests.WaitFor( () => FileTransferStatus.Completed == up.Status && b.Contains( "/" + name ) );
		LinkTests.WaitFor( () => FileTransferStatus.Completed == ( (FileTransfer) server["/" + name] ).Status );
		return (FileTransfer) b["/" + name];
	}

	[Fact]
	public void UploadThenDownload()
	{
		// Zero length checks that an empty file still completes and writes an empty target.
		foreach ( int length in new int[] { 100000, 0 } )
		{
			string name = "f" + length + ".bin";
			byte[] data = MakeFile( name, length );
			FileTransfer down = Upload( name );
			Assert.Equal( FileTransferDirection.Download, down.Direction );
			string target = Path.Combine( dir, "copy-" + name );
			int changes = 0;
			down.StatusChanged += ( s, e ) => changes++;
			down.SaveAs( target );
			LinkTests.WaitFor( () => FileTransferStatus.Completed == down.Status );
			Assert.Equal( data, File.ReadAllBytes( target ) );
			// StatusChanged fires at least once on the way to Completed.
			Assert.True( changes > 0 );
		}
	}

	[Fact]
	public void PausedDownloadResumesAndCompletes()
	{
		byte[] data = MakeFile( "big.bin", 3000000 );
		FileTransfer down = Upload( "big.bin" );
		string target = Path.Combine( dir, "copy.bin" );
		// Paused once the first block has come: the source's answer to SaveAs sets Transferring.
		EventHandler pause = null;
		// The handler detaches itself before pausing, so that Progress after Resume does not pause
		// the download again.
		pause = ( s, e ) => { down.Progress -= pause; down.Pause(); };
		down.Progress += pause;
		down.SaveAs( target );
		LinkTests.WaitFor( () => FileTransferStatus.Paused == down.Status );
		// Gives blocks already on their way time to land, then checks that the pause stopped short
		// of the whole file.
		System.Threading.Thread.Sleep( 300 );
		Assert.True( down.BytesTransferred < data.Length );
		down.Resume();
		LinkTests.WaitFor( () => FileTransferStatus.Completed == down.Status );
		Assert.Equal( data, File.ReadAllBytes( target ) );
	}

	[Fact]
	public void DownloadFetchesOnlyTheBlocksThatDiffer()
	{
		// Three blocks of 32768 bytes. Byte 40000 lies in the second block (32768 to 65535), so
		// only that block differs.
		byte[] data = MakeFile( "three.bin", 3 * 32768 );
		FileTransfer down = Upload( "three.bin" );
		byte[] partial = (byte[]) data.Clone();
		partial[40000] ^= 1;
		string target = Path.Combine( dir, "copy.bin" );
		// The target already holds the file except for one bit, so SaveAs compares blocks and
		// fetches only the second one.
		File.WriteAllBytes( target, partial );
		int blocks = 0;
		down.Progress += ( s, e ) => blocks++;
		down.SaveAs( target );
		LinkTests.WaitFor( () => FileTransferStatus.Completed == down.Status );
		Assert.Equal( data, File.ReadAllBytes( target ) );
		// One Progress event means exactly one block was fetched.
		Assert.Equal( 1, blocks );
	}

	[Fact]
	public void DownloadIsCancelledWhenItsEntryGoes()
	{
		MakeFile( "gone.bin", 200000 );
		FileTransfer down = Upload( "gone.bin" );
		down.SaveAs( Path.Combine( dir, "copy.bin" ) );
		// The pause keeps the download unfinished when the entry goes.
		down.Pause();
		// Removed at a, the entry leaves b and the server too.
		a.Remove( "/gone.bin" );
		LinkTests.WaitFor( () => ! b.Contains( "/gone.bin" ) && ! server.Contains( "/gone.bin" ) );
		// The entry leaves the dictionary before its copy is told that its source is gone.
		LinkTests.WaitFor( () => FileTransferStatus.Cancelled == down.Status );
	}

	[Fact]
	public void DownloadIsCancelledWhenTheServerGoesMidway()
	{
		MakeFile( "mid.bin", 200000 );
		FileTransfer up = new FileTransfer( Path.Combine( dir, "mid.bin" ) );
		// After the first block the server holds the station up with a slow subscriber, sends the
		// next block and goes: the station's answer to that block fails inside the call that
		// handles it.
		ManualResetEvent gone = new ManualResetEvent( false );
		// Counts the blocks that the server's transfer sends to b. The first block makes b's
		// receive thread wait on /hold. The second closes the server and releases that wait.
		int blocks = 0;
		up.Progress += ( s, e ) =>
		{
			if ( 1 == ++blocks ) server["/hold"] = true;
			else if ( 2 == blocks ) { server.Close(); gone.Set(); }
		};
		Subscription hold = new Subscription();
		hold.Pattern = "/hold";
		// Holds b's notification thread until the server has gone, for at most 10 s.
		hold.Notified += ( s, e ) => gone.WaitOne( 10000 );
		hold.Dictionary = b;
		server["/mid.bin"] = up;
		LinkTests.WaitFor( () => b.Contains( "/mid.bin" ) );
		FileTransfer down = (FileTransfer) b["/mid.bin"];
		down.SaveAs( Path.Combine( dir, "copy.bin" ) );
		// Set once the station has heard that the download is cancelled.
		Assert.True( down.StatusWaitHandle.WaitOne( 10000 ) );
		Assert.Equal( FileTransferStatus.Cancelled, down.Status );
	}

	[Fact]
	public void ControlDeleteRemovesTheEntryEverywhere()
	{
		MakeFile( "del.bin", 10 );
		Upload( "del.bin" );
		FileTransferControl control = new FileTransferControl();
		// The control is never shown, so CreateControl creates its handle here.
		control.CreateControl();
		control.Dictionary = b;
		// The list and the menu items are private fields, read through Field.
		System.Windows.Forms.ListView list = (System.Windows.Forms.ListView) Field( control, "listView1" );
		Assert.Equal( "del.bin", list.Items[0].Text );
		list.Items[0].Selected = true;
		( (System.Windows.Forms.MenuItem) Field( control, "deleteMenuItem" ) ).PerformClick();
		// Delete in b's control removes the entry at the server and at a, and the item leaves the
		// list.
		LinkTests.WaitFor( () => ! server.Contains( "/del.bin" ) && ! a.Contains( "/del.bin" ) );
		Assert.Empty( list.Items );
		control.Dispose();
	}

	[Fact]
	public void ControlPauseAndResumeButtonsFollowTheAction()
	{
		MakeFile( "pr.bin", 3000000 );
		FileTransfer down = Upload( "pr.bin" );
		FileTransferControl control = new FileTransferControl();
		control.CreateControl();
		control.Dictionary = b;
		ListView list = (ListView) Field( control, "listView1" );
		down.SaveAs( Path.Combine( dir, "copy.bin" ) );
		list.Items[0].Selected = true;
		// Pausing enables Resume, and resuming enables Pause again.
		MenuItem pause = (MenuItem) Field( control, "pauseMenuItem" ), resume = (MenuItem) Field( control, "resumeMenuItem" );
		pause.PerformClick();
		Assert.True( resume.Enabled );
		resume.PerformClick();
		Assert.True( pause.Enabled );
		// Set once the control has heard the last status, so that nothing reaches it disposed.
		Assert.True( down.StatusWaitHandle.WaitOne( 30000 ) );
		control.Dispose();
	}

	[Fact]
	public void ControlListChangesOnlyOnItsOwnThread()
	{
		MakeFile( "ui.bin", 3 * 32768 );
		// Kept so that the setting is restored in finally.
		bool check = Control.CheckForIllegalCrossThreadCalls;
		// Under this Mono throws where a control's handle is used off the control's thread.
		Control.CheckForIllegalCrossThreadCalls = true;
		Form form = null;
		ListView list = null;
		ManualResetEvent shown = new ManualResetEvent( false );
		// The form runs on its own STA thread with a message loop, and the test reads the list
		// only through form.Invoke.
		Thread ui = new Thread( () =>
		{
			form = new Form();
			FileTransferControl control = new FileTransferControl();
			form.Controls.Add( control );
			// Watches the server's dictionary, whose entry should show as ui.bin (downloaded) once
			// the upload is complete.
			control.Dictionary = server;
			list = (ListView) Field( control, "listView1" );
			form.Shown += ( s, e ) => shown.Set();
			Application.Run( form );
		} );
		ui.SetApartmentState( ApartmentState.STA );
		ui.Start();
		try
		{
			Assert.True( shown.WaitOne( 20000 ) );
			Upload( "ui.bin" );
			// Runs on the form's thread. Returns null unless the list holds exactly one item.
			Func<object> text = () => 1 == list.Items.Count ? list.Items[0].Text : null;
			LinkTests.WaitFor( () => "ui.bin (downloaded)".Equals( form.Invoke( text ) ) );
		}
		finally
		{
			Control.CheckForIllegalCrossThreadCalls = check;
			// Closing through Invoke ends Application.Run, so that Join can return.
			if ( null != form ) form.Invoke( (Action) form.Close );
			ui.Join( 10000 );
		}
	}

	/// <summary>
	/// Reads a private instance field by name through reflection. A wrong name gives a null
	/// FieldInfo, and the call then throws NullReferenceException.
	/// </summary>
	static object Field( object o, string name )
	{
		return o.GetType().GetField( name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance ).GetValue( o );
	}
}
