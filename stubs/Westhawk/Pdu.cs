// Stand-in for the Westhawk SNMP stack (uk.co.westhawk.snmp), which no registry serves: the
// request that a caller fills, sends and reads the answer of. Only what the shim calls.
using System.Collections.Generic;
using System.Threading;

namespace uk.co.westhawk.snmp.stack
{
	/// <summary>
	/// One OID and its value.
	/// </summary>
	public class varbind
	{
		internal varbind(string oid, AsnObject value)
		{
			Oid = oid;
			Value = value;
		}

		/// <summary>
		/// The dotted OID.
		/// </summary>
		public string Oid { get; private set; }

		/// <summary>
		/// The value, or null for NULL.
		/// </summary>
		public AsnObject Value { get; private set; }
	}

	/// <summary>
	/// An SNMPv1 request: its type, the OIDs it names and how it is retried.
	/// </summary>
	public abstract class Pdu
	{
		/// <summary>
		/// The PduType that asks for the OID after each one named (0 asks for the OID itself).
		/// </summary>
		public const int GETNEXT = 2;

		/// <summary>
		/// The PduType that sends a SetRequest.
		/// </summary>
		public const int SET = 3;

		private static readonly string[] errorNames =
			{ "No error", "Value too big", "No such name", "Bad value", "Read only", "General error" };
		private static int lastRequestId;
		private readonly SnmpContext context;
		private readonly List<varbind> request = new List<varbind>();

		/// <summary>
		/// Creates a request sent through the given context.
		/// </summary>
		protected Pdu(SnmpContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// The request's type: 0 GET, GETNEXT or SET.
		/// </summary>
		public int PduType { get; set; }

		/// <summary>
		/// One send for each entry, each waiting that many milliseconds for the answer.
		/// </summary>
		public int[] RetryIntervals { get; set; }

		/// <summary>
		/// The answer's SNMPv1 error status, 0 for none.
		/// </summary>
		public int ErrorStatus { get; private set; }

		/// <summary>
		/// The name of the answer's error status.
		/// </summary>
		public string ErrorStatusString
		{
			get { return ErrorStatus < errorNames.Length ? errorNames[ErrorStatus] : "Error " + ErrorStatus; }
		}

		/// <summary>
		/// Names an OID, with the value NULL.
		/// </summary>
		public void addOid(string oid)
		{
			addOid(oid, null);
		}

		/// <summary>
		/// Names an OID with a value to set.
		/// </summary>
		public void addOid(string oid, AsnObject value)
		{
			request.Add(new varbind(oid, value));
		}

		/// <summary>
		/// Sends the request and blocks until its answer; throws AgentException when none comes.
		/// </summary>
		protected varbind[] Send()
		{
			SnmpMessage message = new SnmpMessage();
			message.Community = context.Community;
			message.Type = PduType == GETNEXT ? SnmpMessage.GetNextRequest : PduType;
			message.RequestId = Interlocked.Increment(ref lastRequestId);
			message.Bindings = request;
			SnmpMessage reply = context.Exchange(message, RetryIntervals);
			ErrorStatus = reply.ErrorStatus;
			return reply.Bindings.ToArray();
		}
	}
}
