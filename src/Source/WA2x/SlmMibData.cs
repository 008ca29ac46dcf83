using System;

using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// This is a container struct for the Slm MIB data
	/// </summary>
	public struct SlmData
	{
		private string version;
		private int uptimePolicy;
		private long stateChangeTick;
		private int newState;
		private string stateChangeReason;
		/// <summary>
		/// sysUpTime in TimeTicks, hundredths of a second: 360000 is one hour.
		/// </summary>
		private long upTime;

		/// <summary>
		/// The version of the Slm MIB on the device.
		/// </summary>
		public string slmVersion
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}

		/// <summary>
		/// Returns whether or not the uptime of the slm should affect the transition time 
		/// or not
		/// </summary>
		public int slmUptimePolicy
		{
			get
			{
				return uptimePolicy;
			}
			set
			{
				uptimePolicy = value;
			}
		}

		/// <summary>
		/// The last time when a state change occurred.
		/// </summary>
		public long slmStateChangeTick
		{
			get
			{
				return stateChangeTick;
			}
			set
			{
				stateChangeTick = value;
			}
		}

		/// <summary>
		/// The current state of the device
		/// </summary>
		public int slmNewState
		{
			get
			{
				return newState;
			}
			set
			{
				newState = value;
			}
		}

		/// <summary>
		/// The last reason for which the state has changed.
		/// </summary>
		public string slmStateChangeReason
		{
			get
			{
				return stateChangeReason;
			}
			set
			{
				stateChangeReason = value;
			}
		}

		/// <summary>
		/// The time since the device has started up.
		/// </summary>
		public long slmUpTime
		{
			get
			{
				return upTime;
			}
			set
			{
				upTime = value;
			}
		}
	}

	/// <summary>
	/// Raised when the agent answers with a nonzero error status, carrying the PDU's error status
	/// text. The protected constructor lets the exception be deserialized.
	/// </summary>
	[Serializable]
	public class SnmpException : Exception 
	{
		public SnmpException() 
		{ }

		public SnmpException(string message) 
			: base(message) 
		{ }

		public SnmpException(string message, Exception previousException) 
			: base(message, previousException) 
		{ }

		protected SnmpException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) 
			: base(info, context) 
		{ }
	}
	/// <summary>
	/// This is a class encapsulating the Slm MIB
	/// </summary>
	public class SlmMibData
	{
		internal const string slmVersionOid						= "1.3.6.1.4.1.1963.25.1.1.1";
		internal const string slmUptimePolicyOid				= "1.3.6.1.4.1.1963.25.1.1.2";
		internal const string slmStateTableEntryOid 			= "1.3.6.1.4.1.1963.25.1.2.1.1";
		internal const string slmStateChangeTickOid				= "1.3.6.1.4.1.1963.25.1.2.1.1.1";
		/// <summary>
		/// Has no .0 instance suffix, so GETNEXT returns the instance.
		/// </summary>
		internal const string oidSysUpTime = "1.3.6.1.2.1.1.3";

		public SlmMibData()
		{
		}

		/// <summary>
		/// This method issues a SNMP get command to retrieve all of the Slm MIB objects
		/// </summary>
		/// <param name="ipAddress">The IP Address of the device.</param>
		/// <param name="community">The SNMP community string.</param>
		public static SlmData GetSlmData( string ipAddress, string community )
		{
            // Variable declarations
            SnmpContextPool context = null;
		    BlockPdu pdu;
		    SlmData data = new SlmData();
		    bool pduSucceeded = true;
            // Waits run from 250 to 3500 ms, 14 attempts in all, and each pass's two requests
            // share the same wait. Every retried path destroys the context first, since the next
            // pass builds a new one.
            int timeout = 250;
            while(pduSucceeded)
            {
                try
                {
                    int[] retries = {timeout};
                    context = new SnmpContextPool(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
                    context.Community = community;
                    pdu = new BlockPdu(context);
                    pdu.RetryIntervals = retries;

                    //'Call' the Get Request
                    pdu.PduType = Pdu.GETNEXT;
                    // Indices 0 to 2 of the reply follow this order.
                    pdu.addOid(slmVersionOid);
                    pdu.addOid(slmUptimePolicyOid);
                    pdu.addOid(oidSysUpTime);
                    varbind[] vbReturn;
                    try
                    {
                        vbReturn = pdu.ResponseVariableBindings;
                    }
                    catch(AgentException ex)
                    {
                        context.destroy(); 
                        throw ex;
                    }
                    if (pdu.ErrorStatus == 0)
                    {                    
                        data.slmVersion = vbReturn[0].Value.ToString();
                        // The policy must come back as INTEGER and sysUpTime as an unsigned type.
                        // Any other type throws InvalidCastException, which is not retried.
                        data.slmUptimePolicy = ((AsnInteger) (vbReturn[1].Value)).Value;
                        data.slmUpTime = ((AsnUnsInteger) (vbReturn[2].Value)).Value;
                    }
                    else
                    {
                        context.destroy(); 
                        throw new SnmpException(pdu.ErrorStatusString);
                    }

                    // This second request runs on the same context. GETNEXT on the bare column
                    // OIDs returns the first row of each column, so only the first row of the
                    // state table is read.
                    pdu = new BlockPdu(context);
                    pdu.RetryIntervals = retries;
                    pdu.PduType = Pdu.GETNEXT;
                    pdu.addOid(slmStateChangeTickOid);
                    // Columns 2 and 3 of the state table entry, next to column 1 in
                    // slmStateChangeTickOid.
                    pdu.addOid("1.3.6.1.4.1.1963.25.1.2.1.1.2");
                    pdu.addOid("1.3.6.1.4.1.1963.25.1.2.1.1.3");
                    try
                    {
                        vbReturn = pdu.ResponseVariableBindings;
                    }
                    catch(AgentException ex)
                    {
                        context.destroy(); 
                        throw ex;
                    }
                    if (pdu.ErrorStatus == 0)
                    {                    
                        data.slmStateChangeTick = ((AsnUnsInteger) (vbReturn[0].Value)).Value;
                        data.slmNewState = ((AsnInteger) (vbReturn[1].Value)).Value;
                        data.slmStateChangeReason = vbReturn[2].Value.ToString();
                    }
                    else
                    {
                        context.destroy(); 
                        throw new SnmpException(pdu.ErrorStatusString);
                    }						
                    // Set only after both requests succeed, so a failure in the second request
                    // repeats the first one too.
                    pduSucceeded = false;
                }
                catch(AgentException e)
                {
                    timeout = timeout + 250;
                    if (timeout > 3500)
                    {
                        pduSucceeded = false;
                        // stop trying and clean up
                        throw e;
                    }
                }
                catch(SnmpException e)
                {
                    timeout = timeout + 250;
                    if (timeout > 3500)
                    {
                        pduSucceeded = false;
                        // stop trying and clean up
                        throw e;
                    }
                }
            }

            // Reached only on success, since every failure path has already destroyed the context.
            context.destroy(); 
		    return data;
		}

	}
}
