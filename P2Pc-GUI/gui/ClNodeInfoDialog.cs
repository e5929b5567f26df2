/*
 * Shows one node's details: its reverse-resolved host name, address and port, plus link time, last
 * message time and traffic counters while its link is connected. The single button toggles the
 * connection through the presentation layer. Remove deletes the node and then calls the update
 * delegate so the caller's peer list is rebuilt. Each action hides the dialog, which shows itself
 * at the end of the constructor.
 */
using System;
using System.Net;
using Gtk;
using Glade;
using P2Pc.net;
using P2Pc.util;

// class responsible for node information
// displays information about a node
namespace P2Pc.gui
{
	public class ClNodeInfoDialog
	{
		[ Widget ] Dialog nodeinfo_dialog;
		[ Widget ] Label hostlabel;
		[ Widget ] Label iplabel;
		[ Widget ] Label portlabel;
		[ Widget ] Label linktimelabel;
		[ Widget ] Label lastmsglabel;
		[ Widget ] Label receivedlabel;
		[ Widget ] Label sendlabel;
		[ Widget ] Button connectbutton;
		IPL moPL;
		DPeerListUpdateMethod mUpdatePeersMethod;

		INode moNode;
		
		
		
		public ClNodeInfoDialog( Window oParentWindow, INode oNode, IPL oPL, DPeerListUpdateMethod oUpdatePeersMethod )
		{
			moPL=oPL;
			mUpdatePeersMethod=oUpdatePeersMethod;
			
			moNode = oNode;
			
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "nodeinfo_dialog", null );
			oGXML.Autoconnect( this );
			nodeinfo_dialog.TransientFor = oParentWindow;

			// set all the fields here
			IPHostEntry oHostEntry 	= null;
			String oHostName 		= null;
            // A failed reverse lookup leaves oHostEntry null and sets a placeholder name instead;
            // a successful lookup replaces the name with the entry's HostName below.
            try
            {
                oHostEntry = Dns.GetHostByAddress(oNode.PNodeName.Address);
            }
            catch(Exception)
            {
               oHostName = "(hostname unknown)";
            }
           
            if( oHostEntry!=null )
				oHostName = oHostEntry.HostName;
			
			hostlabel.Text = oHostName;
			iplabel.Text   = oNode.PNodeName.Address.ToString();
			portlabel.Text = oNode.PNodeName.Port.ToString();
			
			
			// Both a link object and its connected flag are needed here; a node whose link exists
			// but has dropped falls to the else branch, so the button offers Connect.
			if( oNode.PLink!=null && oNode.PLink.PbConnected )
			{
				// display some more info here
				connectbutton.Label 	= "Disconnect";
				// The "u" format string prints the time in the universal sortable pattern, ending
				// in Z.
				linktimelabel.Text 		= String.Format( "{0:u}", oNode.PLink.PConnectedSince );
				lastmsglabel.Text	    = String.Format( "{0:u}", oNode.PLastRecvCM );
				receivedlabel.Text		= oNode.PLink.PTrafficRx.ToString()+" bytes";
				sendlabel.Text			= oNode.PLink.PTrafficSx.ToString()+" bytes";
			}
			else
			{
				// no link present (anymore)
				connectbutton.Label = "Connect";
				linktimelabel.Text 	= "(not connected)";
				lastmsglabel.Text	= "%";
				receivedlabel.Text	= "%";
				sendlabel.Text		= "%";
			}
			
			nodeinfo_dialog.ShowAll();
		}
	
		// cancel pressed
		protected void leave_info( object sender, EventArgs e )
		{
			nodeinfo_dialog.Hide();
		}
		
		protected void change_connection( object sender, EventArgs e )
		{
			// The link state is read again at click time rather than taken from what the dialog
			// showed, so the chosen action matches the connection as it is now.
			if( moNode.PLink!=null && moNode.PLink.PbConnected==true )
			{
				// we are connected to that guy
				moPL.disconnect_node( moNode );
			}
			else
			{
				// we are not connected right now...
				moPL.connect_node( moNode );
			}
			
			nodeinfo_dialog.Hide();
		}

        /// <summary>
        /// The refresh runs after the removal so that the rebuilt peer list no longer holds this
        /// node.
        /// </summary>
        protected void remove_node(object sender, EventArgs e)
        {
            moPL.remove_node(moNode);
            mUpdatePeersMethod.Invoke();
            nodeinfo_dialog.Hide();
        }
	}
}
