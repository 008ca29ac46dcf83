// Stand-in for the Westhawk SNMP stack (uk.co.westhawk.snmp), which no registry serves: the
// SNMPv1 message, coded as BER by System.Formats.Asn1; the WA2x access point stand-in shares it.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Text;

namespace uk.co.westhawk.snmp.stack
{
	/// <summary>
	/// An SNMPv1 message: the community and one PDU.
	/// </summary>
	internal class SnmpMessage
	{
		internal const int GetNextRequest = 1;
		internal const int GetResponse = 2;
		internal const int SetRequest = 3;

		internal string Community;
		internal int Type;		// the PDU's context tag: 0 GetRequest, or one of the above
		internal int RequestId;
		internal int ErrorStatus;
		internal int ErrorIndex;
		internal List<varbind> Bindings = new List<varbind>();

		internal byte[] Encode()
		{
			Asn1Tag pduTag = new Asn1Tag(TagClass.ContextSpecific, Type, true);
			AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
			writer.PushSequence();
			writer.WriteInteger(0);
			writer.WriteOctetString(Encoding.UTF8.GetBytes(Community ?? ""));
			writer.PushSequence(pduTag);
			writer.WriteInteger(RequestId);
			writer.WriteInteger(ErrorStatus);
			writer.WriteInteger(ErrorIndex);
			writer.PushSequence();
			foreach (varbind binding in Bindings)
			{
				writer.PushSequence();
				writer.WriteObjectIdentifier(binding.Oid);
				if (binding.Value == null)
				{
					writer.WriteNull();
				}
				else
				{
					binding.Value.Write(writer);
				}
				writer.PopSequence();
			}
			writer.PopSequence();
			writer.PopSequence(pduTag);
			writer.PopSequence();
			return writer.Encode();
		}

		internal static SnmpMessage Decode(byte[] data, int length)
		{
			AsnReader message = new AsnReader(new ReadOnlyMemory<byte>(data, 0, length), AsnEncodingRules.BER).ReadSequence();
			SnmpMessage result = new SnmpMessage();
			message.ReadInteger();
			result.Community = Encoding.UTF8.GetString(message.ReadOctetString());
			Asn1Tag pduTag = message.PeekTag();
			result.Type = pduTag.TagValue;
			AsnReader pdu = message.ReadSequence(pduTag);
			result.RequestId = (int)pdu.ReadInteger();
			result.ErrorStatus = (int)pdu.ReadInteger();
			result.ErrorIndex = (int)pdu.ReadInteger();
			AsnReader bindings = pdu.ReadSequence();
			while (bindings.HasData)
			{
				AsnReader binding = bindings.ReadSequence();
				string oid = binding.ReadObjectIdentifier();
				result.Bindings.Add(new varbind(oid, AsnObject.Read(binding)));
			}
			return result;
		}
	}
}
