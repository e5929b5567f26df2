namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message")]
	public enum CipherType {
		
		/// <remarks/>
		NONE,
		
		/// <remarks/>
		[System.Xml.Serialization.XmlEnumAttribute("DES-CBC")]
		DESCBC,
	}
}
