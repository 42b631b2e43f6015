/*
 * Moves a file between peers in 32768-byte blocks over an IDictionaryStreamingSource, and checks
 * each block by comparing its current CRC (cursums) with the expected CRC (truesums). The public
 * constructor opens a local file as the upload side and derives its id. Deserialization rebuilds
 * the object as a download target in the temp directory. ReceiveMessage runs the exchange:
 * BeginDownload brings a BeginUpload reply, then SendBlock/BlockData pairs repeat until a request
 * for index -1 triggers EndTransfer. Block requests that cannot be served yet are parked in
 * delayedBlocks. Status changes are counted in evcount and raised through queued notifications,
 * which signal StatusWaitHandle.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using MeldaRel.Utilities;

namespace MeldaRel.GTNetworking {

/// <summary>
/// Only id, fileName, truesums and fileLength are written by GetObjectData. Every other field is
/// NonSerialized and is rebuilt by the deserialization constructor.
/// </summary>
[Serializable()]
public sealed class FileTransfer : IDictionaryStreamingDestination, ISerializable {
	/// <summary>
	/// Sent by SaveAs and Resume to the peer holding the file, which answers with
	/// BeginUploadMessage.
	/// </summary>
	[Serializable()]
	private sealed class BeginDownloadMessage {
		public BeginDownloadMessage() {
		}
	}
	
	/// <summary>
	/// Sent by a block holder when asked for index -1, and by SetSource when a source detaches
	/// before completion.
	/// </summary>
	[Serializable()]
	private sealed class EndTransferMessage {
		public EndTransferMessage() {
		}
	}

	/// <summary>
	/// Carries one block and its index. The last block of a file may be shorter than BLOCK_SIZE.
	/// </summary>
	[Serializable()]
	private sealed class BlockDataMessage {
		public readonly int Index;
		public readonly byte[] Data;
		public BlockDataMessage(int index, byte[] data) {
			Index = index;
			Data = data;
		}
	}

	/// <summary>
	/// Requests a single block. Index -1 tells the holder that every block already matches.
	/// </summary>
	[Serializable()]
	private sealed class SendBlockMessage {
		public readonly int Index;
		public SendBlockMessage(int index) {
			Index = index;
		}
	}

	/// <summary>
	/// Tells the receiver that the sender can serve blocks, so the receiver starts pulling them
	/// with SendBlockMessage.
	/// </summary>
	[Serializable()]
	private sealed class BeginUploadMessage {
		public BeginUploadMessage() {
		}
	}

	/// <summary>
	/// Queued on sd, so Progress is raised from the source's notification queue rather than while a
	/// message is being handled.
	/// </summary>
	private sealed class ProgressNotification : IDictionaryStreamingNotification {
		private FileTransfer t;
		public ProgressNotification(FileTransfer t) {
			this.t = t;
		}
		public void Invoke() {
			t.OnProgress(EventArgs.Empty);
		}
	}

	/// <summary>
	/// One shared instance is queued once per evcount increment.
	/// </summary>
	private sealed class StatusChangedNotification : IDictionaryStreamingNotification {
		private FileTransfer t;
		public StatusChangedNotification(FileTransfer t) {
			this.t = t;
		}
		public void Invoke() {
			// The event fires only when the count returns to zero, so a burst of changes raises
			// one event. For example, two increments followed by two invokes go 2→1 with no event,
			// then 1→0 with the event.
			if (0 == System.Threading.Interlocked.Decrement(ref t.evcount)) {
				t.OnStatusChanged(EventArgs.Empty);
				if (t.status == FileTransferStatus.Completed ||
					t.status == FileTransferStatus.Cancelled) {
					// Completion or cancellation releases anyone waiting on StatusWaitHandle,
					// including SaveAs with wait set.
					t.ev.Set();
				}
			}
		}
	}
	
	/// <summary>
	/// Block i covers bytes i*32768 up to the end of the file. A 70000-byte file therefore has
	/// blocks 0 and 1 full and block 2 holding 4464 bytes.
	/// </summary>
	const int BLOCK_SIZE = 32768;

	string id;
	string fileName;
	/// <summary>
	/// Expected CRC per block. A block counts as present when the matching cursums entry equals it.
	/// </summary>
	uint[] truesums;
	int fileLength;
	
	[NonSerialized]
	string filePath;
	[NonSerialized]
	ProgressNotification progressNotif;
	[NonSerialized]
	StatusChangedNotification tscNotif;
	/// <summary>
	/// Last block sent or received, or -1 for none. BytesTransferred is derived from it.
	/// </summary>
	[NonSerialized]
	int prevBlock;

	[NonSerialized]
	IDictionaryStreamingSource sd;
	
	[NonSerialized]
	FileStream fileStream;
	[NonSerialized]
	FileTransferStatus status;
	[NonSerialized]
	FileTransferDirection direction;

	[NonSerialized]
	uint[] cursums;
	
	/// <summary>
	/// Set once the complete file exists at filePath. SaveAs can then copy the file instead of
	/// downloading it.
	/// </summary>
	[NonSerialized]
	bool fileIsLocal;
	/// <summary>
	/// Set on the server when it finishes receiving a file. It suppresses progress notifications,
	/// and SetSource deletes the temp file when the source detaches.
	/// </summary>
	[NonSerialized]
	bool wasUploadedToServer;
	
	// DelayedBlockInfo objects
	[NonSerialized]
	ArrayList delayedBlocks;
	
	/// <summary>
	/// Guards fileStream and its seek position, so reads and writes of different blocks do not
	/// interleave.
	/// </summary>
	[NonSerialized]
	object syncroot;
	
	// If zero, invoke the status changed event.
	[NonSerialized]
	int evcount;
	
	/// <summary>
	/// Starts signalled. It is reset when a transfer starts, pauses or resumes, or when a source
	/// attaches, and is set again on completion or cancellation.
	/// </summary>
	[NonSerialized]
	System.Threading.ManualResetEvent ev;

	/// <summary>
	/// Rebuilds a received descriptor as a download target, stored in the temp directory under the
	/// file name id.
	/// </summary>
	FileTransfer(SerializationInfo info /*Serialization info*/, StreamingContext context /*Streaming context - ignored.*/) {
		syncroot = new object();
		
		id = info.GetString("id");
		fileName = info.GetString("fileName");
		truesums = info.GetValue("truesums", typeof(uint[])) as uint[];
		fileLength = info.GetInt32("fileLength");
		
		// The trailing separator makes the prefix test compare whole directory names, so a sibling
		// such as "/tmpx/" does not match "/tmp".
		string tempDir = Path.GetFullPath(Path.GetTempPath());
		if (!tempDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
			tempDir += Path.DirectorySeparatorChar;
		}
		filePath = Path.GetFullPath(Path.Combine(tempDir, id));
		// Rejects an id whose full path resolves to the temp directory itself or to somewhere
		// outside it, for example an id containing ".." segments.
		if (filePath.Length <= tempDir.Length ||
			!filePath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase)) {
			throw new SerializationException(string.Format("Invalid file id: {0}", id));
		}

		progressNotif = new ProgressNotification(this);
		tscNotif = new StatusChangedNotification(this);
		
		prevBlock = -1;
		
		sd = null;
		fileStream = null;
		status = FileTransferStatus.NotStarted;
		direction = FileTransferDirection.Download;
		// Starts as zeros of the same length. ReopenFileStream replaces it with checksums of
		// whatever is on disk.
		cursums = new uint[truesums.Length];
		
		delayedBlocks = new ArrayList();
		
		ev = new System.Threading.ManualResetEvent(true);
		
		evcount = 0;
	}

	void ISerializable.GetObjectData(SerializationInfo info /*Serialization info*/, StreamingContext context /*Streaming context - ignored*/) {
		info.AddValue("id", id);
		info.AddValue("fileName", fileName);
		info.AddValue("truesums", truesums);
		info.AddValue("fileLength", fileLength);
	}
	
	// requires the receiver to hold a lock on syncroot
	private int GetNextBlockIndex() {
		// The caller must hold syncroot. Returns the first index whose current CRC differs from
		// the expected one, or -1 when all match. For example, cursums {a,b,x} against truesums
		// {a,b,c} gives 2.
		int i = 0;
		while (i < cursums.Length && i < truesums.Length && cursums[i] == truesums[i]) {
			i++;
		}
		if (i >= cursums.Length) {
			return -1;
		}
		return i;
	}
	
	/// <summary>
	/// ReopenFileStream lets this work even after Pause has closed the stream.
	/// </summary>
	private byte[] ReadBlock(int index) {
		lock (syncroot) {
			ReopenFileStream();
			int offset = index * BLOCK_SIZE;
			// Clamps the last block: with length 70000 and index 2, the offset is 65536 and count
			// is 4464.
			int count = Math.Min(BLOCK_SIZE, (int)fileStream.Length - offset);
			byte[] block = new byte[count];
			fileStream.Seek(offset, SeekOrigin.Begin);
			fileStream.Read(block, 0, count);
			return block;
		}
	}

	/// <summary>
	/// Serves parked requests whose blocks are now present locally. It uses two passes because
	/// removing from delayedBlocks while enumerating it would throw.
	/// </summary>
	private void SendDelayedBlocks() {
		ArrayList a = null;
		// Find the requested blocks that are now available
		foreach (DelayedBlockInfo b in delayedBlocks) {
			if (cursums[b.Index] == truesums[b.Index]) {
				if (a == null) {
					a = new ArrayList();
				}
				a.Add(b);
			}
		}
		if (a != null) {
			// Create a local collection of the blocks to be sent.
			// This ensures consistency if these blocks are requested while
			// we're sending to the original receipients.
			Hashtable ht = new Hashtable();
			// ht caches the bytes, so a block requested by several subconnections is read from
			// disk only once.
			foreach (DelayedBlockInfo b in a) {
				delayedBlocks.Remove(b);
				byte[] block = ht[b.Index] as byte[];
				if (null == block) {
					block = ReadBlock(b.Index);
					ht.Add(b.Index, block);
				}
				sd.SendMessage(new BlockDataMessage(b.Index, block), b.Subconnection);
			}
		}
	}
	
	// requires the receiver to lock on syncroot
	private void ReopenFileStream() {
		// Does nothing while a stream is already open.
		if (null == fileStream) {
			fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
				FileShare.Read, BLOCK_SIZE);
			// Sizes the file to fileLength, extending or truncating any existing content.
			fileStream.SetLength(fileLength);
			fileStream.Flush();
			fileStream.Seek(0, SeekOrigin.Begin);
			// Checksums the content already on disk, so a resumed download fetches only the blocks
			// that differ.
			cursums = CRC.Checksums(fileStream, BLOCK_SIZE);
		}
	}

	/// <summary>
	/// Dispatches on the message's runtime type. Any other type throws NotSupportedException.
	/// </summary>
	void IDictionaryStreamingDestination.ReceiveMessage(object msg /*Dictionary message from the IDictionaryStreamingSource*/, Guid src /*ID of the IDictionaryStreamingSource*/) {
		if (msg is BeginUploadMessage) {
			delayedBlocks.Clear();
			int index = -1;
			lock (syncroot) {
				ReopenFileStream();
				index = this.GetNextBlockIndex();
			}
			// Counts the blocks already valid as transferred. For example, index 3 gives prevBlock
			// 2, so 98304 bytes are reported. Index -1 gives truesums.Length-1, which reports the
			// full length.
			prevBlock = (-1 == index ? truesums.Length : index) - 1;
			direction = FileTransferDirection.Download;
			status = FileTransferStatus.Transferring;
			ev.Reset();
			sd.SendMessage(new SendBlockMessage(index), src);
		} else if (msg is SendBlockMessage) {
			SendBlockMessage sbm = msg as SendBlockMessage;
			// The requester has every block. The holder ends the exchange, closes its own stream
			// and marks itself Completed.
			if (sbm.Index == -1) {
				sd.SendMessage(new EndTransferMessage(), src);
				lock (syncroot) {
					if (null != fileStream) {
						fileStream.Close();
						fileStream = null;
					}
				}
				// cursums now refers to the same array as truesums, so every block reads as
				// present.
				cursums = truesums;
				status = FileTransferStatus.Completed;
				System.Threading.Interlocked.Increment(ref evcount);
				sd.QueueNotification(tscNotif);
			} else if (FileTransferStatus.Paused == Status) {
				delayedBlocks.Add(new DelayedBlockInfo(sbm.Index, src));
			} else if (cursums[sbm.Index] == truesums[sbm.Index]) {
				byte[] data = ReadBlock(sbm.Index);
				sd.SendMessage(new BlockDataMessage(sbm.Index, data), src);
				prevBlock = sbm.Index;
				if (!this.wasUploadedToServer) {
					sd.QueueNotification(progressNotif);
				}
			} else {
				delayedBlocks.Add(new DelayedBlockInfo(sbm.Index, src));
			}
		} else if (msg is BlockDataMessage) {
			BlockDataMessage bdm = msg as BlockDataMessage;
			lock (syncroot) {
				ReopenFileStream();
				fileStream.Seek(bdm.Index * BLOCK_SIZE, SeekOrigin.Begin);
				fileStream.Write(bdm.Data, 0, bdm.Data.Length);
				fileStream.Flush();
			}
			prevBlock = bdm.Index;
			// The CRC is recomputed from zero for this block only. A block with damaged data
			// therefore stays mismatched, and GetNextBlockIndex requests it again.
			cursums[bdm.Index] = 0;
			CRC.Checksum(bdm.Data, 0, bdm.Data.Length, ref cursums[bdm.Index]);
			// When paused, the request chain stops here. Resume restarts it with
			// BeginDownloadMessage.
			if (status == FileTransferStatus.Transferring) {
				sd.SendMessage(new SendBlockMessage(GetNextBlockIndex()), src);

				// Forwards the received message unchanged to every subconnection that had been
				// waiting for this index.
				ArrayList a = null;
				foreach (DelayedBlockInfo b in delayedBlocks) {
					if (b.Index == bdm.Index) {
						if (null == a) {
							a = new ArrayList();
						}
						a.Add(b);
					}
				}
				if (null != a) {
					foreach (DelayedBlockInfo b in a) {
						delayedBlocks.Remove(b);
						sd.SendMessage(msg, b.Subconnection);
					}
				}
			}
			prevBlock = bdm.Index;
			if (!this.wasUploadedToServer) {
				sd.QueueNotification(progressNotif);
			}
		} else if (msg is BeginDownloadMessage) {
			// The holder opens its stream before inviting the requester to pull blocks.
			ReopenFileStream();
			sd.SendMessage(new BeginUploadMessage(), src);
		} else if (msg is EndTransferMessage) {
			// Ignored when no stream is open, so a repeated EndTransfer has no effect.
			if (null != fileStream) {
				if (sd.IsServer && direction == FileTransferDirection.Download) {
					wasUploadedToServer = true;
				}
				fileIsLocal = true;
				lock (syncroot) {
					fileStream.Close();
					fileStream = null;
				}
				cursums = truesums;
				status = FileTransferStatus.Completed;
				// After completing, the side can serve parked requests if it uploads or is the
				// server that now holds the whole file.
				if (direction == FileTransferDirection.Upload || wasUploadedToServer) {
					SendDelayedBlocks();
				}
				System.Threading.Interlocked.Increment(ref evcount);
				sd.QueueNotification(tscNotif);
			}
		} else {
			throw new NotSupportedException(string.Format("Unknown message: {0}", msg));
		}
	}

	/// <summary>
	/// A null source detaches: an unfinished transfer sends EndTransfer, is marked Cancelled and
	/// closes its file. A server copy that completed is deleted from disk. A non-null source starts
	/// an upload, which is Completed at once on the server and pushed with BeginUploadMessage from
	/// a client.
	/// </summary>
	void IDictionaryStreamingDestination.SetSource(IDictionaryStreamingSource sd) {
		// Was already connected.
		if (sd == null && null != this.sd) {
			if (status != FileTransferStatus.Completed) {
				this.sd.SendMessage(new EndTransferMessage());
			}
			// Release the file handle
			lock (syncroot) {
				if (null != fileStream) {
					fileStream.Close();
					fileStream = null;
				}
				
				if (wasUploadedToServer && status == FileTransferStatus.Completed) {
					try {
						File.Delete(filePath);
					} catch (Exception) {
						// Oh well. We tried.
					}
				}
			}
			if (status != FileTransferStatus.Completed) {
				status = FileTransferStatus.Cancelled;
				System.Threading.Interlocked.Increment(ref evcount);
				this.sd.QueueNotification(tscNotif);
			}
		}
		this.sd = sd;
		if (null != this.sd) {
			ev.Reset();
			delayedBlocks.Clear();

			if (direction == FileTransferDirection.Upload) {
				if (this.sd.IsServer) {
					status = FileTransferStatus.Completed;
					// The server already holds the file, so BytesTransferred reports the full
					// length.
					prevBlock = truesums.Length - 1;
				} else {
					status = FileTransferStatus.Transferring;
					this.sd.SendMessage(new BeginUploadMessage());
				}
				System.Threading.Interlocked.Increment(ref evcount);
				this.sd.QueueNotification(tscNotif);
			}
		}
	}
	
	private void OnProgress(EventArgs e) {
		if (null != progress) {
			progress(this, e);
		}
	}

	private void OnStatusChanged(EventArgs e) {
		if (null != statusChanged) {
			statusChanged(this, e);
		}
	}
	
	/// <summary>
	/// Builds the id, which on the receiving side becomes the temp file name. It takes the name
	/// base (up to 30 characters) and the extension (up to 4 characters, dot included), then the
	/// length, then the XOR of all block CRCs in hex. For example, "report.docx" of 70000 bytes
	/// with XOR 0x1A2B gives "report.doc_70000_1a2b".
	/// </summary>
	private static string GetFileId(string fileName, int fileLength, uint[] sums) {
		uint crc = 0;
		for (int i = 0; i < sums.Length; i++) {
			crc ^= sums[i];
		}

		string fbase = Path.GetFileNameWithoutExtension(fileName);
		if (fbase.Length > 30) {
			fbase = fbase.Substring(0, 30);
		}

		string fext = Path.GetExtension(fileName);
		if (fext.Length > 4) {
			fext = fext.Substring(0, 4);
		}

		return SharedDictionary.Path.ReplaceInvalidChars(
			String.Format("{0}{3}_{1}_{2:X}", fbase, fileLength, crc, fext), '_').ToLower();
	}
	
	/// <summary>
	/// Opens an existing local file as the upload side. The read stream is kept open, and other
	/// processes may still write to the file.
	/// </summary>
	public FileTransfer(string fileName) {
		syncroot = new object();

		this.filePath = fileName;
		this.fileName = Path.GetFileName(filePath);

		this.direction = FileTransferDirection.Upload;
		this.status = FileTransferStatus.NotStarted;
		this.progressNotif = new ProgressNotification(this);
		this.tscNotif = new StatusChangedNotification(this);
		
		this.fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BLOCK_SIZE);
		fileLength = (int)fileStream.Length;
		this.cursums = CRC.Checksums(fileStream, BLOCK_SIZE, true);
		// Both fields refer to the same array, so the file is complete from the start.
		this.truesums = cursums;
		this.fileIsLocal = true;

		this.delayedBlocks = new ArrayList();
		this.id = GetFileId(this.fileName, fileLength, truesums);

		this.ev = new System.Threading.ManualResetEvent(true);
	}

	public System.Threading.WaitHandle StatusWaitHandle { get { return ev; } }

	public override string ToString() {
		return String.Format("{0}, {1} bytes", Path.GetFileName(fileName), fileLength);
	}

	/// <summary>
	/// Copies the local file when one is available. Otherwise it starts a download into fileName,
	/// which needs an attached source and throws while a stream is already open.
	/// </summary>
	public void SaveAs(string fileName, bool wait) {
		// If we have a local copy that we can use, do so.
		if (fileIsLocal && File.Exists(filePath)) {
			try {
				File.Copy(filePath, fileName, true);
				return;
			} catch (Exception) {
				// Couldn't copy the file.  Must be locked somewhere.
			}
		}
		if (null != fileStream) {
			throw new InvalidOperationException("Download already in progress.");
		}
		// Blocks that already match at the target path are not fetched again.
		this.filePath = fileName;
		lock (syncroot) {
			ReopenFileStream();
		}
		int index = this.GetNextBlockIndex();
		prevBlock = (-1 == index ? truesums.Length : index) - 1;
		status = FileTransferStatus.Transferring;
		ev.Reset();

		// send a begin message
		sd.SendMessage(new BeginDownloadMessage());
		
		System.Threading.Interlocked.Increment(ref evcount);
		sd.QueueNotification(tscNotif);
		
		if (wait) {
			// Blocks until ev is set, which happens on completion or cancellation.
			Connection.WaitWithMessageLoop(ev);
		}
	}
	
	public void SaveAs(string fileName) {
		SaveAs(fileName, false);
	}

	public string Id { get { return id; } }

	public string FileName { get { return fileName; } }
	
	public int Length { get { return fileLength; } }
	
	/// <summary>
	/// For example, prevBlock 1 gives 65536 bytes. The value is clamped to fileLength at the last
	/// block, and prevBlock -1 gives 0.
	/// </summary>
	public int BytesTransferred { get { return Math.Min(fileLength, (prevBlock + 1) * BLOCK_SIZE); } }

	public FileTransferStatus Status { get { return status; } }

	public FileTransferDirection Direction { get { return direction; } }

	/// <summary>
	/// Has no effect unless status is Transferring. The download side closes its file, while the
	/// upload side keeps its stream and parks incoming requests.
	/// </summary>
	public void Pause() {
		if (FileTransferStatus.Transferring == status) {
			if (FileTransferDirection.Download == direction) {
				lock (syncroot) {
					if (null != fileStream) {
						fileStream.Close();
						fileStream = null;
					}
				}
			}
			status = FileTransferStatus.Paused;
			ev.Reset();
			System.Threading.Interlocked.Increment(ref evcount);
			sd.QueueNotification(tscNotif);
		}
	}
	
	/// <summary>
	/// The upload side replays parked requests. The download side reopens the file, rescans
	/// checksums and restarts the exchange with BeginDownloadMessage.
	/// </summary>
	public void Resume() {
		if (FileTransferStatus.Paused == status) {
			status = FileTransferStatus.Transferring;
			ev.Reset();
			if (FileTransferDirection.Upload == direction) {
				SendDelayedBlocks();
			} else {
				lock (syncroot) {
					if (null == fileStream) {
						// Reopen the file stream
						fileStream = new FileStream(filePath,
							FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, BLOCK_SIZE);
						fileStream.SetLength(fileLength);
						fileStream.Flush();
						fileStream.Seek(0, SeekOrigin.Begin);
						cursums = CRC.Checksums(fileStream, BLOCK_SIZE);
					}
				}
				int index = this.GetNextBlockIndex();
				prevBlock = (-1 == index ? truesums.Length : index) - 1;
				status = FileTransferStatus.Transferring;
				ev.Reset();

				// send a begin message
				sd.SendMessage(new BeginDownloadMessage());
			}
			System.Threading.Interlocked.Increment(ref evcount);
			sd.QueueNotification(tscNotif);
		}
	}
	
	private EventHandler progress;

	public event EventHandler Progress {
		// Synchronized locks the instance, so handlers added or removed from different threads do
		// not lose updates.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add { progress += value; }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove { progress -= value; }
	}

	private EventHandler statusChanged;
	
	public event EventHandler StatusChanged {
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add { statusChanged += value; }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove { statusChanged -= value; }
	}

	/// <summary>
	/// A block request that is waiting to be served. Subconnection is the requester the reply goes
	/// to.
	/// </summary>
	private sealed class DelayedBlockInfo {
		public readonly int Index;
		public readonly Guid Subconnection;
		public DelayedBlockInfo(int index, Guid src) {
			Index = index;
			Subconnection = src;
		}
	}
}
}
