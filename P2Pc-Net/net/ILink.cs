/*
 * Declares a read-only view of a network link: connection state, remote endpoint, connect time,
 * two traffic counters and its socket.
 */
using System;
using System.Net;

namespace P2Pc.net
{
	/// <summary>
	/// Summary description for ILink.
	/// </summary>
	public interface ILink : IAbstractNetInfo
	{
		bool                 PbConnected {get;}
		IPEndPoint           PRemoteEndPoint {get;}
		DateTime             PConnectedSince{get;}
		int                  PTrafficRx{get;}
		int                  PTrafficSx{get;}
		System.Net.Sockets.Socket PSocket{get;}
	}
}
