/*
 * Lists the states of a file transfer and which way it goes.
 */
namespace MeldaRel.GTNetworking {
public enum FileTransferStatus {
	NotStarted,
	Transferring,
	Paused,
	Completed,
	Cancelled
}

public enum FileTransferDirection {
	Upload,
	Download
}
}
