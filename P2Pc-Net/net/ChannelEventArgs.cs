/*
 * Carries a channel event's type, the user it affects and its text as read-only fields.
 */
using System;
using P2Pc.util;

namespace P2Pc.net
{
	public class ChannelEventArgs : EventArgs
	{
	public readonly ChannelEventType type;
	public readonly IUser affectedUser;
	public readonly String text;

	public ChannelEventArgs(ChannelEventType cet, IUser iu, String pText)
	{
	  type = cet;
	  affectedUser = iu;
	  this.text = pText;
	}
	}
}
