/*
 * Tracks access points and their attached devices over SNMP and reports them to a client through
 * four events, keeping each set-up device's descriptor dictionary in a shared synchronized list.
 * SetupDevice fills a descriptor with management MIB data, registers for its traps and adds it to
 * the list, and TeardownDevice takes it out again. A 30-second timer calls RefreshDevice for every
 * listed device, which writes the ready-to-work state, reason and time into the descriptor.
 * DiscoverDevices, RefreshDevice and OnTrapReceived raise the events; DeviceAddedWithInfo is
 * invoked directly, the others through BeginInvoke.
 */
using System;
using System.Collections;
using System.Timers;

using com.intermec.SmartSystem;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
	public class FenveRia : ShimHandlerInterface, IDisposable
	{
                /// <summary>
                /// Values match the integer carried in Value0 of a presence trap, which
                /// OnTrapReceived compares against.
                /// </summary>
                private enum PresenceState
                {
                    JoinedNetwork = 1,
                    DepartedNetwork = 2
                };

		#region Constants
		/// <summary>
		/// OnTrapReceived matches OID0 of a trap against slmVersionOid for the ready-to-work branch
		/// and against mgmtPresenceTrapOid for the join/leave branch.
		/// </summary>
		internal const string statusUpdateTrapOid	= "1.3.6.1.4.1.469.1000.2.11.1.8";
		internal const string mgmtPresenceTrapOid	= "1.3.6.1.4.1.469.1000.2.109.1.1.2.0";
		internal const string slmVersionOid 						= "1.3.6.1.4.1.1963.25.1.1.1.0";
		internal const string slmUpdateTrapOid	                    = "1.3.6.1.4.1.1963.25.1.2";
		#endregion

		/// <summary>
		/// Descriptor keys for ready-to-work data, written by RefreshDevice and OnTrapReceived:
		/// state holds an int, reason a string and time a DateTime.
		/// </summary>
		public const string rtwStateKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Ready-to-Work\"]/Field[@Name=\"State\"]";
		public const string rtwReasonKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Ready-to-Work\"]/Field[@Name=\"Reason\"]";
		public const string rtwTimeKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Ready-to-Work\"]/Field[@Name=\"Time\"]";

		/// <summary>
		/// Identity keys are filled once, by SetupDevice.
		/// </summary>
		public const string identityUniqueIdKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"UniqueId\"]";
		public const string identityQueueNameKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"IqCoreName\"]";
        public const string identityHardwareConfigKey = "/DevInfo/Subsystem[@Name=\"SS_Client\"]/Group[@Name=\"Identity\"]/Field[@Name=\"HardwareConfiguration\"]";
		System.Timers.Timer refreshTimer;

		public FenveRia()
		{
			// The timer starts at construction and repeats by default, so the first refresh pass
			// runs 30 seconds later on a thread-pool thread.
			refreshTimer = new System.Timers.Timer();
			refreshTimer.Elapsed += new ElapsedEventHandler(OnRefreshTimerEvent);
			refreshTimer.Interval = 30000;
			refreshTimer.Enabled = true;
		}

		/// <summary>
		/// Runs only when Dispose was not called, because Dispose suppresses finalization.
		/// </summary>
		~FenveRia()
		{
			refreshTimer.Enabled = false;
			refreshTimer.Dispose();
		}
		private void OnRefreshTimerEvent(object source, ElapsedEventArgs e)
		{
            // Holding SyncRoot for the whole pass makes SetupDevice's Add, TeardownDevice's Remove
            // and DiscoverDevices wait until every device has been refreshed.
            lock (wa2xList.SyncRoot)
            {
                foreach (System.Collections.IDictionary deviceDescriptor in wa2xList)
                {
                    RefreshDevice(deviceDescriptor);
                }
            }
		}

		#region Shim handler interface implementation
		#region Add, remove, and fire events, variables

		/// <summary>
		/// Backing fields for the events below; each stays null until a handler subscribes.
		/// </summary>
		DeviceUpdateDelegate deviceUpdatedDelegate;
		DeviceAddedDelegate deviceAddedDelegate;
		DeviceRemovedDelegate deviceRemovedDelegate;
		DeviceAddedWithInfoDelegate deviceAddedWithInfoDelegate;

		#endregion

		//Contains ALL the idictionaries
		ArrayList wa2xList = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());


		/// <summary>
		/// The client calls this function when it is time to discover devices.
		/// </summary>
		public void DiscoverDevices()
		{
			// Pausing the timer keeps periodic refreshes from running during discovery; it is
			// re-enabled once both passes finish.
			refreshTimer.Enabled = false;

			System.Console.WriteLine("Entering FenveRia.DiscoverDevices");
			
            try
            {
			    // Any exception in the AP pass is swallowed and the per-AP device pass below still
			    // runs.
			    System.Collections.ArrayList apList = APDiscovery.DiscoverAPs();
                
                foreach (System.Collections.IDictionary apdescriptor in apList)
                {
                    // Raised synchronously on the caller's thread, so a slow handler delays
                    // discovery.
                    deviceAddedWithInfoDelegate(apdescriptor);
                }
                apList.Clear();
            } 
            catch
            {
            }

            lock (wa2xList.SyncRoot)
            {
                // For each existing AP, we need to query its DHCP table for all the
                // devices it knows about.  Need to populate a device descriptor.
                foreach (System.Collections.IDictionary desc in wa2xList)
                {
                    // Each AP gets its own try, so one AP that fails to answer does not stop the
                    // rest.
                    try
                    {
                        System.Collections.ArrayList dhcpList = APDiscovery.DiscoverDevicesFromAP(desc);
                        foreach (System.Collections.IDictionary dhcpDesc in dhcpList)
                        {
                            // Fire the device added event for all know wa2x's
                            deviceAddedWithInfoDelegate(dhcpDesc);
                        }
                        dhcpList.Clear();
                    }
                    catch
                    {
                    }
                }
            }
            refreshTimer.Enabled = true;
			System.Console.WriteLine("Exiting FenveRia.DiscoverDevices");
		}

		/// <summary>
		/// The client calls this function a few times a minute to refresh each discovered device.
		/// </summary>
		/// <param name="deviceDescriptor">
		/// The device descriptor of the device that needs to be refreshed.
		/// </param>
		public void RefreshDevice(System.Collections.IDictionary deviceDescriptor)
		{
			try
			{
				// Both keys are set by SetupDevice before the descriptor enters the list.
				SlmData slmData = SlmMibData.GetSlmData((string)deviceDescriptor["IP Address"], (string)deviceDescriptor["Read Community String"]);

				deviceDescriptor[rtwStateKey] = slmData.slmNewState;
				deviceDescriptor[rtwReasonKey] = slmData.slmStateChangeReason;
				// Tick values are SNMP TimeTicks in hundredths of a second, so a change tick of
				// 500000 with an uptime of 512000 gives -120 seconds, and the stored time is two
				// minutes ago.
				TimeSpan stateChangeTimeSpan = new TimeSpan(0, 0, (int)((slmData.slmStateChangeTick - slmData.slmUpTime) / 100));
				deviceDescriptor[rtwTimeKey] = DateTime.Now + stateChangeTimeSpan;

			}
			catch (uk.co.westhawk.snmp.stack.AgentException exception)
			{
				// Case-insensitive comparison: messages equal to or ordering after "Timed out"
				// store state 5, all others state 1.
				if (String.Compare(exception.Message, "Timed out", true) >= 0 )
				{
					deviceDescriptor[rtwStateKey] = 5;
				}
				else
				{
					deviceDescriptor[rtwStateKey] = 1;
				}

				deviceDescriptor[rtwReasonKey] = exception.Message;
				deviceDescriptor[rtwTimeKey] = DateTime.Now;
			}
			catch (SnmpException exception)
			{
				deviceDescriptor[rtwStateKey] = 1;
				deviceDescriptor[rtwReasonKey] = exception.Message;
				deviceDescriptor[rtwTimeKey] = DateTime.Now;
			}
            catch
            {
                // Any other failure leaves the descriptor as it was and raises no update.
                return;
            }
				// Reached after a successful read or an SNMP failure, so the client also hears
				// about unreachable devices; the handler runs asynchronously.
				if (deviceUpdatedDelegate != null)
				{
					deviceUpdatedDelegate.BeginInvoke(deviceDescriptor, null, null);
				}
		}

		/// <summary>
		/// This function provides the mechanism for the object to inform its client that a
		/// device has been updated, by raising the event and passing the deviceDescriptor
		/// obtained parameter.
		/// </summary>
		public event DeviceUpdateDelegate DeviceUpdated
		{
			// Synchronized locks this instance, so concurrent subscribe and unsubscribe calls
			// cannot lose a handler.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				deviceUpdatedDelegate += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove 
			{
				deviceUpdatedDelegate -= value;
			}
		}

		/// <summary>
		/// This function provides the mechanism for the object to inform its client
		/// that it has found a device that needs to be added to the discovery list,
		/// by raising the event and passing the deviceId obtained parameter.
		/// </summary>
		public event DeviceAddedDelegate DeviceAdded
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				deviceAddedDelegate += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove 
			{
				deviceAddedDelegate -= value;
			}
		}

		/// <summary>
		/// This function provides the mechanism for the object to inform its client that a
		/// device has been removed, by raising the event and passing the deviceId obtained parameter.
		/// </summary>
		public event DeviceRemovedDelegate DeviceRemoved
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				deviceRemovedDelegate += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove 
			{
				deviceRemovedDelegate -= value;
			}
		}

		public event DeviceAddedWithInfoDelegate DeviceAddedWithInfo
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				deviceAddedWithInfoDelegate += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove 
			{
				deviceAddedWithInfoDelegate -= value;
			}
		}

		/// <summary>
		/// Looks up the sending device by IP address in the list, then either updates its
		/// ready-to-work fields or reports a join or departure by MAC address; traps from unlisted
		/// devices and all exceptions are ignored.
		/// </summary>
		public void OnTrapReceived(System.Collections.IDictionary trapInfo)
		{
			try
			{
				string ipAddress = (string)trapInfo["IP Address"];
				System.Collections.IDictionary deviceDescriptor = null;
				foreach (System.Collections.IDictionary desc in wa2xList)
				{
					if ((string)desc["IP Address"] == ipAddress)
					{
						deviceDescriptor = desc;
						break;
					}
				}
				if (deviceDescriptor == null)
					return;

				if ((string)trapInfo["OID0"] == slmVersionOid)
				{
					string version = (string)trapInfo["Value0"];
					// This shim only supports version 1.0 of the MIB
					if (!version.Equals("1.0"))
						return;
					long tick = Int64.Parse((string)trapInfo["Value1"]);
					// TimeTicks is the trap's own uptime; a Value1 of 300000 against TimeTicks of
					// 306000 gives -60 seconds, so the change is dated one minute before receipt.
					TimeSpan changeSpan = new TimeSpan(0, 0, (int)(( tick - (long)trapInfo["TimeTicks"]) / 100));

					int newState = Int32.Parse((string)trapInfo["Value2"]);
					string reason = (string)trapInfo["Value3"];

					// Now, only update the list if something has changed, otherwise
					// do nothing.
					if (newState != (int)deviceDescriptor[rtwStateKey] || reason != (string)deviceDescriptor[rtwReasonKey])
					{
						// Reached only when state or reason differ from the stored values; a new
						// time alone raises no update.
						deviceDescriptor[rtwStateKey] = newState;
						deviceDescriptor[rtwReasonKey] = reason;
						deviceDescriptor[rtwTimeKey] = DateTime.Now + changeSpan;
                        deviceUpdatedDelegate.BeginInvoke(deviceDescriptor, null, null);
					}
				}
				else if ((string)trapInfo["OID0"] == mgmtPresenceTrapOid)
				{
					int presenceState = Int32.Parse((string)trapInfo["Value0"]);
					string macAddress = (string)trapInfo["Value1"];
					// Presence values other than 1 and 2 are ignored.
					if (presenceState == (int)PresenceState.JoinedNetwork)
					{
						deviceAddedDelegate.BeginInvoke(macAddress, null, null);
					}
					else if (presenceState == (int)PresenceState.DepartedNetwork)
					{
						deviceRemovedDelegate.BeginInvoke(macAddress, null, null);
					}
				}

			}
			catch
			{
			}
		}

        /// <summary>
        /// Prepares a new device: sets community strings, registers for traps, reads the management
        /// MIB into the descriptor, refreshes it, and only then adds it to the list; an exception
        /// before the Add leaves the device untracked.
        /// </summary>
        public void SetupDevice(System.Collections.IDictionary deviceDescriptor)
        {
            try
            {
                // Overwrites any community strings already in the descriptor.
                deviceDescriptor["Read Community String"] = "public";
                deviceDescriptor["Write Community String"] = "private";

                string ipAddress = (string)deviceDescriptor["IP Address"];
                string readCommString = (string)deviceDescriptor["Read Community String"];
                Trap.RegisterTrap(ipAddress, (string)deviceDescriptor["Write Community String"]);
                string hardwareModel, hardwareVersion, firmwareVersion, osVersion;
                byte[] uniqueId;
                ManagedDeviceMib.GetManagedDeviceMibData(ipAddress, readCommString,
                    out hardwareModel, out hardwareVersion, out firmwareVersion, out osVersion, out uniqueId);

                deviceDescriptor["Hardware Model"] = hardwareModel;
                deviceDescriptor["Hardware Version"] = hardwareVersion;
                deviceDescriptor["Firmware Version"] = firmwareVersion;
                deviceDescriptor["OS Version"] = osVersion;
                // The same hex string serves as both the unique id and the queue name.
                deviceDescriptor[identityUniqueIdKey] = formatByteArray(uniqueId);
                deviceDescriptor[identityQueueNameKey] = formatByteArray(uniqueId);
                deviceDescriptor[identityHardwareConfigKey] = "";
                
                // RefreshDevice catches its own failures, so a failed refresh still lets the
                // device be added.
                RefreshDevice(deviceDescriptor);
                wa2xList.Add(deviceDescriptor);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, e.g. {0x0A, 0xFF} becomes "0AFF"; an empty
        /// array gives an empty string.
        /// </summary>
        private string formatByteArray(byte[] arr)
        {
            System.Text.StringBuilder sb =  new System.Text.StringBuilder(arr.Length * 2);
            foreach (byte b in arr)
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        public void TeardownDevice(System.Collections.IDictionary deviceDescriptor)
        {
			// Removing first stops timer refreshes and trap handling for the device even if
			// deregistration fails.
			wa2xList.Remove(deviceDescriptor);
			try
			{
                Trap.DeRegisterTrap((string)deviceDescriptor["IP Address"],
                    (string)deviceDescriptor["Write Community String"]);
			}
			catch
			{
			}
        }

        #endregion

		/// <summary>
		/// Stops and releases the timer and suppresses the finalizer, which would otherwise repeat
		/// this work.
		/// </summary>
		public void Dispose()
		{
			refreshTimer.Enabled = false;
			refreshTimer.Dispose();
			System.GC.SuppressFinalize(this);
		}		
	}
}
