// Stand-in for the EasyImages camera library. There is no camera here: CameraClient draws its own
// frames, which change over time; JPEG really encodes and decodes with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace EasyImages
{
	public class CameraEventArgs : EventArgs
	{
		private Bitmap bitmap;

		public CameraEventArgs( Bitmap bitmap )
		{
			this.bitmap = bitmap;
		}

		public Bitmap Bitmap { get { return this.bitmap; } }
	}

	/// <summary>
	/// A camera that raises ReceivedFrame ten times a second, off the UI thread, while started.
	/// </summary>
	public class CameraClient
	{
		public delegate void ReceivedFrameEventHandler( object sender, CameraEventArgs e );

		public event ReceivedFrameEventHandler ReceivedFrame;

		private Timer timer;
		private Bitmap frame;
		private int count;

		/// <summary>
		/// The name picks a camera; there is only the one that draws its own frames.
		/// </summary>
		public CameraClient( string name )
		{
		}

		public void Start()
		{
			if ( null == this.timer ) this.timer = new Timer( new TimerCallback( this.Tick ), null, 0, 100 );
		}

		public void Stop()
		{
			if ( null != this.timer ) this.timer.Dispose();
			this.timer = null;
		}

		/// <summary>
		/// The latest frame; each frame is a new bitmap, never changed once made.
		/// </summary>
		public Bitmap GetFrame()
		{
			if ( null == this.frame ) this.frame = this.MakeFrame();
			return this.frame;
		}

		private void Tick( object state )
		{
			this.frame = this.MakeFrame();
			if ( null != this.ReceivedFrame ) this.ReceivedFrame( this, new CameraEventArgs( this.frame ) );
		}

		// A colour that drifts, with a bar that sweeps across. No text: libgdiplus draws text on
		// one thread at a time only, and frames are made off the UI thread.
		private Bitmap MakeFrame()
		{
			int n = Interlocked.Increment( ref this.count );
			Bitmap b = new Bitmap( 320, 240, PixelFormat.Format32bppArgb );
			using ( Graphics g = Graphics.FromImage( b ) )
			{
				g.Clear( Color.FromArgb( 255, ( n * 5 ) % 256, 128, 255 - ( n * 3 ) % 256 ) );
				g.FillRectangle( Brushes.White, ( n * 8 ) % 320, 0, 16, 240 );
			}
			return b;
		}
	}

	/// <summary>
	/// An image held as JPEG bytes, so that it crosses the network small.
	/// </summary>
	[Serializable]
	public class JPEG
	{
		private byte[] data;

		public JPEG( Image image, int quality )
		{
			ImageCodecInfo jpeg = Array.Find( ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid );
			EncoderParameters parameters = new EncoderParameters( 1 );
			parameters.Param[ 0 ] = new EncoderParameter( Encoder.Quality, (long) quality );
			MemoryStream stream = new MemoryStream();
			image.Save( stream, jpeg, parameters );
			this.data = stream.ToArray();
		}

		/// <summary>
		/// Decodes to a 32-bit bitmap, which Mono's PictureBox draws (it draws no 24-bit image).
		/// </summary>
		public Image GetImage()
		{
			using ( Image decoded = Image.FromStream( new MemoryStream( this.data ) ) )
			{
				return new Bitmap( decoded );
			}
		}
	}
}
