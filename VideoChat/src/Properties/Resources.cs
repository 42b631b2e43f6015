using System.Drawing;

namespace VideoChat.Properties
{
	/// <summary>
	/// The button images, embedded in the program (blank placeholders).
	/// </summary>
	internal static class Resources
	{
		internal static Bitmap play { get { return Load( "play.png" ); } }

		internal static Bitmap stop { get { return Load( "stop.png" ); } }

		private static Bitmap Load( string name )
		{
			return new Bitmap( typeof( Resources ).Assembly.GetManifestResourceStream( "VideoChat.Properties." + name ) );
		}
	}
}
