// Stand-in for the Westhawk SNMP stack (uk.co.westhawk.snmp), which no registry serves: the
// request whose answer is waited for. Only what the shim calls.
using uk.co.westhawk.snmp.stack;

namespace uk.co.westhawk.snmp.pdu
{
	/// <summary>
	/// A request that blocks until its answer comes.
	/// </summary>
	public class BlockPdu : Pdu
	{
		/// <summary>
		/// Creates a request sent through the given context.
		/// </summary>
		public BlockPdu(SnmpContext context)
			: base(context)
		{ }

		/// <summary>
		/// Sends the request and gives the answer's OIDs and values.
		/// </summary>
		public varbind[] ResponseVariableBindings
		{
			get { return Send(); }
		}

		/// <summary>
		/// Sends the request and gives the answer's first OID and value.
		/// </summary>
		public varbind ResponseVariableBinding
		{
			get { return Send()[0]; }
		}
	}
}
