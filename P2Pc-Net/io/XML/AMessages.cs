namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks>every message has an id, used to drop known messages in floods</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public abstract class ANamedMessage {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string messageid;
		
		/// <remarks>the local type, set by the parser</remarks>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public System.Type CMType;
	}
	
	/// <remarks>a message signed by its sender</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public abstract class ASignedMessage : ANamedMessage {
		
		/// <remarks/>
		public string sender;
	}
	
	/// <remarks>a signed message for a list of users</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public abstract class AMulticastMessage : ASignedMessage {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("receiver")]
		public string[] receiver;
	}
	
	/// <remarks>a signed message for one user</remarks>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public abstract class AUnicastMessage : ASignedMessage {
		
		/// <remarks/>
		public string receiver;
	}
}
