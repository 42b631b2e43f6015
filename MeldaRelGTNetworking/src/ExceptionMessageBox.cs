/*
 * Reports an exception to the user in a modal dialog, to standard error, or both, and keeps two
 * static flags that carry the user's choices from one call to the next. Show builds the dialog
 * through the private constructor and waits for it to close. It then reads the two check boxes,
 * writes to standard error if logging is on, and ends the process for fatal errors. A fatal
 * exception's details reach standard error exactly once before the exit.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;

namespace MeldaRel.GTNetworking
{
	/// <summary>
	/// Summary description for ExceptionMessageBox.
	/// </summary>
	public class ExceptionMessageBox : System.Windows.Forms.Form
	{
		/// <summary>
		/// Once cleared, no later call shows a dialog, because nothing here sets it back to true.
		/// </summary>
		private static bool showMoreMessages = true;
		private static bool logToConsole = true;

		/// <summary>
		/// Display this form as a message box and log exception to standard error stream
		/// if appropriate.  If the exception is fatal, the application will terminate
		/// after showing the form.
		/// </summary>
		/// <param name="e">The actual exception.</param>
		/// <param name="context">Debugging context.</param>
		/// <param name="fatal">Fatal error.</param>
		/// <param name="evargs">Optional event arguments.</param>
		public static void Show(Exception e, string context, bool fatal, EventArgs evargs)
		{
			// if we need to show this as a dialog, show it
			if (showMoreMessages)
			{
				ExceptionMessageBox msgbox = new ExceptionMessageBox(e, context, fatal, evargs);
				msgbox.ShowDialog();

				// update our static display configuration according to the user's selections
				showMoreMessages = !msgbox.doNotShowCheckBox.Checked;
				// Logging can only turn on when further dialogs are suppressed, so while dialogs
				// keep appearing, non-fatal exceptions are not written to standard error.
				logToConsole = (!showMoreMessages && msgbox.logToConsoleCheckBox.Checked);
				msgbox.Dispose();
			}

			// if we need to log this to console error, do so now
			if (logToConsole)
			{
				System.Console.Error.WriteLine("An unhandled exception of type {0} has occured {1}.", e.GetType().Name, context);
				System.Console.Error.WriteLine("Exception details:");
				System.Console.Error.WriteLine(e.ToString());
				if (null != evargs)
				{
					System.Console.Error.WriteLine("Event Arguments:");
					System.Console.Error.WriteLine(evargs.ToString());
				}
			}

			if (fatal)
			{
				// The block above already printed the details when logging is on, so this repeats
				// them only when it did not, avoiding a duplicate.
				if (!logToConsole)
				{
					System.Console.Error.WriteLine("An unhandled exception of type {0} has occured {1}.", e.GetType().Name, context);
					System.Console.Error.WriteLine("Exception details:");
					System.Console.Error.WriteLine(e.ToString());
					if (null != evargs)
					{
						System.Console.Error.WriteLine("Event Arguments:");
						System.Console.Error.WriteLine(evargs.ToString());
					}
				}
				System.Console.Error.WriteLine("This is a fatal exception.  The application will now terminate.");
				// Ends the process with exit code -1 without returning to the caller.
				System.Environment.Exit(-1);
			}
		}

		#region Constructor/Destructor and Form controls
		#region Control variables declaration
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.TextBox stackTraceTextBox;
		private System.Windows.Forms.Label messageHeaderLabel;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox logToConsoleCheckBox;
		private System.Windows.Forms.CheckBox doNotShowCheckBox;
		private System.Windows.Forms.Button okButton;
		#endregion
		private System.ComponentModel.Container components = null;

		private ExceptionMessageBox(Exception e, string context, bool fatal, EventArgs evargs)
		{
			InitializeComponent();

			// The window title starts with the running executable's module name.
			this.Text = Process.GetCurrentProcess().MainModule.ModuleName + " - Application Exception";

			if (!fatal)
			{
				label1.Text = "A low-severity error has occured in this application.";
				messageHeaderLabel.Text = string.Format("An exception of type {0} has occured {1}.", e.GetType().Name, context);
			}
			else
			{
				label1.Text = "An error has occured in this application and it will be immediately closed.";
				messageHeaderLabel.Text = string.Format("An unhandled exception of type {0} has occured {1}.", e.GetType().Name, context);
			}

			stackTraceTextBox.Text = e.ToString();
			if (null != evargs)
			{
				// Uses CRLF breaks so the multiline text box shows the event arguments on their
				// own lines below the exception text.
				stackTraceTextBox.Text = stackTraceTextBox.Text + "\r\n\r\nEvent Arguments:\r\n" + evargs.ToString();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit dispose, not during finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ExceptionMessageBox));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.stackTraceTextBox = new System.Windows.Forms.TextBox();
			this.messageHeaderLabel = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.logToConsoleCheckBox = new System.Windows.Forms.CheckBox();
			this.doNotShowCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(16, 16);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(46, 47);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// stackTraceTextBox
			// 
			this.stackTraceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.stackTraceTextBox.AutoSize = false;
			this.stackTraceTextBox.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.stackTraceTextBox.Location = new System.Drawing.Point(72, 128);
			this.stackTraceTextBox.Multiline = true;
			this.stackTraceTextBox.Name = "stackTraceTextBox";
			this.stackTraceTextBox.ReadOnly = true;
			this.stackTraceTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.stackTraceTextBox.Size = new System.Drawing.Size(384, 248);
			this.stackTraceTextBox.TabIndex = 1;
			this.stackTraceTextBox.Text = "";
			// 
			// messageHeaderLabel
			// 
			this.messageHeaderLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.messageHeaderLabel.Location = new System.Drawing.Point(72, 56);
			this.messageHeaderLabel.Name = "messageHeaderLabel";
			this.messageHeaderLabel.Size = new System.Drawing.Size(384, 48);
			this.messageHeaderLabel.TabIndex = 2;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(72, 112);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 3;
			this.label2.Text = "Exception details:";
			// 
			// okButton
			// 
			this.okButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.okButton.Location = new System.Drawing.Point(384, 392);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 6;
			this.okButton.Text = "OK";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(72, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(304, 40);
			this.label1.TabIndex = 9;
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// logToConsoleCheckBox
			// 
			this.logToConsoleCheckBox.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.logToConsoleCheckBox.Checked = true;
			this.logToConsoleCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.logToConsoleCheckBox.Enabled = false;
			this.logToConsoleCheckBox.Location = new System.Drawing.Point(96, 408);
			this.logToConsoleCheckBox.Name = "logToConsoleCheckBox";
			this.logToConsoleCheckBox.Size = new System.Drawing.Size(216, 24);
			this.logToConsoleCheckBox.TabIndex = 10;
			this.logToConsoleCheckBox.Text = "Log subsequent messages to console";
			// 
			// doNotShowCheckBox
			// 
			this.doNotShowCheckBox.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.doNotShowCheckBox.Location = new System.Drawing.Point(72, 384);
			this.doNotShowCheckBox.Name = "doNotShowCheckBox";
			this.doNotShowCheckBox.Size = new System.Drawing.Size(208, 24);
			this.doNotShowCheckBox.TabIndex = 11;
			this.doNotShowCheckBox.Text = "Do not show this message box again";
			this.doNotShowCheckBox.CheckedChanged += new System.EventHandler(this.doNotShowCheckBox_CheckedChanged);
			// 
			// ExceptionMessageBox
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.ControlLight;
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(472, 453);
			this.Controls.Add(this.doNotShowCheckBox);
			this.Controls.Add(this.logToConsoleCheckBox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.messageHeaderLabel);
			this.Controls.Add(this.stackTraceTextBox);
			this.Controls.Add(this.pictureBox1);
			this.Name = "ExceptionMessageBox";
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		private void doNotShowCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			// The console option becomes editable only once suppression is ticked, which matches
			// Show reading it only in that case.
			this.logToConsoleCheckBox.Enabled = doNotShowCheckBox.Checked;
		}
	}
}
