namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks>a node's address: host name or ip address, and port</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class PeerAddressType {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("hostname", typeof(string))]
		[System.Xml.Serialization.XmlElementAttribute("ipaddress", typeof(string))]
		[System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
		public string Item;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public ItemChoiceType ItemElementName;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public int port;
		
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to create the object while
		/// parsing.
		/// </summary>
		public PeerAddressType() {
		}
		
		/// <summary>
		/// pName decides whether Item is written as a hostname or an ipaddress element.
		/// XmlChoiceIdentifier reads that choice from ItemElementName, so it must match the kind of
		/// text in pItem.
		/// </summary>
		public PeerAddressType(string pItem, ItemChoiceType pName, int pPort) {
			Item = pItem;
			ItemElementName = pName;
			port = pPort;
		}
	}
	
	/// <remarks>a user reachable in hops</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class DestinationType {
		
		/// <remarks/>
		public string user;
		
		/// <remarks/>
		public uint hops;
		
		/// <summary>
		/// Needed by XmlSerializer. user stays null and hops stays 0.
		/// </summary>
		public DestinationType() {
		}
		
		public DestinationType(string pUser, uint pHops) {
			user = pUser;
			hops = pHops;
		}
	}
	
	/// <remarks>the text of a MessageMessage; iv is set where it is encrypted</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class MessageMessageText {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute(DataType="base64Binary")]
		public byte[] iv;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlTextAttribute()]
		public string Value;
	}
	
	/// <remarks>a user's X.509 certificate (DER)</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class CertificateType {
		
		/// <remarks/>
		public string user;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
		public byte[] data;
		
		/// <summary>
		/// Needed by XmlSerializer when it parses a CertificateMessage.
		/// </summary>
		public CertificateType() {
		}
		
		/// <summary>
		/// pData is stored as given and is written as base64 in the data element.
		/// </summary>
		public CertificateType(string pUser, byte[] pData) {
			user = pUser;
			data = pData;
		}
	}
}
