/*
 * Event data holding which network-info item changed, as a NetInfoEventType value.
 */
using System;
using P2Pc.io;
using P2Pc.util;

namespace P2Pc.net
{
	public class NetInfoChangedEventArgs : EventArgs
	{
	  public NetInfoEventType changedNetInfo;
	  
	  public NetInfoChangedEventArgs(NetInfoEventType noet)
	  {
	  	changedNetInfo = noet;
	  }
	}
}
