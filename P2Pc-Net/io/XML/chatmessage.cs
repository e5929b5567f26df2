/*
 * Wraps each protocol message in one XML root element for XmlSerializer. The name of the single
 * child element picks the concrete message type stored in Item, while ttl, flood, the sign type
 * and the signature bytes travel as attributes of the root. Following XmlSerializer's Specified
 * convention, signtype is written only when signtypeSpecified is true. The constructors build an
 * empty message of a given type for the caller to fill, and ToString renders its public fields on
 * one line.
 */
namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks>
	/// the root of every message on the wire: ttl, flood and the signature are
	/// attributes, so that they are not part of the signed text.
	/// </remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	[System.Xml.Serialization.XmlRootAttribute("chat-message", Namespace="http://www.ibr.cs.welvevan.de/chat-message", IsNullable=false)]
	public class chatmessage {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("hello", typeof(HelloMessage))]
		[System.Xml.Serialization.XmlElementAttribute("quit", typeof(QuitMessage))]
		[System.Xml.Serialization.XmlElementAttribute("get-peers", typeof(GetPeersMessage))]
		[System.Xml.Serialization.XmlElementAttribute("peers", typeof(PeersMessage))]
		[System.Xml.Serialization.XmlElementAttribute("routing", typeof(RoutingMessage))]
		[System.Xml.Serialization.XmlElementAttribute("channel", typeof(ChannelMessage))]
		[System.Xml.Serialization.XmlElementAttribute("join", typeof(JoinMessage))]
		[System.Xml.Serialization.XmlElementAttribute("leave", typeof(LeaveMessage))]
		[System.Xml.Serialization.XmlElementAttribute("message", typeof(MessageMessage))]
		[System.Xml.Serialization.XmlElementAttribute("get-certificate", typeof(GetCertificateMessage))]
		[System.Xml.Serialization.XmlElementAttribute("certificate", typeof(CertificateMessage))]
		[System.Xml.Serialization.XmlElementAttribute("get-key", typeof(GetKeyMessage))]
		[System.Xml.Serialization.XmlElementAttribute("key", typeof(KeyMessage))]
		[System.Xml.Serialization.XmlElementAttribute("obscure", typeof(ObscureMessage))]
		public object Item;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public int ttl;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public bool flood;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public SignType signtype;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool signtypeSpecified;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute(DataType="base64Binary")]
		public byte[] signature;
		
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to create the root before it
		/// fills Item and the attributes from the XML.
		/// </summary>
		public chatmessage() {
		}
		
		/// <summary>
		/// Same as the three-argument form, with flood false.
		/// </summary>
		public chatmessage(System.Type pType, int pTtl) : this(pType, pTtl, false) {
		}
		
		/// <summary>
		/// pType must have a public parameterless constructor, so an abstract base such as
		/// ASignedMessage throws here. A type missing from Item's element list is accepted here but
		/// cannot be serialized later.
		/// </summary>
		public chatmessage(System.Type pType, int pTtl, bool pFlood) {
			Item = System.Activator.CreateInstance(pType);
			ttl = pTtl;
			flood = pFlood;
		}
		
		/// <summary>
		/// Lists every public field of Item by reflection, inherited ones included. Arrays show
		/// only their type name and null values print as nothing. For a JoinMessage with ttl 5 the
		/// result starts CM{JoinMessage,ttl=5,flood=False, followed by ,name=value pairs.
		/// </summary>
		public override string ToString() {
			string lFields = "";
			if (Item != null)
				foreach (System.Reflection.FieldInfo f in Item.GetType().GetFields())
					lFields += "," + f.Name + "=" + f.GetValue(Item);
			// With no Item the type name is left empty, giving e.g. CM{,ttl=0,flood=False}.
			return "CM{" + (Item != null ? Item.GetType().Name : "") + ",ttl=" + ttl + ",flood=" + flood + lFields + "}";
		}
	}
}
