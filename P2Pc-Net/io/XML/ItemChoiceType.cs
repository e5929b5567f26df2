namespace P2Pc.io
{
	using System.Xml.Serialization;
	
	
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ibr.cs.welvevan.de/chat-message", IncludeInSchema=false)]
	public enum ItemChoiceType {
		
		/// <remarks/>
		hostname,

		/// <remarks/>
		ipaddress,
	}
}
