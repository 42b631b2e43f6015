using System;

namespace MeldaRel.GTNetworking {
public delegate void FileTransferControlEventHandler(object sender, FileTransferControlEventArgs e);

public class FileTransferControlEventArgs : EventArgs {
	private FileTransfer fileTransfer;
	private string path;

	public FileTransferControlEventArgs(FileTransfer fileTransfer, string path) {
		this.fileTransfer = fileTransfer;
		this.path = path;
	}

	public FileTransfer FileTransfer { get { return fileTransfer; } }

	/// <summary>
	/// The dictionary key of an upload, or the file name of a download; a handler may replace it.
	/// </summary>
	public string Path {
		get { return path; }
		set { path = value; }
	}
}
}
