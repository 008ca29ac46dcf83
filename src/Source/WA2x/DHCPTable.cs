using System;
using System.Net;
using System.Collections;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// This structure keeps and holds information returned from 
	/// the MIB Walk.
	/// </summary>
    [Serializable]
	public struct DhcpEntries
	{
		///IP Addresses
		private string ipAddress;

		// Mac Addresses
		private byte[] macAddress;

		/// <summary>
		/// IP Addresses
		/// </summary>
		public string IPAddress
		{
			get
			{
				return ipAddress;
			}
			set
			{
				ipAddress = value;
			}
		}

		/// <summary>
		/// MAC Addresses
		/// </summary>
		public byte[] MacAddress
		{
			get
			{
                // Stays null when the row had no readable client ID. Otherwise it holds the client
                // ID minus its first byte.
                return macAddress;
			}
			set
			{
                macAddress = value;
			}
		}
	}

	/// <summary>
	/// Walks one access point's DHCP table by SNMP. Under START_OBJID, column 1 holds each row's IP
	/// address, 2 its state and 3 its client ID. The column-1 value is taken as the row index.
	/// </summary>
	public class DHCPTable
	{
		private const string START_OBJID = 
			"1.3.6.1.4.1.469.1000.2.107.1.1";

		private	const string COL_IPADDR 	= "1";
		private	const string COL_STATE 		= "2";
		private	const string COL_CLIENTID 	= "3";
		
		public DHCPTable()
		{
		}

		/// <summary>
		/// This method issues a SNMP get command to retreive the following values.
		/// 1. IP Address
		/// 
		/// Also, issues a SNMP get command to retrieve the following values
		/// 1. Entry in use
        /// 2. MAC Address
		/// </summary>
		/// <param name="ipAddress">The IP Address of the device to discover.</param>
		/// <param name="community">The snmp community string.</param>
		/// <param name="count">OUT parameter which represents the number of free addresses in 
		//   the DHCP table.</param>
		/// <returns>DhcpEntries[] IP and Mac addresses for devices with a DHCP table entry</returns>
        public static DhcpEntries[] GetIPAddressIssued(string ipAddress, string community, out int count)
        {
            // One context serves the whole walk and is destroyed in the finally block, whichever
            // way the walk ends.
            SnmpContext context = new SnmpContext(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
            context.Community = community;
            BlockPdu pdu = null;
            ArrayList entryList = new ArrayList();
            int nFreeCount = 0;
            bool bStop = false;
            string sortingIndex = "";
            DhcpEntries[] dhcpEntries = null;
            varbind vbReturn = null;

            // A rethrown AgentException ends the walk but keeps the rows already gathered. Any
            // other exception leaves the method after the context is destroyed.
            try
            {
                while (!bStop)
                {
                    string oidName = START_OBJID + "." + COL_IPADDR;
                    //If there's a dynamic index (from Get Request, so we can look at each entry)
                    if (sortingIndex.Length > 0)
                    {
                        //Add the dynamic index on to oidName
                        oidName = oidName + "." + sortingIndex;
                    }
                    bool pduSucceeded = true;
                    // An exception raises the wait by 250 ms: 250, 500 … 3500, which makes 14
                    // attempts. After the 14th failure the wait passes 3500 and the exception is
                    // rethrown.
                    int timeout = 250;
                    while(pduSucceeded)
                    {                    
                        try
                        {
                            pdu = new BlockPdu(context);
                            pdu.PduType = Pdu.GETNEXT;
                            // A single interval gives each BlockPdu one wait of timeout; the loop
                            // around it does the retrying.
                            pdu.RetryIntervals = new int[]{timeout};
                            pdu.addOid(oidName);
                            vbReturn = pdu.ResponseVariableBinding;
                            if(pdu.ErrorStatus == 0)
                            {
                                pduSucceeded = false;
                            }
                            
                        }
                        catch(Exception)
                        {
                            timeout = timeout + 250;
                            if (timeout > 3500)
                            {
                                pduSucceeded = false;
                                // stop trying and clean up
                                throw;
                            }
                        }
                    }

                    if (pdu.ErrorStatus == 0)
                    {
                        // The column-1 value becomes the row index, used both for this row's other
                        // columns and for the next GETNEXT.
                        if (vbReturn != null)
                        {
                            //Save the dynamic index in case we need it for the next GET_NEXT_REQUEST
                            sortingIndex = vbReturn.Value.ToString();

                            //If we're not out of the branch of the MIB tree we want, search further
                            if (vbReturn.Oid.ToString().StartsWith(START_OBJID + "." + COL_STATE) == false)
                            {
                                varbind[] vbStatus = null;
                                BlockPdu blockPdu = null;
                                pduSucceeded = true;
                                timeout = 250;
                                while(pduSucceeded)
                                {
                                    try
                                    {
                                        blockPdu = new BlockPdu(context);
                                        blockPdu.PduType = 0;
                                        blockPdu.RetryIntervals = new int[] { timeout };
                                        // State and client ID of the same row come back in one
                                        // request, so vbStatus[0] is the state and vbStatus[1] the
                                        // client ID.
                                        blockPdu.addOid(START_OBJID + "." + COL_STATE + "." + sortingIndex);
                                        blockPdu.addOid(START_OBJID + "." + COL_CLIENTID + "." + sortingIndex);
                                        vbStatus = blockPdu.ResponseVariableBindings;
                                        if(blockPdu.ErrorStatus == 0)
                                        {
                                            pduSucceeded = false;
                                        }
                                        
                                    }
                                    catch(Exception)
                                    {
                                        timeout = timeout + 250;
                                        if (timeout > 3500)
                                        {
                                            pduSucceeded = false;
                                            // stop trying and clean up
                                            throw;
                                        }
                                    }
                                }

                                if (blockPdu.ErrorStatus == 0)
                                {
                                    if (vbStatus != null)
                                    {
                                        // Only rows whose state reads 4 become entries. Rows
                                        // reading 0 are counted as free, and any other state is
                                        // skipped.
                                        if (vbStatus[0].Value.ToString() == "4")
                                        {
                                            DhcpEntries dhcpEntry = new DhcpEntries();
                                            dhcpEntry.IPAddress = sortingIndex;
                                            try
                                            {
                                                if (vbStatus[1].Value != null)
                                                {
                                                    // A client ID that is not AsnOctets throws here. The
                                                    // catch below still adds the entry, with MacAddress
                                                    // left null.
                                                    dhcpEntry.MacAddress =
                                                        ((AsnOctets) (vbStatus[1].Value)).Bytes;

                                                    // Strip off the first byte of the address which is an unneeded byte.
                                                    int length = dhcpEntry.MacAddress.GetLength(0);
                                                    // The length check keeps an empty client ID from
                                                    // asking for an array of -1 bytes. Example: 7 octets
                                                    // become 6, with octet 0 dropped.
                                                    if (length > 0)
                                                    {
                                                        byte[] barr = new byte[length - 1];
                                                        for (int i = 1; i < length; i++)
                                                            barr[i - 1] = dhcpEntry.MacAddress[i];
                                                        dhcpEntry.MacAddress = barr;
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }	
                
                                            entryList.Add(dhcpEntry);
                                        }
                                        else if (vbStatus[0].Value.ToString() == "0")
                                        {
                                            nFreeCount ++;
                                        }
                                    }
                                }
                            }
                            
                            else
                            {
                                bStop = true;
                            }                
                        }
                    }
                }
            }
            catch (AgentException)
            {
            }
            finally
            {
                //Clean up
                vbReturn = null;
                pdu = null;
                context.destroy();
                context = null;
            }
            // An empty walk gives a zero-length array, never null.
            dhcpEntries = new DhcpEntries[entryList.Count];
            entryList.CopyTo(dhcpEntries);

            count = nFreeCount;
            return dhcpEntries;
        }    
	}
}
