using System;
using System.Windows.Forms;

namespace VideoChat
{
	static class Program
	{
		/// <summary>
		/// Starts the school station.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run( new VideoChatSchool() );
		}
	}
}
