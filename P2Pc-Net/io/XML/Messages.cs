namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks>a node greets the node it linked to</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class HelloMessage : ANamedMessage {
		
		/// <remarks/>
		public int version;
		
		/// <remarks/>
		public string greeting;
	}
	
	/// <remarks>a node closes its link</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class QuitMessage : ANamedMessage {
		
		/// <remarks/>
		public string reason;
	}
	
	/// <remarks>asks a node for the nodes it knows</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class GetPeersMessage : ANamedMessage {
	}
	
	/// <remarks>the nodes a node knows</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class PeersMessage : ANamedMessage {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("peer")]
		public PeerAddressType[] peer;
	}
	
	/// <remarks>the users reachable over a node, with their hops</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class RoutingMessage : ANamedMessage {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("destination")]
		public DestinationType[] destination;
	}
	
	/// <remarks>one layer of an anonymous onion, encrypted to its receiver</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class ObscureMessage : ANamedMessage {
		
		/// <remarks/>
		public string receiver;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
		public byte[] text;
	}
	
	/// <remarks>describes a channel: topic, closed or not and its members</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class ChannelMessage : ASignedMessage {
		
		/// <remarks/>
		public string channel;
		
		/// <remarks/>
		public string description;
		
		/// <remarks/>
		public bool closed;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("member")]
		public string[] member;
	}
	
	/// <remarks>the sender joins a channel</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class JoinMessage : ASignedMessage {
		
		/// <remarks/>
		public string channel;
	}
	
	/// <remarks>the sender leaves a channel</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class LeaveMessage : ASignedMessage {
		
		/// <remarks/>
		public string channel;
	}
	
	/// <remarks>a text to a channel</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class MessageMessage : AMulticastMessage {
		
		/// <remarks/>
		public string channel;
		
		/// <remarks/>
		public MessageMessageText text;
	}
	
	/// <remarks>a user's certificate</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class CertificateMessage : AMulticastMessage {
		
		/// <remarks/>
		public CertificateType certificate;
	}
	
	/// <remarks>asks the receiver for its certificate</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class GetCertificateMessage : AUnicastMessage {
	}
	
	/// <remarks>asks the receiver for the key of a closed channel</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class GetKeyMessage : AUnicastMessage {
		
		/// <remarks/>
		public string channel;
	}
	
	/// <remarks>the key of a closed channel, encrypted to the receiver</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public class KeyMessage : AUnicastMessage {
		
		/// <remarks/>
		public string channel;
		
		/// <remarks/>
		public CipherType cipher;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
		public byte[] key;
	}
}
