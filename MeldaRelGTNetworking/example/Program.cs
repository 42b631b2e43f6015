using System;
using System.Windows.Forms;
using MeldaRel.GTNetworking;

namespace FileTransferExample
{
	/// <summary>
	/// A window listing the file transfers of the SharedDictionary at the URL given on the
	/// command line. The first station at a local URL is the server.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main( string[] args )
		{
			SharedDictionary dictionary = new SharedDictionary();
			dictionary.Url = ( args.Length > 0 ) ? args[0] : "tcp://localhost:FileTransferExample";
			dictionary.Open();

			Form form = new Form();
			form.Text = string.Format( "File transfers at {0} ({1})", dictionary.Url, dictionary.Status );
			FileTransferControl control = new FileTransferControl();
			control.Dock = DockStyle.Fill;
			control.Dictionary = dictionary;
			form.Controls.Add( control );
			form.ClientSize = new System.Drawing.Size( 360, 400 );
			Application.Run( form );
			dictionary.Close();
		}
	}
}
