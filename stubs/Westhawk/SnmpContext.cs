// Stand-in for the Westhawk SNMP stack (uk.co.westhawk.snmp), which no registry serves: the
// context that a PDU is sent through, real SNMPv1 over UDP. Only what the shim calls.
using System;
using System.Net;
using System.Net.Sockets;

namespace uk.co.westhawk.snmp.stack
{
	/// <summary>
	/// Constants of an SNMP context.
	/// </summary>
	public static class SnmpContextBasisFace_Fields
	{
		/// <summary>
		/// The SNMP agent's port.
		/// </summary>
		public const int DEFAULT_PORT = 161;
	}

	/// <summary>
	/// Thrown when an agent does not answer.
	/// </summary>
	[Serializable]
	public class AgentException : Exception
	{
		/// <summary>
		/// Creates the exception with its message.
		/// </summary>
		public AgentException(string message)
			: base(message)
		{ }
	}

	/// <summary>
	/// An SNMPv1 agent at a host and port, and the community sent to it.
	/// </summary>
	public class SnmpContext
	{
		private readonly IPEndPoint agent;
		private Socket socket;

		/// <summary>
		/// Creates a context for the agent at the given address and port.
		/// </summary>
		public SnmpContext(string host, int port)
		{
			agent = new IPEndPoint(IPAddress.Parse(host), port);
		}

		/// <summary>
		/// The community sent with each request; none sends an empty one.
		/// </summary>
		public string Community { get; set; }

		/// <summary>
		/// Closes the context's socket; it may be called more than once.
		/// </summary>
		public void destroy()
		{
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
		}

		/// <summary>
		/// Sends the request once for each interval, waiting that many milliseconds for the
		/// answer with the same request id.
		/// </summary>
		internal SnmpMessage Exchange(SnmpMessage request, int[] intervals)
		{
			byte[] data = request.Encode();
			byte[] buffer = new byte[65536];
			try
			{
				if (socket == null)
				{
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				}
				foreach (int interval in intervals)
				{
					socket.SendTo(data, agent);
					DateTime deadline = DateTime.UtcNow.AddMilliseconds(interval);
					TimeSpan left;
					while ((left = deadline - DateTime.UtcNow) > TimeSpan.Zero
						&& socket.Poll((int)(left.Ticks / 10), SelectMode.SelectRead))
					{
						int length = socket.Receive(buffer);
						SnmpMessage reply = SnmpMessage.Decode(buffer, length);
						if (reply.RequestId == request.RequestId)
						{
							return reply;
						}
					}
				}
			}
			catch (SocketException)
			{
			}
			throw new AgentException("Timed out");
		}
	}

	/// <summary>
	/// A context for the agent at a host and port; here each is a plain context of its own.
	/// </summary>
	public class SnmpContextPool : SnmpContext
	{
		/// <summary>
		/// Creates a context for the agent at the given address and port.
		/// </summary>
		public SnmpContextPool(string host, int port)
			: base(host, port)
		{ }
	}
}
