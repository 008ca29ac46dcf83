// One test for each thing the shim does, through FenveRia as the host uses it, against
// the two access point stand-ins that stubs/testbed starts (their data: stubs/AccessPoint/ap*.txt).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using uk.co.westhawk.snmp.pdu;
using uk.co.westhawk.snmp.stack;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// Tests run one at a time, as the assembly attribute sets, because they all change the same
	/// access points' SNMP tables and registry key; xUnit makes a new instance, and so a new shim,
	/// for each test, and Dispose releases it afterwards.
	/// </summary>
	public class FenveRiaTests : IDisposable
	{
		/// <summary>
		/// The trap target table's OIDs are this base, then the column, then the row: trapTable +
		/// ".3.2" is column 3 of row 2. TrapRow reads column 2 as the row's status and column 3 as
		/// its target address, and column 5 holds the row's name.
		/// </summary>
		private const string trapTable = "1.3.6.1.4.1.1963.25.2.3.1.1";
		/// <summary>
		/// Read from the environment once, when the class is first used; silent is an address that
		/// never answers, which the timeout part of the refresh test relies on.
		/// </summary>
		private static readonly string ap1 = Environment.GetEnvironmentVariable("WA2X_AP1");
		private static readonly string ap2 = Environment.GetEnvironmentVariable("WA2X_AP2");
		private static readonly string console = Environment.GetEnvironmentVariable("WA2X_CONSOLE");
		private static readonly string silent = Environment.GetEnvironmentVariable("WA2X_SILENT");

		private readonly ShimHandlerInterface shim = new FenveRia();
		private readonly ArrayList added = new ArrayList();
		/// <summary>
		/// A BlockingCollection so that Next can wait for a DeviceUpdated event that comes after
		/// the call that causes it.
		/// </summary>
		private readonly BlockingCollection<IDictionary> updated = new BlockingCollection<IDictionary>();

		public FenveRiaTests()
		{
			shim.DeviceAddedWithInfo += delegate(IDictionary descriptor) { added.Add(descriptor); };
		}

		public void Dispose()
		{
			((IDisposable)shim).Dispose();
		}

		[Fact]
		public void DiscoverDevicesFindsBothAccessPoints()
		{
			// Behind the console's third address: the testbed puts two idle ones ahead of it.
			shim.DiscoverDevices();

			// Mac prints the descriptor's MAC bytes as colon-separated hex, such as
			// "00:10:40:11:22:33", the form these variables are compared in.
			Assert.Equal(Environment.GetEnvironmentVariable("WA2X_AP1_MAC"), Mac(Added(ap1)));
			Assert.Equal(Environment.GetEnvironmentVariable("WA2X_AP2_MAC"), Mac(Added(ap2)));
		}

		[Fact]
		public void DiscoverDevicesReportsTheLeasesOfASetUpAccessPoint()
		{
			// CreateSubKey opens the key or creates it; deleting AvailableDHCP first (false: no
			// throw when absent) makes sure the check below sees only the value this discovery
			// writes.
			RegistryKey dataOut = Registry.LocalMachine.CreateSubKey("Software\\Intermec\\EasyADC Console\\Data Out");
			dataOut.DeleteValue("AvailableDHCP", false);
			shim.SetupDevice(Descriptor(ap1));

			shim.DiscoverDevices();

			// The two access points and the two leases in use; free ones are only counted.
			Assert.Equal(4, added.Count);
			Assert.Equal("00:10:40:11:22:33", Mac(Added("198.51.100.101")));
			Assert.Equal("00:10:40:44:55:66", Mac(Added("198.51.100.103")));
			Assert.Equal(3, dataOut.GetValue("AvailableDHCP"));
			// A new descriptor that holds only the address, not the one that SetupDevice filled,
			// is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => APDiscovery.DiscoverDevicesFromAP(Descriptor(ap1)));
		}

		[Fact]
		public void SetupDeviceReadsTheDeviceAndRegistersAsTrapTarget()
		{
			// The first access point's row 2 empty; the second's row 1, this console's, disabled.
			Snmp(ap1, trapTable + ".2.2", new AsnOctets(""));
			// An empty target address and status make row 2 of the first access point free, so
			// setup must write there and leave rows 1 and 3 as they are.
			Snmp(ap1, trapTable + ".3.2", new AsnOctets(""));
			Snmp(ap2, trapTable + ".2.1", new AsnInteger(2));
			IDictionary first = Descriptor(ap1);

			shim.SetupDevice(first);
			shim.SetupDevice(Descriptor(ap2));

			Assert.Equal("WA21", first["Hardware Model"]);
			Assert.Equal("Rev A", first["Hardware Version"]);
			Assert.Equal("2.1.0", first["Firmware Version"]);
			Assert.Equal("ThreadX 4.0", first["OS Version"]);
			Assert.Equal("0010400A0001", first[FenveRia.identityUniqueIdKey]);
			Assert.Equal("1 198.51.100.200", TrapRow(ap1, 1));
			Assert.Equal("1 " + console, TrapRow(ap1, 2));
			Assert.Equal("Easy ADC Console", Snmp(ap1, trapTable + ".5.2"));
			Assert.Equal("1 198.51.100.201", TrapRow(ap1, 3));
			// Re-enabled, not written anew: the row keeps the name that an older console gave it.
			Assert.Equal("1 " + console, TrapRow(ap2, 1));
			Assert.Equal("EasyADC", Snmp(ap2, trapTable + ".5.1"));
		}

		[Fact]
		public void RefreshDeviceReadsTheReadyToWorkStateOrTimesOut()
		{
			// The collection's Add is the handler, so each updated descriptor is queued.
			shim.DeviceUpdated += updated.Add;
			IDictionary ap = Descriptor(ap2);
			ap["Read Community String"] = "public";

			shim.RefreshDevice(ap);

			// Uptime is in hundredths of a second; with upTime 150 the expected time is now plus
			// (200 - 150) / 100 = 0 s by integer division, and AssertAbout's ±2 s window absorbs
			// the rounding.
			long upTime = long.Parse(Snmp(ap2, "1.3.6.1.2.1.1.3.0"));
			Assert.Same(ap, Next(updated));
			Assert.Equal(3, ap[FenveRia.rtwStateKey]);
			Assert.Equal("Radio off", ap[FenveRia.rtwReasonKey]);
			AssertAbout(DateTime.Now.AddSeconds((200 - upTime) / 100), ap[FenveRia.rtwTimeKey]);

			IDictionary nobody = Descriptor(silent);
			shim.RefreshDevice(nobody);

			Assert.Same(nobody, Next(updated));
			Assert.Equal(5, nobody[FenveRia.rtwStateKey]);
			Assert.Equal("Timed out", nobody[FenveRia.rtwReasonKey]);
		}

		[Fact]
		public void TimerRefreshesSetUpAccessPoints()
		{
			IDictionary ap = Descriptor(ap1);
			shim.SetupDevice(ap);
			// Removing the key lets the wait see a later refresh put it back; the timer must fire
			// within 35000 ms.
			ap.Remove(FenveRia.rtwStateKey);

			Assert.True(SpinWait.SpinUntil(() => ap.Contains(FenveRia.rtwStateKey), 35000));
		}

		[Fact]
		public void OnTrapReceivedUpdatesOnChangeAndReportsPresence()
		{
			const string slmTrap = "1.3.6.1.4.1.1963.25.1.1.1.0";
			const string presenceTrap = "1.3.6.1.4.1.469.1000.2.109.1.1.2.0";
			IDictionary ap = Descriptor(ap1);
			shim.SetupDevice(ap);
			BlockingCollection<string> presence = new BlockingCollection<string>();
			shim.DeviceUpdated += updated.Add;
			shim.DeviceAdded += delegate(string mac) { presence.Add("joined " + mac); };
			shim.DeviceRemoved += delegate(string mac) { presence.Add("departed " + mac); };
			// One more than the current state, so the first trap carries a change.
			string state = ((int)ap[FenveRia.rtwStateKey] + 1).ToString();

			// Changed 600 s before the trap; then the same again, another MIB version, another address.
			shim.OnTrapReceived(Trap(ap1, slmTrap, "1.0", "40000", state, "Docked"));
			shim.OnTrapReceived(Trap(ap1, slmTrap, "1.0", "40000", state, "Docked"));
			shim.OnTrapReceived(Trap(ap1, slmTrap, "2.0", "40000", "7", "Other version"));
			shim.OnTrapReceived(Trap(silent, slmTrap, "1.0", "40000", "8", "Other address"));
			shim.OnTrapReceived(Trap(ap1, presenceTrap, "1", "00:10:40:11:22:33"));
			shim.OnTrapReceived(Trap(ap1, presenceTrap, "2", "00:10:40:11:22:33"));
			Thread.Sleep(1000);

			// Only the first trap raises DeviceUpdated: the repeat changes nothing, and the traps
			// with the other version and the other address are ignored.
			Assert.Equal(new[] { ap }, updated.ToArray());
			Assert.Equal(state, ap[FenveRia.rtwStateKey].ToString());
			Assert.Equal("Docked", ap[FenveRia.rtwReasonKey]);
			// The trap's TimeTicks of 100000 against the value 40000 gives (100000 - 40000) / 100
			// = 600 s before now.
			AssertAbout(DateTime.Now.AddSeconds(-600), ap[FenveRia.rtwTimeKey]);
			// Sorted, so the check holds in whatever order the two events arrive.
			Assert.Equal(new[] { "departed 00:10:40:11:22:33", "joined 00:10:40:11:22:33" }, presence.OrderBy(s => s));
		}

		[Fact]
		public void TeardownDeviceDisablesTheTrapTarget()
		{
			IDictionary ap = Descriptor(ap2);
			shim.SetupDevice(ap);
			Assert.Equal("1 " + console, TrapRow(ap2, 1));

			shim.TeardownDevice(ap);

			// Teardown writes status 2 and keeps the row's target address.
			Assert.Equal("2 " + console, TrapRow(ap2, 1));
		}

		private static IDictionary Descriptor(string ipAddress)
		{
			return new Hashtable { { "IP Address", ipAddress } };
		}

		private IDictionary Added(string ipAddress)
		{
			return Assert.Single(added.Cast<IDictionary>(), descriptor => (string)descriptor["IP Address"] == ipAddress);
		}

		private static string Mac(IDictionary descriptor)
		{
			return BitConverter.ToString((byte[])descriptor["MAC Address"]).Replace('-', ':');
		}

		private static IDictionary Next(BlockingCollection<IDictionary> events)
		{
			IDictionary next;
			// Fails the test when no event comes within 5000 ms.
			Assert.True(events.TryTake(out next, 5000));
			return next;
		}

		private static void AssertAbout(DateTime expected, object actual)
		{
			Assert.InRange((DateTime)actual, expected.AddSeconds(-2), expected.AddSeconds(2));
		}

		private static Hashtable Trap(string ipAddress, string oid, params string[] values)
		{
			Hashtable trapInfo = new Hashtable { { "IP Address", ipAddress }, { "TimeTicks", 100000L }, { "OID0", oid } };
			for (int i = 0; i < values.Length; i++)
			{
				trapInfo["Value" + i] = values[i];
			}
			return trapInfo;
		}

		// A trap table row's status and target address, read from the access point.
		private static string TrapRow(string ipAddress, int row)
		{
			return Snmp(ipAddress, trapTable + ".2." + row) + " " + Snmp(ipAddress, trapTable + ".3." + row);
		}

		// GETs an OID's value by SNMP, or SETs it when a value is given.
		private static string Snmp(string ipAddress, string oid, AsnObject value = null)
		{
			SnmpContext context = new SnmpContext(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
			// A GET goes with "public" and a SET with "private", since the agent accepts SET only
			// with "private".
			context.Community = value == null ? "public" : "private";
			BlockPdu pdu = new BlockPdu(context);
			pdu.PduType = value == null ? 0 : Pdu.SET;
			// Two sends, each waiting 1000 ms, so an agent that never answers throws
			// AgentException after about 2 s.
			pdu.RetryIntervals = new int[] { 1000, 1000 };
			pdu.addOid(oid, value);
			try
			{
				// Reading ResponseVariableBinding sends the request and gives the first binding of
				// the answer.
				return pdu.ResponseVariableBinding.Value.ToString();
			}
			finally
			{
				// In finally, so the socket is closed even when the exchange throws.
				context.destroy();
			}
		}
	}
}
