// Stand-in for the Westhawk SNMP stack (uk.co.westhawk.snmp), which no registry serves: the
// values that an OID holds, coded by System.Formats.Asn1. Only what the shim calls.
using System.Formats.Asn1;
using System.Net;
using System.Text;

namespace uk.co.westhawk.snmp.stack
{
	/// <summary>
	/// A value of an SNMP variable.
	/// </summary>
	public abstract class AsnObject
	{
		internal abstract void Write(AsnWriter writer);

		internal static AsnObject Read(AsnReader reader)
		{
			Asn1Tag tag = reader.PeekTag();
			if (tag.TagClass == TagClass.Application)
			{
				if (tag.TagValue == AsnOctets.IpAddressTag)
				{
					return new AsnOctets(reader.ReadOctetString(tag), true);
				}
				return new AsnUnsInteger(tag.TagValue, (long)reader.ReadInteger(tag));
			}
			if (tag.HasSameClassAndValue(Asn1Tag.Integer))
			{
				return new AsnInteger((int)reader.ReadInteger());
			}
			if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
			{
				return new AsnOctets(reader.ReadOctetString(), false);
			}
			// Other tags, such as NULL or an OBJECT IDENTIFIER, are skipped and give null in this
			// stub, unlike the Westhawk stack, which has value classes for them.
			reader.ReadEncodedValue();
			return null;
		}
	}

	/// <summary>
	/// An INTEGER.
	/// </summary>
	public class AsnInteger : AsnObject
	{
		/// <summary>
		/// Creates an INTEGER.
		/// </summary>
		public AsnInteger(int value)
		{
			Value = value;
		}

		/// <summary>
		/// The integer.
		/// </summary>
		public int Value { get; private set; }

		/// <summary>
		/// The integer in decimal.
		/// </summary>
		public override string ToString()
		{
			return Value.ToString();
		}

		internal override void Write(AsnWriter writer)
		{
			writer.WriteInteger(Value);
		}
	}

	/// <summary>
	/// An unsigned integer: Counter32, Gauge32 or TimeTicks.
	/// </summary>
	public class AsnUnsInteger : AsnObject
	{
		internal const int TimeTicksTag = 3;
		private readonly Asn1Tag tag;

		internal AsnUnsInteger(int applicationTag, long value)
		{
			tag = new Asn1Tag(TagClass.Application, applicationTag);
			Value = value;
		}

		/// <summary>
		/// The integer.
		/// </summary>
		public long Value { get; private set; }

		/// <summary>
		/// The integer in decimal.
		/// </summary>
		public override string ToString()
		{
			return Value.ToString();
		}

		internal override void Write(AsnWriter writer)
		{
			writer.WriteInteger(Value, tag);
		}
	}

	/// <summary>
	/// An OCTET STRING, or an IpAddress.
	/// </summary>
	public class AsnOctets : AsnObject
	{
		internal const int IpAddressTag = 0;
		private readonly bool ipAddress;

		internal AsnOctets(byte[] bytes, bool ipAddress)
		{
			Bytes = bytes;
			this.ipAddress = ipAddress;
		}

		/// <summary>
		/// Creates an IpAddress.
		/// </summary>
		public AsnOctets(IPAddress address)
			: this(address.GetAddressBytes(), true)
		{ }

		/// <summary>
		/// Creates an OCTET STRING that holds the text.
		/// </summary>
		public AsnOctets(string text)
			: this(Encoding.UTF8.GetBytes(text), false)
		{ }

		/// <summary>
		/// The octets.
		/// </summary>
		public byte[] Bytes { get; private set; }

		/// <summary>
		/// The text, or an IpAddress as a dotted quad.
		/// </summary>
		public override string ToString()
		{
			return ipAddress ? new IPAddress(Bytes).ToString() : Encoding.UTF8.GetString(Bytes);
		}

		internal override void Write(AsnWriter writer)
		{
			if (ipAddress)
			{
				writer.WriteOctetString(Bytes, new Asn1Tag(TagClass.Application, IpAddressTag));
			}
			else
			{
				writer.WriteOctetString(Bytes);
			}
		}
	}
}
