/*
 * Event data carrying the Guid of the subconnection an event concerns.
 */
using System;

namespace MeldaRel.GTNetworking {
public class SubconnectionEventArgs : EventArgs {
	private Guid subconnection;

	public SubconnectionEventArgs(Guid subconnection) {
		this.subconnection = subconnection;
	}

	public Guid Subconnection { get { return subconnection; } }
}
}
