// Stand-in for an Intermec WA2x access point, a device that can't be had here: an SNMPv1 agent on
// ADDRESS:161 over the OID table of a data file, and the answer to the discovery broadcast on UDP 3624.
// Usage: mono AccessPoint.exe ADDRESS MAC DATAFILE; it serves until stopped. stubs/testbed starts two.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using uk.co.westhawk.snmp.stack;

namespace WA2x.StandIn
{
	/// <summary>
	/// The access point stand-in's program.
	/// </summary>
	public static class AccessPoint
	{
		private const string sysUpTimeOid = "1.3.6.1.2.1.1.3.0";
		private const int DiscoveryPort = 3624;
		private static readonly SortedDictionary<string, AsnObject> table =
			new SortedDictionary<string, AsnObject>(Comparer<string>.Create(CompareOids));

		/// <summary>
		/// Loads the data file, answers discovery in the background and serves SNMP.
		/// </summary>
		public static void Main(string[] args)
		{
			IPAddress address = IPAddress.Parse(args[0]);
			byte[] mac = args[1].Split(':').Select(octet => Convert.ToByte(octet, 16)).ToArray();
			foreach (string line in File.ReadAllLines(args[2]))
			{
				if (line.Trim().Length > 0 && !line.StartsWith("#"))
				{
					string[] fields = line.Split(new char[] { ' ' }, 3);
					table[fields[0]] = Parse(fields[1], fields.Length > 2 ? fields[2] : "");
				}
			}
			Thread discovery = new Thread(() => AnswerDiscovery(address, mac));
			discovery.IsBackground = true;
			discovery.Start();
			ServeSnmp(address);
		}

		/// <summary>
		/// A value of the data file: i INTEGER, s OCTET STRING (text), x OCTET STRING (hex octets
		/// split by colons), a IpAddress, t TimeTicks.
		/// </summary>
		private static AsnObject Parse(string type, string text)
		{
			switch (type)
			{
				case "i":
					return new AsnInteger(int.Parse(text));
				case "a":
					return new AsnOctets(IPAddress.Parse(text));
				case "t":
					return new AsnUnsInteger(AsnUnsInteger.TimeTicksTag, long.Parse(text));
				case "x":
					return new AsnOctets(text.Split(':').Select(octet => Convert.ToByte(octet, 16)).ToArray(), false);
				default:
					return new AsnOctets(text);
			}
		}

		/// <summary>
		/// Orders OIDs number by number.
		/// </summary>
		private static int CompareOids(string a, string b)
		{
			string[] x = a.Split('.');
			string[] y = b.Split('.');
			for (int i = 0; i < x.Length && i < y.Length; i++)
			{
				int order = long.Parse(x[i]).CompareTo(long.Parse(y[i]));
				if (order != 0)
				{
					return order;
				}
			}
			return x.Length.CompareTo(y.Length);
		}

		/// <summary>
		/// Answers GET and GETNEXT for the communities "public" and "private", SET for "private"
		/// only, and nothing for any other community.
		/// </summary>
		private static void ServeSnmp(IPAddress address)
		{
			Stopwatch upTime = Stopwatch.StartNew();
			UdpClient agent = new UdpClient(new IPEndPoint(address, SnmpContextBasisFace_Fields.DEFAULT_PORT));
			while (true)
			{
				IPEndPoint manager = null;
				byte[] data = agent.Receive(ref manager);
				SnmpMessage request = SnmpMessage.Decode(data, data.Length);
				bool set = request.Type == SnmpMessage.SetRequest;
				if (request.Community != "private" && (set || request.Community != "public"))
				{
					continue;
				}
				table[sysUpTimeOid] = new AsnUnsInteger(AsnUnsInteger.TimeTicksTag, upTime.ElapsedMilliseconds / 10);
				SnmpMessage response = new SnmpMessage();
				response.Community = request.Community;
				response.Type = SnmpMessage.GetResponse;
				response.RequestId = request.RequestId;
				for (int i = 0; i < request.Bindings.Count; i++)
				{
					string oid = request.Bindings[i].Oid;
					if (request.Type == SnmpMessage.GetNextRequest)
					{
						oid = table.Keys.FirstOrDefault(key => CompareOids(key, oid) > 0);
					}
					else if (set)
					{
						table[oid] = request.Bindings[i].Value;
					}
					if (oid == null || !table.ContainsKey(oid))
					{
						response.ErrorStatus = 2;
						response.ErrorIndex = i + 1;
						response.Bindings = request.Bindings;
						break;
					}
					response.Bindings.Add(new varbind(oid, table[oid]));
				}
				byte[] answer = response.Encode();
				agent.Send(answer, answer.Length, manager);
			}
		}

		/// <summary>
		/// Answers a discovery query (byte 1 discover, byte 2 version 1, byte 4 query) with an
		/// advertisement: DHCP and an IP address (5), the MAC at byte 6 and the address at byte 12.
		/// </summary>
		private static void AnswerDiscovery(IPAddress address, byte[] mac)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			socket.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
			byte[] query = new byte[64];
			while (true)
			{
				EndPoint console = new IPEndPoint(IPAddress.Any, 0);
				if (socket.ReceiveFrom(query, ref console) < 5 || query[1] != 1 || query[2] != 1 || query[4] != 1)
				{
					continue;
				}
				byte[] answer = new byte[64];
				answer[1] = 1;
				answer[2] = 1;
				answer[4] = 5;
				Buffer.BlockCopy(mac, 0, answer, 6, 6);
				Buffer.BlockCopy(address.GetAddressBytes(), 0, answer, 12, 4);
				socket.SendTo(answer, console);
			}
		}
	}
}
