/*
 * Declares the operations that the dialogs call on the presentation layer, covering channel, node,
 * topic and closed-channel acceptance handling.
 */
using System;
using Mono.Security;
using Mono.Security.X509;

using P2Pc.net;



namespace P2Pc.gui
{
	/// <summary>
	/// interface for the presentation layer
	/// mainly used by protocol handlers
	/// </summary>
	public interface IPL
	{
		void create_channel( String strChanName, String strTopic, bool bIsClosed );
		void setNodesFile( String strNodeFile );
		void connect();

		/// <summary>
		/// Returns a success flag; ClAddNodeDialog answers false with a resolve-failure error.
		/// </summary>
		bool add_node( String strHost, int port );
		void remove_node( INode oNode );
		void connect_node(INode oNode);
		void disconnect_node( INode oNode );
        void change_topic( IChannel oChannel, String strNewTopic );
		void accept_user( String strUser2Acc, String strClosedChannel );

	}
}
