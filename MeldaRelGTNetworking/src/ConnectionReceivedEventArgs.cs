/*
 * Carries one received message to its handlers: the sender's Guid, a slice of a byte array given
 * by offset and count, and whether it came encrypted. All values are fixed by the constructor.
 */
using System;

namespace MeldaRel.GTNetworking {
public class ConnectionReceivedEventArgs : EventArgs {
	private Guid source;
	private byte[] buffer;
	private int offset;
	private int count;
	private bool encrypted;

	public ConnectionReceivedEventArgs(Guid source, byte[] buffer, int offset, int count, bool encrypted) {
		this.source = source;
		this.buffer = buffer;
		this.offset = offset;
		this.count = count;
		this.encrypted = encrypted;
	}

	public Guid Source { get { return source; } }

	/// <summary>
	/// The array is returned as stored, so only the bytes from Offset for Count belong to this
	/// message.
	/// </summary>
	public byte[] Buffer { get { return buffer; } }

	public int Offset { get { return offset; } }

	public int Count { get { return count; } }

	public bool Encrypted { get { return encrypted; } }
}
}
