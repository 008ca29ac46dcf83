using System;
using System.Diagnostics;
using System.Collections;
using System.Net;
using System.Net.Sockets;

using Microsoft.Win32;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// Finds access points by UDP broadcast on port 3624 and reads a found point's DHCP table over
	/// SNMP. Each device comes back as a hashtable keyed "IP Address" and "MAC Address".
	/// </summary>
	public class APDiscovery
	{
		/// <summary>
		/// Serves both as the local bind port and as the destination port of the broadcast.
		/// </summary>
		private const int DiscoveryPort	= 3624;

		private enum DiscoveryVersion {
			Version = 1
		};

		private enum DiscoveryProtocols {
			Discover = 1
		};

		private const int DiscoveryLan = 1;

		private enum DiscoveryOption {
			Debug   				= 0,
			Query   				= 1,
			Set_Ip  				= 2,
			Set_Ip_Off_Subnet		= 3,
			Adv_Dhcp_No_Ip   		= 4,
			Adv_Dhcp_Have_Ip   		= 5,
			Adv_No_Dhcp_No_Ip   	= 6,
			Adv_No_Dhcp_Have_Ip   	= 7,
			Restore_Defaults		= 8
		};

		private enum DiscoveryModifiers {
			Secure = 1
		};

		// Offsets for DHCP purpose.
		private const int IPAddressOffset =12;
		/// <summary>
		/// A reply carries the device MAC in bytes 6 to 11 and its IPv4 address in bytes 12 to 15,
		/// so a 64-byte reply holds both.
		/// </summary>
		private const int MacAddressOffset = 6;

		public APDiscovery()
		{
		}

        /// <summary>
        /// This static method broadcast out on the network to discover the Access
        /// Points that are on the network.
        /// </summary>
        /// <returns>List of device descriptors for each Access Point found.</returns>
		public static System.Collections.ArrayList DiscoverAPs()
		{
			byte[] requestBytes = new byte[64];
			byte[] responseBytes = new byte[64];
			int i;
			ArrayList wirelessBuff = new ArrayList();
            ArrayList aplist = new ArrayList();
            int count = 0;


#region Get ip addresses of our computer
			IPAddress []localAddressList = TrapAddress.GetLocalAddresses();
#endregion

			Socket s = null;
			// Each local address gets its own socket, so the query goes out through every
			// interface. A failure on one address ends only that address's pass, and discovery
			// moves on to the next address.
			foreach ( IPAddress localAddress in localAddressList )
			{
				try
				{
					// It is not enough to simply blank out the request buffer.  The
					// structure that defines the buffer is pretty complex and must be
					// followed in the proper order.
					for (i = 0; i < 64; i++)
					{
						requestBytes[i] = 0;
					}
					// Fill out the blank spaces that the AP expects to see.
					requestBytes[1] = (byte)DiscoveryProtocols.Discover;
					requestBytes[2] = (byte)DiscoveryVersion.Version;
					requestBytes[4] = (byte)DiscoveryOption.Query;

					s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					
					IPEndPoint listenEndPoint = new IPEndPoint(localAddress, DiscoveryPort);

					// Binding to port 3624 of this address means replies sent back to the sender
					// arrive on s.
					s.Bind(listenEndPoint);

					// After the bind, the same endpoint becomes the destination: the limited
					// broadcast address on the same port.
					listenEndPoint.Address = IPAddress.Broadcast;

					count = 0;
					// Runs twice, so the query is broadcast twice for each local address.
					while (count++ < 2)
					{
						DateTime currentTime = DateTime.Now;
						bool loopFlag = false;
						
						s.SendTo(requestBytes, listenEndPoint);    //Send out the subnet broadcast.
						// Select trims the list down to sockets with data waiting, so s is put
						// back before each wait.
						wirelessBuff.Add(s);
						
						while (!loopFlag)
						{
							TimeSpan currentTimespan = DateTime.Now.Subtract(currentTime);
							// The wait is in microseconds and shrinks as time passes. Ticks are
							// 100 ns, so Ticks/10 is microseconds: after 0.5 s, 2,000,000 -
							// 500,000 leaves 1,500,000 µs.
							Socket.Select(wirelessBuff, null, null,
								(int)(2000000 - currentTimespan.Ticks/10));

							if (wirelessBuff.Count > 0)
							{
								EndPoint mobileUnit = new IPEndPoint(0, 0);    //Create Endpoint for incoming data
								s.ReceiveFrom(responseBytes, ref mobileUnit);  //Blocking receive

								// Only discovery packets that are not queries are accepted, which
								// also drops this console's own broadcast if it comes back on this
								// port. Any version of 1 or higher is accepted.
								if ((responseBytes[1] == (byte)DiscoveryProtocols.Discover) && 
									(responseBytes[4] != (byte)DiscoveryOption.Query) && 
									(responseBytes[2] >= (byte)DiscoveryVersion.Version))
								{
									// Only the two advertisements that carry an IP address (5 and
									// 7) are kept; the others have no address to report.
									if ((responseBytes[4] == (byte)DiscoveryOption.Adv_Dhcp_Have_Ip)
										|| (responseBytes[4] == (byte)DiscoveryOption.Adv_No_Dhcp_Have_Ip))
									{
										string responseIp = string.Format("{0}.{1}.{2}.{3}",
											responseBytes[IPAddressOffset],
											responseBytes[IPAddressOffset + 1],
											responseBytes[IPAddressOffset + 2],
											responseBytes[IPAddressOffset + 3]);

										byte[] MacAddress = new byte[6];
										System.Buffer.BlockCopy(responseBytes, MacAddressOffset, MacAddress, 
											0, 6);

										System.Console.WriteLine ("Discovered an access point at {0}",
											responseIp);

										// DiscoverDevicesFromAP reads these same key names and
										// also needs "Read Community String", which is not set
										// here.
										IDictionary deviceDescriptor =
										    new Hashtable(); 
										deviceDescriptor["IP Address"] = responseIp;
										deviceDescriptor["MAC Address"] = MacAddress;

										// Add an entry to the list of devices.
										aplist.Add(deviceDescriptor);
									}
								}
							}
						}
					}
				}
				catch(Exception)
				{
				}
				finally
				{
					s.Close();
				}
			}
			return aplist;
		}

		/// <summary>
		/// This method uses an access point's IP Address and Community String to query
		/// the AP's DHCP table for all IP Addresses it has assigned.  Then returns the list of Device Descriptors
		/// for these assigned devices.
		/// </summary>
		/// <returns>List of device descriptors</returns>
        public static ArrayList DiscoverDevicesFromAP(System.Collections.IDictionary deviceDescriptor)
        {
            // Variable declarations
            ArrayList deviceDescriptorList = new ArrayList();
  			int nCount;
            // A descriptor without this key makes the method throw ArgumentException before any
            // SNMP traffic.
            string rcomm = (string)deviceDescriptor["Read Community String"];

			// Check if device supports DHCP by checking community string
			if (rcomm == null)
            {
				throw new System.ArgumentException("Device doesn't have community string specified");
            }
            else
            {
				// Get names & states of DHCP entries
				string ipAddress = (string)deviceDescriptor["IP Address"];
				DhcpEntries[] dhcpEntries = DHCPTable.GetIPAddressIssued(ipAddress, rcomm, out nCount);
                // nCount is the number of rows in state 0. It is written to the registry before
                // the rows become descriptors.
                SetDHCPCount(nCount);

                foreach (DhcpEntries dentry in dhcpEntries)
                {
                    System.Collections.IDictionary newDescriptor =
                        new Hashtable();
                    newDescriptor["IP Address"] = dentry.IPAddress;
                    // May be null for a row whose client ID was absent or could not be read as
                    // octets.
                    newDescriptor["MAC Address"] = dentry.MacAddress;
                    deviceDescriptorList.Add(newDescriptor);
                }                    
            }
            return deviceDescriptorList;
        }

        /// <summary>
        /// Set available DHCP Count.
        /// This function will store avilable number of DHCP count for each wa2x in Registry
        /// </summary>
        /// <param name="iCount">Available number of DHCP</param>
        private static void SetDHCPCount (int iCount)
        {
            /* Set DHCP Count in Registry */
            try
            {
                String strKey   = "Software\\Intermec\\EasyADC Console\\Data Out";
                String strEntry = "AvailableDHCP";
        
                // The value lives under HKLM, so writing it needs rights there. If the key does
                // not exist, OpenSubKey returns null and SetValue throws. Every failure is
                // swallowed, so the registry never makes discovery fail. There is one value for
                // all access points, and each call overwrites the last.
                RegistryKey regSoftware = Registry.LocalMachine;
                RegistryKey regKey      = regSoftware.OpenSubKey(strKey, true);

                // An int is stored as a DWORD.
                regKey.SetValue(strEntry, iCount);
            }
            catch(ArgumentNullException)
            {
            }
            catch(Exception)
            {
            }
        }
	}
}
