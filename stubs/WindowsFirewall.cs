// Stand-in for the Windows firewall port rule that TcpConnection opens for its server port.
// There is no Windows firewall here: the rule is only recorded, and nothing is opened or closed.
using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace MeldaRel.GTNetworking
{
	public class WindowsFirewall : ISupportInitialize, IDisposable
	{
		public string Description;
		public bool Enabled;
		public int Port;
		public ProtocolType Protocol;

		public void BeginInit() { }

		public void EndInit() { }

		public void Dispose() { }
	}
}
