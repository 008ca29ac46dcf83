/*
 * Registers and unregisters a trap target on a device by walking the device's trap target table
 * over SNMP and then issuing one SET. Both public methods resolve the target address with
 * TrapAddress.GetTrapAddress and open an SnmpContext with the given community. They then walk the
 * table row by row with GETNEXT on the index, status and address columns, feeding each reply's
 * OIDs into the next request. RegisterTrap collects the rows it passes, then re-enables a disabled
 * row for the address, fills another row through SetPdu, or overwrites the last row.
 * DeRegisterTrap sets the matching row's status to disabled, and AgentException failures in either
 * method go to a Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// Class to enable or disable a trap on the device
    /// the value s for  status are
    /// 1-enabled
    /// 2-disabled
    /// 3-deleted
    /// </summary>
    public class Trap
    {
        /// <summary>
        /// Status column values; ToString("d") turns a member into its decimal text, so Enabled
        /// compares against the column as "1".
        /// </summary>
        private enum TrapStatus
        {
            Enabled = 1,
            Disabled = 2,
            Deleted = 3
        };


        /// <summary>
        /// Column sub-identifiers appended to FIRST_TRAP_ENTRY to form a column OID, with a row
        /// suffix appended after that: the status of row ".3" is FIRST_TRAP_ENTRY + ".2" + ".3".
        /// </summary>
        private const string COL_INDEX = "1";
        private const string COL_STATUS = "2";
        private const string COL_IPADDRESS = "3";
        private const string COL_COMMUNITY = "4";
        private const string COL_NAME = "5";
        private const string COL_PORT = "6";
        /// <summary>
        /// Base OID that every column OID in this class is built from.
        /// </summary>
        private const string FIRST_TRAP_ENTRY = "1.3.6.1.4.1.1963.25.2.3.1.1";
        /// <summary>
        /// Fixed values SetPdu writes into a row, with 162 being the standard SNMP trap port.
        /// </summary>
        private const string TRAP_TARGET_NAME = "Easy ADC Console";
        private const string TRAP_TARGET_COMMUNITY = "public";
        private const int TRAP_TARGET_PORT = 162;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Trap()
        {
        }

        /// <summary>
        /// Ensures an enabled row for the resolved address exists. It makes no change when the walk
        /// already finds one, and writes exactly one row otherwise.
        /// </summary>
        public static void RegisterTrap(string ipAddress, string community)
        {
            // first_trap_entry stays fixed as the index column prefix. indexId, statusId and
            // ipAddrId start as bare column OIDs and are advanced to each returned row's OIDs, so
            // each GETNEXT moves one row.
            string first_trap_entry = FIRST_TRAP_ENTRY + "." + COL_INDEX;
            string indexId = FIRST_TRAP_ENTRY + "." + COL_INDEX;
            string statusId = FIRST_TRAP_ENTRY + "." + COL_STATUS;
            string ipAddrId = FIRST_TRAP_ENTRY + "." + COL_IPADDRESS;


            // What the walk saw in these flags steers which row the write phase picks.
            bool terminateSearch = false;
            bool foundEmpty = false;
            bool foundIntermecTrap = false;
            TrapEntries[] trapEntries;
            ArrayList arr = new ArrayList();
            SnmpContext c = null;
            BlockPdu pdu;
            varbind[] mvarFound;
            string trapAddr;


            trapAddr = TrapAddress.GetTrapAddress(ipAddress);

            EventLog eventLog1 = null;

            // Create the event log
            try
            {
                // Failures opening the log are swallowed so registration still goes ahead.
                eventLog1 = new EventLog("Intermec EasyADC");
                eventLog1.Source = "EasyADC Information";

            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }

           

            c = new SnmpContext(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
            c.Community = community;
            try
            {
                //Search phase
                while (terminateSearch == false)
				{
                    //First pdu
                    pdu = new BlockPdu(c);
                    // GETNEXT on the three columns returns the next row's index, status and
                    // address in that order, which is why mvarFound[0], [1] and [2] are read as
                    // those columns.
                    pdu.PduType = Pdu.GETNEXT;
                    pdu.RetryIntervals = new int[]{250, 500, 750, 1000};
                    pdu.addOid(indexId);
                    pdu.addOid(statusId);
                    pdu.addOid(ipAddrId);

                    // No separate send call is made; the request is issued when the response
                    // bindings are read.
                    mvarFound = pdu.ResponseVariableBindings;


                    // A nonzero error status or missing reply ends the walk, and the write phase
                    // then uses whatever rows were collected.
                    if (pdu.ErrorStatus == 0 && mvarFound != null)
                    {
                        //If the VariableBindings is not null
                        indexId = mvarFound[0].Oid.ToString();
                        // Once GETNEXT runs past the index column, the returned OID no longer
                        // starts with its prefix, which marks the end of the table.
                        if (indexId.StartsWith(first_trap_entry))
                        {
                            TrapEntries trapEntry;
                            trapEntry = new TrapEntries();
                            trapEntry.Oid = indexId;
                            trapEntry.TrapIndex = mvarFound[0].Value.ToString();
                            trapEntry.TrapStatus = mvarFound[1].Value.ToString();
                            trapEntry.IPAddress = mvarFound[2].Value.ToString();
                            // Advancing statusId and ipAddrId to this row keeps the three columns
                            // in step for the next GETNEXT.
                            statusId = mvarFound[1].Oid.ToString();
                            ipAddrId = mvarFound[2].Oid.ToString();
                            // A row already holding the resolved address ends the walk, so it is
                            // always the last entry in arr. Only an enabled one ("1") skips the
                            // write phase.
                            if (trapEntry.IPAddress == trapAddr)
                            {
 
                                //Set the trapEntry status
                                if (trapEntry.TrapStatus == Trap.TrapStatus.Enabled.ToString("d"))
                                {
                                    trapEntry.Status = RowStatus.Found;
                                    foundIntermecTrap = true;
                                }
                                else
                                {       
                                    trapEntry.Status = RowStatus.FoundDisabled;
                                }
                                terminateSearch = true;
                            }
                            else if (trapEntry.TrapStatus.Length == 0)
                            {
                                // An empty status text marks a free row.
                                foundEmpty = true;
                                trapEntry.Status = RowStatus.Empty;
                            }
                            else if (trapEntry.TrapStatus != Trap.TrapStatus.Enabled.ToString("d"))
                            {
                                // A row whose status is not "1" can be reused. An enabled row for
                                // another address gets no Status assigned here.
                                trapEntry.Status = RowStatus.NonEnabled;
                            }


                            // Every row passed is kept, so the write phase can scan them in table
                            // order.
                            arr.Add(trapEntry);
                        }
                        else
                        {
                            // End of the trap table
                            terminateSearch = true;
                        }
                    }
                    else
                    {
                        terminateSearch = true;
                    }
				}
				
                //If we haven't found with got with the good value, Use a valid on.
                //Follow this order: Disable value -> NotValid Value  -> Next Open
                if ( foundIntermecTrap == false)
				{
					// The write phase runs only when no enabled row for this address was found.
					// One PDU collects the bindings for the single row chosen.
					trapEntries = new TrapEntries[arr.Count];
					arr.CopyTo(trapEntries);

                    pdu = new BlockPdu(c);
                    pdu.RetryIntervals = new int[] { 250, 500, 750, 1000 };
					terminateSearch = false;
					// The first qualifying row in table order wins. Because a disabled match is
					// always last, any free row before it is filled instead of re-enabling the
					// match.
					for(int i = trapEntries.GetLowerBound(0); 
                        i <= trapEntries.GetUpperBound(0);i++)
					{
						// Removing the index column prefix leaves the row suffix. For example,
						// first_trap_entry + ".3" yields ".3", which is appended to other column
						// OIDs.
						string id = trapEntries[i].Oid.Replace(first_trap_entry, "");
						//Check Disable value
						if (trapEntries[i].Status == RowStatus.FoundDisabled)
						{
							// For a disabled row with this address, only the status is changed;
							// its other columns are left as they are.
							AsnInteger st = new AsnInteger((int)Trap.TrapStatus.Enabled);
							pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_STATUS + id, st);
							terminateSearch = true;
							break;
						}
                        if (trapEntries[i].Status == RowStatus.Empty)
                        {
                            SetPdu(id, ref pdu, trapAddr);
                            terminateSearch = true;
                            break;
                        }
						//Check NotValidvalue
						if (trapEntries[i].Status == RowStatus.NonEnabled && foundEmpty == false)
						{
                            // Non-enabled rows are overwritten only when the walk found no free
                            // row anywhere, including later in the table.
                            SetPdu(id, ref pdu, trapAddr);
                            terminateSearch = true;
							break;
						}
 					}
					// No row qualified, so each collected row was enabled and held another
					// address. The last row's suffix is reused, so SetPdu overwrites that last
					// row.
					if (terminateSearch == false)
					{
						//This means -> Object active and NonIntermecTrap or IntermecTrap -> Set new 
						//target
						string id;
                        id = trapEntries[trapEntries.GetUpperBound(0)].Oid.Replace(first_trap_entry,"");
                        SetPdu(id, ref pdu, trapAddr);

                        terminateSearch = true;
					}
                    // Execute the request
                    if (terminateSearch == true)
                    {
                        // The type becomes SET only after all bindings are added, and reading the
                        // response sends the write.
                        pdu.PduType = Pdu.SET;
                        mvarFound = pdu.ResponseVariableBindings;
                    }

				}
            }
            catch (AgentException e)
            {
                // Write to the log.
                try
                {
                    // The log is cleared once it holds 100 or more entries, so it does not keep
                    // growing.
                    if (eventLog1.Entries.Count >= 100)
                    {
                        eventLog1.Clear(); 
                    }
                    
                    // Only AgentException is logged here; any other exception leaves the method
                    // after the finally block runs.
                    eventLog1.WriteEntry("Exception in RegisterTrap: " + ipAddress + "  " + e.Message+e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }

            finally
            {
                trapEntries = null;
                arr.Clear();
                arr = null;
                pdu = null;
                // The context is destroyed whether the walk and write succeed or throw.
                c.destroy();
                c = null;
            }
        }


        /// <summary>
        /// Adds five SET bindings that fill the row named by the oid suffix: status enabled, the
        /// parsed address, then the fixed community, name and port. It only fills the PDU; the
        /// caller sets the type and reads the response. IPAddress.Parse throws FormatException for
        /// text that is not an address.
        /// </summary>
        private static void SetPdu(string oid, ref BlockPdu pdu, string trapAddr)
        {
            //Set the Row as Confirmed
            AsnInteger st1 = new AsnInteger((int)Trap.TrapStatus.Enabled);
            pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_STATUS + oid, st1);
            AsnOctets ipAddr = new AsnOctets(IPAddress.Parse(trapAddr));
            pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_IPADDRESS + oid, ipAddr);
            //trap target community
            ipAddr = new AsnOctets(TRAP_TARGET_COMMUNITY);
            pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_COMMUNITY + oid, ipAddr);
            //trap target name
            ipAddr = new AsnOctets(TRAP_TARGET_NAME);
            pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_NAME + oid, ipAddr);
            //trap target port
            st1 = new AsnInteger(TRAP_TARGET_PORT);
            pdu.addOid(FIRST_TRAP_ENTRY + "." + COL_PORT + oid, st1);
        }


        /// <summary>
        /// Walks the same table as RegisterTrap until a row holds the resolved address, then sets
        /// that row's status to disabled. Nothing is written when no row matches or the match is
        /// already disabled.
        /// </summary>
        public static void DeRegisterTrap(string ipAddress, string community)
        {
            string first_trap_entry = FIRST_TRAP_ENTRY + "." + COL_INDEX;
            string indexId = FIRST_TRAP_ENTRY + "." + COL_INDEX;
            string statusId = FIRST_TRAP_ENTRY + "." + COL_STATUS;
            string ipAddrId = FIRST_TRAP_ENTRY + "." + COL_IPADDRESS;
            string statusValue, ipAddressValue;
            // currStatus stays None unless a matching row is found, and the SET step is then
            // skipped.
            RowStatus currStatus = RowStatus.None;
            bool terminateSearch = false;
            SnmpContext c = null;
            BlockPdu pdu;
            varbind[] mvarFound;
            string trapAddr;

            trapAddr = TrapAddress.GetTrapAddress(ipAddress);

            EventLog eventLog1 = null;

            // Create the event log
            try
            {
                eventLog1 = new EventLog("Intermec EasyADC");
                eventLog1.Source = "EasyADC Information";

            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }


            c = new SnmpContext(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
            c.Community = community;
            try
            {
                //Search phase
                while (terminateSearch == false)
				{
                    //Pdu to get the first entry in the table
                    pdu = new BlockPdu(c);
                    pdu.PduType = Pdu.GETNEXT;
                    pdu.RetryIntervals = new int[] { 250, 500, 750, 1000 };

                    pdu.addOid(indexId);
                    pdu.addOid(statusId);
                    pdu.addOid(ipAddrId);

                    mvarFound = pdu.ResponseVariableBindings;

                    if (pdu.ErrorStatus == 0 && mvarFound != null)
                    {
                        indexId = mvarFound[0].Oid.ToString();
                        if (indexId.StartsWith(first_trap_entry))
                        {
                            statusValue = mvarFound[1].Value.ToString();
                            ipAddressValue = mvarFound[2].Value.ToString();
                            // statusId is advanced before the address check, so on a match it
                            // already names the status OID that the SET writes.
                            statusId = mvarFound[1].Oid.ToString();
                            ipAddrId = mvarFound[2].Oid.ToString();

                            if (ipAddressValue == trapAddr)
                            {
                                // Only "2" counts as already disabled; any other status, including
                                // deleted, is treated as found and gets disabled.
                                if (statusValue == Trap.TrapStatus.Disabled.ToString("d"))
                                {
                                    currStatus = RowStatus.FoundDisabled;
                                }
                                else
                                {
                                    currStatus = RowStatus.Found;
                                }
                                terminateSearch = true;
                            }
                        }
                        else
                        {
                            terminateSearch = true;
                        }
                    }
                    else
                    {
                        terminateSearch = true;
                    }
				}
				if (currStatus == RowStatus.Found)
				{
					//Pdu to set the Trap as disabled
					pdu = new BlockPdu(c);
                    pdu.RetryIntervals = new int[] { 250, 500, 750, 1000 };
                    AsnInteger st = new AsnInteger((int)Trap.TrapStatus.Disabled);
					pdu.addOid(statusId, st);
					pdu.PduType = Pdu.SET;
					// Reading the single response binding issues the SET; its value is not used.
					varbind response = pdu.ResponseVariableBinding;
				}
            }
            catch (uk.co.westhawk.snmp.stack.AgentException ee)
            {
                // Write to the log.
                try
                {
                    // The log is cleared once it holds 100 or more entries, so it does not keep
                    // growing.
                    if (eventLog1.Entries.Count >= 100)
                    {
                        eventLog1.Clear();
                    }

                    eventLog1.WriteEntry("Exception in DeRegisterTrap: " + ipAddress + " " + ee.Message + ee.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
            finally
            {
                pdu = null;
                c.destroy();
                c = null;
            }
        }
    }
}
