/*
 * Holds a network address and mask pair that can be serialized either through its data contract
 * attributes or through hand-written XML. WriteXml emits a NetworkAddress element and then a Mask
 * element. ReadXml reads them back by scanning forward with GetValueFromNode, then moves the
 * reader past the rest of the subnet.
 */
using System;
using System.Net;

using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Intel.DigitalFence
{
    [DataContractAttribute]
    public class Subnet : IXmlSerializable
    {
        private IPAddress _NetworkAddress;
        private IPAddress _Mask;


        public Subnet()
        { }

        public override string ToString()
        {
            // Both fields must be set before this is called, as the two-argument constructor does;
            // the parameterless constructor leaves them null.
            return "(Address: " + _NetworkAddress.ToString() + ", Mask: " + _Mask.ToString() + ")";
        }

        public Subnet(IPAddress networkAddress, IPAddress mask)
        {
            NetworkAddress = networkAddress;
            Mask = mask;
        }

        [DataMemberAttribute]
        public IPAddress NetworkAddress
        {
            get { return (_NetworkAddress); }
            set { _NetworkAddress = value; }
        }

        [DataMemberAttribute]
        public IPAddress Mask
        {
            get { return (_Mask); }
            set { _Mask = value; }
        }


        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// A missing or unparsable element is swallowed; if NetworkAddress fails, Mask is not read
        /// either and both keep their previous values. The reader is left past this subnet's end
        /// tag, as the serializer expects, so what follows it in a larger document is read too.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The depth of the subnet's own element is what lets the loop below skip any children
            // that remain unread.
            int depth = reader.Depth;
            try
            {
                NetworkAddress = IPAddress.Parse(GetValueFromNode(reader, "NetworkAddress"));
                // GetValueFromNode only moves forward, so this order requires Mask to come after
                // NetworkAddress in the input.
                Mask = IPAddress.Parse(GetValueFromNode(reader, "Mask"));
            }
            catch (Exception)
            {

            }

            while (reader.Depth > depth)
            {
                reader.Read();
            }
            reader.Read();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // The element order here is the order ReadXml scans for.
            writer.WriteElementString("NetworkAddress", NetworkAddress.ToString());
            writer.WriteElementString("Mask", Mask.ToString());
        }

        private static string GetValueFromNode(XmlReader reader, string nodeName)
        {
            // If the reader reaches the end without finding a matching element, this initial value
            // is returned.
            string val = "";
            try
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && (reader.Name == nodeName))
                    {
                        val = reader.ReadString();
                        break;
                    }
                }
            }
            catch (XmlException)
            {
                // The rethrow keeps the original stack, and ReadXml's catch then absorbs the
                // exception.
                throw;
            }
            return val;
        }
    }
}
