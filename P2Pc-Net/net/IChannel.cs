/*
 * Declares the channel contract: sending messages, membership through join, leave and acceptUser,
 * topic and symmetric key access, and one event whose ChannelEventType marks a message, join
 * request, join, leave or topic change.
 */
using System;
using System.Security.Cryptography;
using P2Pc.io;

namespace P2Pc.net
{
	/// <summary>
	/// Summary description for IChannel.
	/// </summary>
	public enum ChannelEventType{
		Message, UserWantsToJoin, UserJoined, UserLeft, TopicSet
	}
	
	public delegate void DChannelEventHandler(object sender, ChannelEventArgs e);

	
	public interface IChannel: IAbstractNetInfo
	{
		void sendMessage(string msg);
		void acceptUser(IUser user);
		void join();
		void leave();
		
		bool   PbLocalUserMember {get; set;}
		bool PbClosed {get;}
		string PName {get;}
		string PTopic {get; set;}
		byte[] PSymKey {get; set;}
		System.Security.Cryptography.SymmetricAlgorithm PSymAlgo{get;}
		IUser[] PUsers{get;}
		System.DateTime PLastChannelMessage {get;}
		
		event DChannelEventHandler EvChannelEvent;
	}
}
