/*
 * Defines the application's exception types. Each is a thin ApplicationException subclass that
 * carries only a message, so callers can catch decryption, certificate, connection, network,
 * parsing, validation and encryption failures separately.
 */
using System;

namespace P2Pc.util
{	
	public class EMessageDecryptingException: ApplicationException
	{
		public EMessageDecryptingException(string message) : base(message){}
	}

	public class ECertificateException: ApplicationException
	{
		public ECertificateException(string message) : base(message){}
	}
	
	public class EConnectionException: ApplicationException
	{
		public EConnectionException(string message) : base(message){}
	}

	public class ENetException: ApplicationException
	{
		public ENetException(string message) : base(message){}
	}

	public class EXMLParsingException: ApplicationException
	{
		public EXMLParsingException(string message) : base(message){}
	}
	
	public class EMessageValidationException: ApplicationException
	{
		public EMessageValidationException(string message) : base(message){}
	}
	
	/// <summary>
	/// CChannel throws this itself when it has no channel key yet, then catches it and requests the
	/// key from the sender.
	/// </summary>
	public class EDecryptingException: ApplicationException
	{
		public EDecryptingException(string message) : base(message){}
	}
	
	public class EEncryptingException: ApplicationException
	{
		public EEncryptingException(string message) : base(message){}
	}
}
