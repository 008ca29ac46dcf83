// The start: a short console host that does the SmartSystems console's part (the console itself,
// a Windows program, can't be had here). It creates the shim, subscribes to its events and takes
// typed commands. Run it inside stubs/testbed (see README.md).
using System;
using System.Collections;
using System.Text;
using Microsoft.Win32;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// Loads the shim as the SmartSystems console holds it and drives it from standard input.
	/// </summary>
	public static class ExampleHost
	{
		private const string dataOutKey = "Software\\Intermec\\EasyADC Console\\Data Out";
		private const string usage = "usage: discover | setup IP | refresh IP | teardown IP | trap IP TIMETICKS OID VALUE... | quit";

		// The descriptors the shim handed over, by IP address.
		private static readonly Hashtable descriptors = new Hashtable();

		/// <summary>
		/// Runs the commands read from standard input, until quit or the end of input.
		/// </summary>
		public static void Main()
		{
			// As the console's installer would: APDiscovery stores AvailableDHCP here only when it exists.
			Registry.LocalMachine.CreateSubKey(dataOutKey).Close();
			ShimHandlerInterface shim = new FenveRia();
			shim.DeviceUpdated += delegate(IDictionary descriptor) { Print("DeviceUpdated", descriptor); };
			shim.DeviceAdded += delegate(string deviceId) { Console.WriteLine("DeviceAdded: " + deviceId); };
			shim.DeviceRemoved += delegate(string deviceId) { Console.WriteLine("DeviceRemoved: " + deviceId); };
			shim.DeviceAddedWithInfo += delegate(IDictionary descriptor)
			{
				if (!descriptors.ContainsKey(descriptor["IP Address"]))
				{
					descriptors[descriptor["IP Address"]] = descriptor;
				}
				Print("DeviceAddedWithInfo", descriptor);
			};

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				string command = words.Length > 0 ? words[0] : "";
				if (command == "discover" && words.Length == 1)
				{
					shim.DiscoverDevices();
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(dataOutKey))
					{
						Console.WriteLine("AvailableDHCP: " + key.GetValue("AvailableDHCP"));
					}
				}
				else if (command == "setup" && words.Length == 2)
				{
					IDictionary descriptor = Descriptor(words[1]);
					shim.SetupDevice(descriptor);
					Print("Set up", descriptor);
				}
				else if (command == "refresh" && words.Length == 2)
				{
					shim.RefreshDevice(Descriptor(words[1]));
				}
				else if (command == "teardown" && words.Length == 2)
				{
					shim.TeardownDevice(Descriptor(words[1]));
				}
				else if (command == "trap" && words.Length >= 5 && IsNumber(words[2]))
				{
					Hashtable trapInfo = new Hashtable();
					trapInfo["IP Address"] = words[1];
					trapInfo["TimeTicks"] = long.Parse(words[2]);
					trapInfo["OID0"] = words[3];
					for (int i = 4; i < words.Length; i++)
					{
						trapInfo["Value" + (i - 4)] = words[i];
					}
					shim.OnTrapReceived(trapInfo);
				}
				else
				{
					Console.WriteLine(usage);
				}
			}
			((IDisposable)shim).Dispose();
		}

		private static bool IsNumber(string text)
		{
			long number;
			return long.TryParse(text, out number);
		}

		/// <summary>
		/// The descriptor kept for the IP address, or a new one holding only the address.
		/// </summary>
		private static IDictionary Descriptor(string ipAddress)
		{
			if (!descriptors.ContainsKey(ipAddress))
			{
				Hashtable descriptor = new Hashtable();
				descriptor["IP Address"] = ipAddress;
				descriptors[ipAddress] = descriptor;
			}
			return (IDictionary)descriptors[ipAddress];
		}

		/// <summary>
		/// Prints a descriptor's entries, byte arrays such as the MAC address as hex.
		/// </summary>
		private static void Print(string title, IDictionary descriptor)
		{
			StringBuilder text = new StringBuilder(title + ":");
			foreach (DictionaryEntry entry in descriptor)
			{
				byte[] bytes = entry.Value as byte[];
				text.AppendFormat("{0}  {1} = {2}", Environment.NewLine, entry.Key,
					bytes != null ? BitConverter.ToString(bytes) : entry.Value);
			}
			Console.WriteLine(text);
		}
	}
}
