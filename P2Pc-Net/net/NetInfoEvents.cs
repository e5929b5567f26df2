/*
 * Declares the kinds of network information and the handler signatures for info, link and node
 * change events.
 */
using System;

namespace P2Pc.net
{
	public enum NetInfoEventType{
		channel,user,node,generic
	}

	/// <summary>
	/// Summary description for NetInfoChangedEventArgs.
	/// </summary>
	public delegate void DNetInfoChangedEventHandler(object sender, NetInfoChangedEventArgs e);

	public delegate void DLinkChangedEventHandler(object sender, EventArgs e);
	
	public delegate void DNodeChangedEventHandler(object sender, EventArgs e);
	
}
