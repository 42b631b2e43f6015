/*
 * Shows the FileTransfer values stored in a shared dictionary as rows of a list view, and lets the
 * user start uploads through a file dialog or by dragging files onto the control. A Subscription
 * reports when entries are added, changed or removed; subscr_Notified moves each report onto the
 * UI thread, and AddFileTransfer and RemoveFileTransfer keep the transfers table (path to row
 * data) in step with listView1's items. Each row's ListViewItemData listens to its transfer and
 * redraws the row on progress or status changes. A new upload is written into the dictionary at a
 * key built from Format, and it is listed only when the subscription reports that key. Toolbar and
 * menu commands act on the selected rows and then recompute which commands are enabled.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace MeldaRel.GTNetworking {
	/// <summary>
	/// A user control listing file transfers in a SharedDictionary and permitting the uploading of files through it.
	/// </summary>
	[DefaultEvent("QueryUploadDictionaryPath")]
	public class FileTransferControl : UserControl {
		private ToolBar toolBar1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private OpenFileDialog openFileDialog1;
		private SaveFileDialog saveFileDialog1;
		private ListView listView1;
		private ColumnHeader itemColumnHeader;
		private ToolBarButton uploadToolBarButton;
		private ToolBarButton downloadToolBarButton;
		private ToolBarButton pauseToolBarButton;
		private ToolBarButton resumeToolBarButton;
		private ToolBarButton deleteToolBarButton;
		private ImageList smallImageList;
		private MenuItem uploadMenuItem;
		private MenuItem menuItem2;
		private MenuItem downloadMenuItem;
		private MenuItem menuItem4;
		private MenuItem pauseMenuItem;
		private MenuItem resumeMenuItem;
		private MenuItem menuItem7;
		private MenuItem deleteMenuItem;
		private System.ComponentModel.IContainer components;

		#region ListViewItemData Class
		/// <summary>
		/// Binds one transfer to one list row; the row's Tag points back here, so the selection
		/// handlers can reach both the transfer and its dictionary path from a ListViewItem.
		/// </summary>
		private class ListViewItemData {
			private FileTransfer ft;
			private string path;
			private ListViewItem lvi;
			private ListView lv;

			public ListViewItemData( FileTransfer ft, string path, ListView lv ) {
				this.path = path;
				this.lv = lv;
				this.lvi = new ListViewItem();
				this.lvi.Tag = this;
				this.lv.Items.Add( this.lvi );
				this.ft = ft;
				this.ft.Progress += new EventHandler( ft_Update );
				this.ft.StatusChanged += new EventHandler( ft_Update );
				// Drawn once right away so the new row shows the transfer's current state before
				// any event arrives.
				this.ft_Update( this.ft, EventArgs.Empty );
			}

			public FileTransfer FileTransfer { get { return ft; } }

			public string Path { get { return path; } }

			public ListViewItem ListViewItem { get { return lvi; } }

			internal void ft_Update( object sender, EventArgs e ) {
				// A transfer reports on the thread that received its data; the item is changed
				// on the list's own thread.
				if ( lv.InvokeRequired ) {
					lv.BeginInvoke( new EventHandler( ft_Update ), new object[] { sender, e } );
					return;
				}
				// The status picks the colour, font and text; a status not named here leaves the
				// row as it was.
				switch ( ft.Status ) {
					case FileTransferStatus.Cancelled:
						lvi.ForeColor = System.Drawing.Color.Red;
						lvi.Font = new Font( lv.Font, FontStyle.Strikeout );
						lvi.Text = string.Format( "{0} (cancelled)", System.IO.Path.GetFileName( ft.FileName ) );
						break;
					case FileTransferStatus.Completed:
						lvi.ForeColor = ( ft.Direction == FileTransferDirection.Upload ) ? Color.DarkGreen : Color.DarkBlue;
						lvi.Font = new Font( lv.Font, FontStyle.Regular );
						lvi.Text = string.Format( "{0} ({1})", System.IO.Path.GetFileName( ft.FileName ), (
							ft.Direction == FileTransferDirection.Upload ) ? "uploaded" : "downloaded" );
						break;
					case FileTransferStatus.NotStarted:
						lvi.ForeColor = System.Drawing.Color.Black;
						lvi.Font = new Font( lv.Font, FontStyle.Regular );
						lvi.Text = System.IO.Path.GetFileName( ft.FileName );
						break;
					case FileTransferStatus.Paused:
						lvi.ForeColor = System.Drawing.Color.Orange;
						// A Length of 0 shows 100% rather than dividing by zero; 250 of 1000 bytes
						// gives 25, printed with no decimals by {1:0}.
						lvi.Text =
							string.Format( "{0} (paused at {1:0}% : {2} of {3} bytes)",
							System.IO.Path.GetFileName( ft.FileName ),
							( ft.Length == 0 ) ? 100f : ( ( ft.BytesTransferred * 100f ) / ft.Length ),
							ft.BytesTransferred, ft.Length, ( FileTransferDirection.Upload == ft.Direction ) ? "uploading" : "downloading" );
						lvi.Font = new Font( lv.Font, FontStyle.Italic );
						break;
					case FileTransferStatus.Transferring:
						lvi.ForeColor = ( ft.Direction == FileTransferDirection.Upload ) ? Color.DarkGreen : Color.DarkBlue;
						// Each Progress event lands here: a new font only when the style changes.
						if ( FontStyle.Bold != lvi.Font.Style ) lvi.Font = new Font( lv.Font, FontStyle.Bold );
						// Argument {4} picks the verb, so an upload half done reads like "a.txt
						// (uploading 50% : 500 of 1000 bytes)".
						lvi.Text =
							string.Format( "{0} ({4} {1:0}% : {2} of {3} bytes)",
							System.IO.Path.GetFileName( ft.FileName ),
							( ft.Length == 0 ) ? 100f : ( ( ft.BytesTransferred * 100f ) / ft.Length ),
							ft.BytesTransferred, ft.Length, ( FileTransferDirection.Upload == ft.Direction ) ? "uploading" : "downloading" );
						break;
				}
			}
		}
		#endregion

		/// <summary>
		/// Watches the dictionary for keys matching Pattern; Dictionary and Pattern on this control
		/// simply pass through to it.
		/// </summary>
		Subscription subscr;
		string format;
		/// <summary>
		/// Maps a dictionary path to its ListViewItemData, with at most one entry and one row per
		/// path.
		/// </summary>
		Hashtable transfers;
		/// <summary>
		/// Indexed by button position, so the order must match the buttons added to toolBar1.
		/// </summary>
		private static string[] ToolBarButtonTexts = {
			"Upload", "Download", "Pause", "Resume", "Delete"
		};
		/// <summary>
		/// Remembers whether labels are shown, so the button texts are rewritten only when the
		/// width crosses the threshold.
		/// </summary>
		private bool toolBarTextVisible = true;

		/// <summary>
		/// Creates a new FileTransfer control.
		/// </summary>
		public FileTransferControl() {
			// Must run first: it creates components, which the Subscription below is given.
			this.InitializeComponent();
			this.transfers = new Hashtable();
			this.format = "/{0}";
			this.subscr = new Subscription( this.components );
			// The default key from Format is "/" followed by the transfer Id, the same shape as
			// this default pattern.
			this.subscr.Pattern = "/*";
			this.subscr.Notified += new SubscriptionEventHandler( subscr_Notified );
			this.subscr.SubscriptionChanged +=
				new SubscriptionChangedEventHandler( subscr_SubscriptionChanged );
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Designer generated code
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FileTransferControl));
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.uploadToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.downloadToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.pauseToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.resumeToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.deleteToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.smallImageList = new System.Windows.Forms.ImageList(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.uploadMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.downloadMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.pauseMenuItem = new System.Windows.Forms.MenuItem();
			this.resumeMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.deleteMenuItem = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.listView1 = new System.Windows.Forms.ListView();
			this.itemColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// toolBar1
			// 
			this.toolBar1.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.uploadToolBarButton,
																						this.downloadToolBarButton,
																						this.pauseToolBarButton,
																						this.resumeToolBarButton,
																						this.deleteToolBarButton});
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.toolBar1.ImageList = this.smallImageList;
			this.toolBar1.Location = new System.Drawing.Point(0, 0);
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(216, 50);
			this.toolBar1.TabIndex = 0;
			this.toolBar1.TextAlign = System.Windows.Forms.ToolBarTextAlign.Right;
			this.toolBar1.AllowDrop = true;
			this.toolBar1.Resize += new EventHandler( this.toolBar1_Resize );
			this.toolBar1.DragEnter += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragEnter);
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			this.toolBar1.DragDrop += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragDrop);
			// 
			// uploadToolBarButton
			// 
			this.uploadToolBarButton.ImageIndex = 0;
			this.uploadToolBarButton.Text = "Upload";
			this.uploadToolBarButton.ToolTipText = "Uploads files from your computer to the server.";
			// 
			// downloadToolBarButton
			// 
			this.downloadToolBarButton.ImageIndex = 1;
			this.downloadToolBarButton.Text = "Download";
			this.downloadToolBarButton.ToolTipText = "Downloads the selected files to your computer.";
			// 
			// pauseToolBarButton
			// 
			this.pauseToolBarButton.ImageIndex = 2;
			this.pauseToolBarButton.Text = "Pause";
			this.pauseToolBarButton.ToolTipText = "Pauses the selected transfers.";
			// 
			// resumeToolBarButton
			// 
			this.resumeToolBarButton.ImageIndex = 3;
			this.resumeToolBarButton.Text = "Resume";
			this.resumeToolBarButton.ToolTipText = "Resumes transferring selected files.";
			// 
			// deleteToolBarButton
			// 
			this.deleteToolBarButton.ImageIndex = 4;
			this.deleteToolBarButton.Text = "Delete";
			this.deleteToolBarButton.ToolTipText = "Removes the selected files from the server.";
			// 
			// smallImageList
			// 
			this.smallImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.smallImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.smallImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("smallImageList.ImageStream")));
			this.smallImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.uploadMenuItem,
																						 this.menuItem2,
																						 this.downloadMenuItem,
																						 this.menuItem4,
																						 this.pauseMenuItem,
																						 this.resumeMenuItem,
																						 this.menuItem7,
																						 this.deleteMenuItem});
			// 
			// uploadMenuItem
			// 
			this.uploadMenuItem.Index = 0;
			this.uploadMenuItem.Text = "New Upload...";
			this.uploadMenuItem.Click += new System.EventHandler(this.uploadMenuItem_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "-";
			// 
			// downloadMenuItem
			// 
			this.downloadMenuItem.Index = 2;
			this.downloadMenuItem.Text = "Download...";
			this.downloadMenuItem.Click += new System.EventHandler(this.downloadMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 3;
			this.menuItem4.Text = "-";
			// 
			// pauseMenuItem
			// 
			this.pauseMenuItem.Index = 4;
			this.pauseMenuItem.Text = "Pause";
			this.pauseMenuItem.Click += new System.EventHandler(this.pauseMenuItem_Click);
			// 
			// resumeMenuItem
			// 
			this.resumeMenuItem.Index = 5;
			this.resumeMenuItem.Text = "Resume";
			this.resumeMenuItem.Click += new System.EventHandler(this.resumeMenuItem_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 6;
			this.menuItem7.Text = "-";
			// 
			// deleteMenuItem
			// 
			this.deleteMenuItem.Index = 7;
			this.deleteMenuItem.Text = "Delete";
			this.deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "All Files (*.*)|*.*";
			this.openFileDialog1.Multiselect = true;
			this.openFileDialog1.Title = "Upload Files...";
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.Filter = "All Files (*.*)|*.*";
			this.saveFileDialog1.Title = "Download File...";
			// 
			// listView1
			// 
			this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.itemColumnHeader});
			this.listView1.ContextMenu = this.contextMenu1;
			this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listView1.LabelWrap = false;
			this.listView1.Location = new System.Drawing.Point(0, 50);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(216, 454);
			this.listView1.TabIndex = 1;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.AllowDrop = true;
			this.listView1.DragDrop += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragDrop);
			this.listView1.DragEnter += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragEnter);
			this.listView1.Resize += new System.EventHandler(this.listView1_Resize);
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// itemColumnHeader
			// 
			this.itemColumnHeader.Text = "";
			this.itemColumnHeader.Width = 216;
			// 
			// FileTransferControl
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.toolBar1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Name = "FileTransferControl";
			this.Size = new System.Drawing.Size(216, 504);
			this.AllowDrop = true;
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragEnter);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.FileTransferControl_DragDrop);
			this.ResumeLayout(false);
		}

		private void listView1_Resize( object sender, System.EventArgs e ) {
			// A width of -2 sizes the single column to fill the list's width, so rows span the
			// whole control.
			this.itemColumnHeader.Width = -2;
		}

		private void toolBar1_Resize( object sender, EventArgs e ) {
			// Below the designer width of 216 pixels the labels are cleared and only icons remain;
			// for example, at 180 pixels every button text becomes empty.
			bool visible = this.toolBar1.Width >= 216;
			if ( this.toolBarTextVisible != visible ) {
				this.toolBarTextVisible = visible;
				for ( int i = 0; i < this.toolBar1.Buttons.Count; i++ )
					this.toolBar1.Buttons[i].Text = (visible)?ToolBarButtonTexts[i]:string.Empty;
			}
		}
		#endregion

		/// <summary>
		/// Gets or sets the shared dictionary used for file transfers.
		/// </summary>
		[Browsable(true),Description("The shared dictionary used for file transfers.")]
		public SharedDictionary Dictionary {
			get {
				return this.subscr.Dictionary;
			}
			set {
				this.subscr.Dictionary = value;
			}
		}

		/// <summary>
		/// Gets or sets the pattern to which the control is subscribed for file transfers.
		/// </summary>
		[Browsable(true),Description("The pattern used to subscribe to file transfers."),DefaultValue("/*")]
		public string Pattern {
			get {
				return this.subscr.Pattern;
			}
			set {
				this.subscr.Pattern = value;
			}
		}

		/// <summary>
		/// Gets or sets the format string (as used with String.Format) used to generate
		/// keys at which file transfers will be entered.
		/// </summary>
		[Browsable(true),Description("The string passed to String.Format to generate a key at which to store a file transfer."),DefaultValue("/{0}")]
		public string Format {
			get {
				return this.format;
			}
			set {
				this.format = value;
			}
		}

		/// <summary>
		/// Occurs when the upload dictionary path for a new upload must be computed.
		/// </summary>
		[Description("Occurs when the path to which an upload must be computed.")]
		public event FileTransferControlEventHandler QueryUploadDictionaryPath;

		/// <summary>
		/// Raises the <see cref="QueryUploadDictionaryPath"/> event.
		/// </summary>
		protected virtual void OnQueryUploadDictionaryPath( FileTransferControlEventArgs e ) {
			// With no handler, the path stays as built from Format.
			if ( null != this.QueryUploadDictionaryPath )
				QueryUploadDictionaryPath( this, e );
		}

		/// <summary>
		/// Occurs when the file name to which a download will be saved must be computed.
		/// </summary>
		[Description("Occurs when the file name for a download must be computed.")]
		public event FileTransferControlEventHandler QueryDownloadFileName;

		/// <summary>
		/// Raises the <see cref="QueryDownloadFileName"/> event.
		/// </summary>
		protected virtual void OnQueryDownloadFileName( FileTransferControlEventArgs e ) {
			// With no handler, the file name chosen in the save dialog is used unchanged.
			if ( null != this.QueryDownloadFileName )
				QueryDownloadFileName( this, e );
		}

		private void subscr_SubscriptionChanged( object sender, SubscriptionChangedEventArgs e ) {
			// On removal, the rows and the table are emptied together, and the enable logic is
			// rerun so commands for the vanished rows turn off.
			if ( SubscriptionNotification.Remove == e.Reason ) {
				this.listView1.Items.Clear();
				this.transfers.Clear();
				this.listView1_SelectedIndexChanged( this.listView1, EventArgs.Empty );
			}
		}

		private void AddFileTransfer( FileTransfer ft, string path ) {
			// A path already present keeps its existing row and the new transfer is ignored, which
			// is why a Change removes before it adds.
			ListViewItemData lvid = this.transfers[path] as ListViewItemData;
			if ( null == lvid ) {
				lvid = new ListViewItemData( ft, path, this.listView1 );
				this.transfers.Add( path, lvid );
			}
		}

		private void RemoveFileTransfer( FileTransfer ft, string path ) {
			// The lookup is by path alone. An unknown path is ignored. The transfer no longer
			// updates the item once it leaves the list.
			ListViewItemData lvid = this.transfers[path] as ListViewItemData;
			if ( null != lvid ) {
				lvid.FileTransfer.Progress -= new EventHandler( lvid.ft_Update );
				lvid.FileTransfer.StatusChanged -= new EventHandler( lvid.ft_Update );
				this.listView1.Items.Remove( lvid.ListViewItem );
				this.transfers.Remove( lvid.Path );
			}
		}

		private void subscr_Notified( object sender, SubscriptionEventArgs e ) {
			// Notifications arrive on the thread that received them from the link.
			if ( this.InvokeRequired ) {
				this.BeginInvoke( new SubscriptionEventHandler( subscr_Notified ), new object[] { sender, e } );
				return;
			}
			// Entries whose values are not FileTransfer objects give null here and are ignored.
			FileTransfer value = e.Value as FileTransfer;
			FileTransfer previousValue = e.PreviousValue as FileTransfer;
			if ( null != value || null != previousValue ) {
				switch ( e.Reason ) {
					case SubscriptionNotification.Add:
						if ( null != value )
							AddFileTransfer( value, e.Path );
						break;
					case SubscriptionNotification.Change:
						// The old transfer is unhooked and its row dropped first; otherwise
						// AddFileTransfer would find the path and keep the stale row.
						if ( null != previousValue )
							RemoveFileTransfer( previousValue, e.Path );
						if ( null != value )
							AddFileTransfer( value, e.Path );
						break;
					case SubscriptionNotification.Remove:
						if ( null != previousValue )
							RemoveFileTransfer( previousValue, e.Path );
						break;
				}
			}
		}

		/// <summary>
		/// Delete is on for any selection; Download if any selected row is a download; Pause if any
		/// is transferring; Resume if any is paused. An empty selection turns off all four, and
		/// Upload is never changed here.
		/// </summary>
		private void listView1_SelectedIndexChanged( object sender, System.EventArgs e ) {
			bool pause = false;
			bool resume = false;
			bool download = false;
			bool delete = false;
			foreach ( ListViewItem lvi in this.listView1.SelectedItems ) {
				delete = true;
				// The Tag was set to this object when the row was created.
				ListViewItemData lvid = lvi.Tag as ListViewItemData;
				download |= lvid.FileTransfer.Direction == FileTransferDirection.Download;
				pause |= lvid.FileTransfer.Status == FileTransferStatus.Transferring;
				resume |= lvid.FileTransfer.Status == FileTransferStatus.Paused;
			}
			this.downloadMenuItem.Enabled = this.downloadToolBarButton.Enabled = download;
			this.pauseMenuItem.Enabled = this.pauseToolBarButton.Enabled = pause;
			this.resumeMenuItem.Enabled = this.resumeToolBarButton.Enabled = resume;
			this.deleteMenuItem.Enabled = this.deleteToolBarButton.Enabled = delete;
		}

		private void FileTransferControl_DragEnter( object sender, System.Windows.Forms.DragEventArgs e ) {
			// Only file drops are accepted, and they are shown as a copy.
			if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
				e.Effect = DragDropEffects.Copy;
			else
				e.Effect = DragDropEffects.None;
		}

		private void FileTransferControl_DragDrop( object sender, System.Windows.Forms.DragEventArgs e ) {
			// Each dropped file becomes a separate upload, in the order given.
			string[] files = e.Data.GetData( DataFormats.FileDrop ) as string[];
			foreach ( string path in files )
				this.NewUpload( path );
		}


		private void NewUpload() {
			// Cancelling the dialog starts nothing; since Multiselect is on, several files can
			// start at once.
			if ( DialogResult.OK == this.openFileDialog1.ShowDialog( this ) )
				foreach ( string path in this.openFileDialog1.FileNames )
					this.NewUpload( path );
		}

		private void NewUpload( string fileName ) {
			FileTransfer ft = new FileTransfer( fileName );
			// The key comes from Format and the transfer Id: with "/{0}" and an Id of 7 it is
			// "/7". The event handler may replace it.
			FileTransferControlEventArgs fe = new FileTransferControlEventArgs( ft, string.Format( this.format, ft.Id ) );
			this.OnQueryUploadDictionaryPath( fe );
			// Without a dictionary the transfer is created but never stored, so no row appears.
			if ( null != this.subscr.Dictionary )
				this.subscr.Dictionary[fe.Path] = ft;
		}

		/// <summary>
		/// ToolBar raises a single click event for all buttons, so the clicked button is matched
		/// here and passed on to the matching menu handler.
		/// </summary>
		private void toolBar1_ButtonClick( object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e ) {
			if ( this.uploadToolBarButton == e.Button ) {
				this.NewUpload();
			} else if ( this.downloadToolBarButton == e.Button ) {
				this.downloadMenuItem_Click( sender, e );
			} else if ( this.pauseToolBarButton == e.Button ) {
				this.pauseMenuItem_Click( sender, e );
			} else if ( this.resumeToolBarButton == e.Button ) {
				this.resumeMenuItem_Click( sender, e );
			} else if ( this.deleteToolBarButton == e.Button ) {
				this.deleteMenuItem_Click( sender, e );
			}
		}

		private void uploadMenuItem_Click( object sender, System.EventArgs e ) {
			this.NewUpload();
		}

		/// <summary>
		/// Asks for a file name for each selected download; a QueryDownloadFileName handler may
		/// replace fe.Path before the transfer saves to it.
		/// </summary>
		private void downloadMenuItem_Click( object sender, System.EventArgs e ) {
			foreach ( ListViewItem lvi in this.listView1.SelectedItems ) {
				FileTransfer ft = ( lvi.Tag as ListViewItemData ).FileTransfer;
				// Uploads and cancelled downloads are skipped; each remaining one gets its own
				// save dialog, and cancelling it skips only that transfer.
				if ( FileTransferDirection.Download != ft.Direction || FileTransferStatus.Cancelled == ft.Status )
					continue;
				// The dialog starts with the transfer's own file name.
				this.saveFileDialog1.FileName = ft.FileName;
				if ( DialogResult.OK != this.saveFileDialog1.ShowDialog( this ) )
					continue;
				FileTransferControlEventArgs fe = new FileTransferControlEventArgs( ft, this.saveFileDialog1.FileName );
				this.OnQueryDownloadFileName( fe );
				ft.SaveAs( fe.Path );
			}
			// Saving may change a transfer's status, so the enabled commands are recomputed.
			this.listView1_SelectedIndexChanged( this.listView1, EventArgs.Empty );
		}

		private void pauseMenuItem_Click( object sender, System.EventArgs e ) {
			foreach ( ListViewItem lvi in this.listView1.SelectedItems )
				( lvi.Tag as ListViewItemData ).FileTransfer.Pause();
			this.listView1_SelectedIndexChanged( this.listView1, EventArgs.Empty );
		}

		private void resumeMenuItem_Click( object sender, System.EventArgs e ) {
			foreach ( ListViewItem lvi in this.listView1.SelectedItems )
				( lvi.Tag as ListViewItemData ).FileTransfer.Resume();
			// Like Pause, this is sent to every selected transfer and the enabled commands are
			// then recomputed.
			this.listView1_SelectedIndexChanged( this.listView1, EventArgs.Empty );
		}

		/// <summary>
		/// Removes the selected entries from the dictionary; the items go through subscr_Notified.
		/// </summary>
		private void deleteMenuItem_Click( object sender, System.EventArgs e ) {
			// Paths are gathered first so that the loop over SelectedItems finishes before any
			// removal report can take rows out of the list.
			ArrayList paths = new ArrayList();
			foreach ( ListViewItem lvi in this.listView1.SelectedItems )
				paths.Add( ( lvi.Tag as ListViewItemData ).Path );
			foreach ( string path in paths )
				this.subscr.Dictionary.Remove( path );
		}
	}
}
