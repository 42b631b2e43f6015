using System;
using System.Windows.Forms;

namespace MeldaRel.GTNetworking
{
	/// <summary>
	/// Shows how far the checksums of a large file have got.
	/// </summary>
	public class CrcChecksumProgressForm : Form
	{
		private ProgressBar progressBar;

		public CrcChecksumProgressForm()
		{
			this.progressBar = new ProgressBar();
			this.progressBar.Dock = DockStyle.Fill;
			this.progressBar.Maximum = 1000;
			this.Controls.Add( this.progressBar );
			this.ClientSize = new System.Drawing.Size( 300, 24 );
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Text = "Computing checksums...";
		}

		/// <summary>
		/// The share done, from 0 to 1.
		/// </summary>
		public decimal Progress
		{
			get { return (decimal) this.progressBar.Value / this.progressBar.Maximum; }
			set
			{
				this.progressBar.Value = (int) ( value * this.progressBar.Maximum );
				Application.DoEvents();
			}
		}
	}
}
