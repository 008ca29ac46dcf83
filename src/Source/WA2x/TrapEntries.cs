/*
 * Holds one trap destination row as plain values (an OID, a trap index, a trap status, an IP
 * address and a row status) and gives the struct value equality across all five.
 */
using System;
using System.Net;

namespace com.intermec.SmartSystem
{
	public struct TrapEntries
	{
		private string oid;
		private string trapIndex;
		private string trapStatus;
		private string ipAddress;
		private RowStatus privateStatus;

		public string Oid
		{
			get
			{
				return oid;
			}
			set
			{
				oid = value;
			}
		}

		public string TrapIndex
		{
			get
			{
				return trapIndex;
			}
			set
			{
				trapIndex = value;
			}
		}

		public string TrapStatus
		{
			get
			{
				return trapStatus;
			}
			set
			{
				trapStatus = value;
			}
		}

		public  string IPAddress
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

		public RowStatus Status
		{
			get
			{
				return privateStatus;
			}
			set
			{
				privateStatus = value;
			}
		}

		/// <summary>
		/// Only a boxed TrapEntries can match, so null or any other type gives false; the string
		/// fields are compared by content with ==.
		/// </summary>
		public override bool Equals(object o)
		{
			if (o == null || o.GetType() != typeof(TrapEntries))
			{
				return false;
			}
			TrapEntries t = (TrapEntries)o;
			return ( (t.privateStatus == privateStatus) && (t.ipAddress == ipAddress) &&
				(t.oid == oid) && (t.trapIndex == trapIndex) && (t.trapStatus == trapStatus));
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Both operators box their operands and hand off to Equals, so they compare all five
		/// fields as well.
		/// </summary>
		public static bool operator == ( TrapEntries s, TrapEntries t )
		{
			return s.Equals(t);
		}
		public static bool operator != ( TrapEntries s, TrapEntries t )
		{
			return !s.Equals(t);
		}
	}
}
