/*
 * Reads five identity objects (hardware model, hardware version, firmware version, OS version and
 * a unique ID) from a device over SNMP in a single request. The one static method builds a pooled
 * SNMP context for each attempt, sends one GETNEXT holding all five OIDs, and copies the reply
 * values into its out parameters. Agent failures and a non-zero error status are retried, with a
 * retry interval that grows by 250 on each pass, until it passes 3500; after that the exception is
 * rethrown to the caller.
 */
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
	public class ManagedDeviceMib
	{
		/// <summary>
		/// These are column prefixes, not full instances: GETNEXT returns the first object that
		/// follows each one, so no instance suffix is needed.
		/// </summary>
		private const string hardwareModelOid = "1.3.6.1.4.1.1963.25.2.1.2";
		private const string hardwareVersionOid = "1.3.6.1.4.1.1963.25.2.1.3";
		private const string firmwareVersionOid = "1.3.6.1.4.1.1963.25.2.1.4";
		private const string osVersionOid = "1.3.6.1.4.1.1963.25.2.1.5";
		private const string uniqueIdOid = "1.3.6.1.4.1.1963.25.2.2.1";
		
        /// <summary>
        /// The constructor is private, so the type is used only through its static method.
        /// </summary>
        private ManagedDeviceMib()
		{
		}

		/// <summary>
		/// This method issues a SNMP get command to retrieve the managed device MIB objects
		/// </summary>
		/// <param name="ipAddress">The IP Address of the device.</param>
		/// <param name="community">The SNMP community string.</param>
		public static void GetManagedDeviceMibData(string ipAddress, string community,
            out string hardwareModel, out string hardwareVersion, out string firmwareVersion,
            out string osVersion, out byte[] uniqueID)
		{
            // Variable declarations
            SnmpContextPool context = null;
            BlockPdu pdu;
            bool pduSucceeded = true;
            int timeout = 250;
            // The outputs start as null so every out parameter is assigned before the loop runs.
            hardwareModel = null;
            hardwareVersion = null;
            firmwareVersion = null;
            osVersion = null;
            uniqueID = null;
            while (pduSucceeded)
            {
                try
                {
                    // The one-element array carries the current timeout; the outer loop, not the
                    // PDU, raises it between attempts.
                    int[] retries = { timeout };
                    // A new context is built on every pass because the finally block destroys it
                    // at the end of each attempt.
                    context = new SnmpContextPool(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
                    context.Community = community;
                    pdu = new BlockPdu(context);
                    pdu.RetryIntervals = retries;

                    //'Call' the Get Request
                    pdu.PduType = Pdu.GETNEXT;
                    // The reply bindings come back in this order, so indexes 0 to 4 below map to
                    // model, hardware version, firmware version, OS version and unique ID.
                    pdu.addOid(hardwareModelOid);
                    pdu.addOid(hardwareVersionOid);
                    pdu.addOid(firmwareVersionOid);
                    pdu.addOid(osVersionOid);
                    pdu.addOid(uniqueIdOid);
                    varbind[] vbReturn = null;
                    try
                    {
                        vbReturn = pdu.ResponseVariableBindings;
                    }
                    catch (AgentException)
                    {
                        context.destroy();
                        throw;
                    }
                    if (pdu.ErrorStatus == 0)
                    {
                        hardwareModel = vbReturn[0].Value.ToString();
                        hardwareVersion = vbReturn[1].Value.ToString();
                        firmwareVersion = vbReturn[2].Value.ToString();
                        osVersion = vbReturn[3].Value.ToString();
                        // The unique ID is kept as raw octets rather than text; a value of another
                        // type throws InvalidCastException, which is not caught here and so is not
                        // retried.
                        uniqueID = ((AsnOctets)(vbReturn[4].Value)).Bytes;
                    }
                    else
                    {
                        context.destroy();
                        // A non-zero error status becomes an SnmpException, so the catch below
                        // retries it the same way as an agent failure.
                        throw new SnmpException(pdu.ErrorStatusString);
                    }
                    // This is reached only after all five values are copied, and it ends the loop.
                    pduSucceeded = false;
                }
                catch (AgentException)
                {
                    // The timeout steps through 250, 500 and so on up to 3500, which gives 14
                    // attempts; the failure that pushes it to 3750 is rethrown.
                    timeout = timeout + 250;
                    if (timeout > 3500)
                    {
                        pduSucceeded = false;
                        // stop trying and clean up
                        throw;
                    }
                }
                catch (SnmpException)
                {
                    timeout = timeout + 250;
                    if (timeout > 3500)
                    {
                        pduSucceeded = false;
                        // stop trying and clean up
                        throw;
                    }
                }
                finally
                {
                    // This runs after every attempt, whether it succeeds or fails, so each pass
                    // releases its own context.
                    context.destroy();
                }
            }
        }
	}
}
