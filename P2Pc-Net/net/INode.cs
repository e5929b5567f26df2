/*
 * Declares a peer node that sends chat messages over a link it can open and close, exposing its
 * endpoint and last receive time.
 */
using System;
using System.Net;
using P2Pc.io;

namespace P2Pc.net
{
	/// <summary>
	/// Summarzy node-Interface
	/// </summary>
	public interface INode : IAbstractNetInfo
	{
		void sendCM(chatmessage msg);
		void openLink();
		void closeLink();
		string ToString();
		
		CLink PLink{get;}
		bool PbLinked{get;set;}
		IPEndPoint PNodeName{get;}
		System.DateTime PLastRecvCM{get;}

		
	}
}
