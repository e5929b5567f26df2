/*
 * Shows a dialog, kept above its parent window, where the user enters a host and port. On OK it
 * asks the presentation layer to add that node and, on success, calls the supplied delegate so the
 * caller refreshes its peer list. The dialog hides after every OK, whatever the outcome.
 */
using System;
using Gtk;
using Glade;
using P2Pc.net;
using P2Pc.util;
// class responsible for adding a node from gui
// includes implementations of actions from GUI
namespace P2Pc.gui
{
	public class ClAddNodeDialog
	{
		[ Widget ] Dialog addnode_dialog;
		[ Widget ] Entry host_entry;
		[ Widget ] Entry port_entry;
		IPL moPL;
		DPeerListUpdateMethod mUpdatePeersMethod;
		
		public ClAddNodeDialog(Window oParentWindow, IPL oPL, DPeerListUpdateMethod update_peers)
		{
			
			mUpdatePeersMethod = update_peers;
			moPL=oPL;
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "addnode_dialog", null );
			if( oGXML != null ) {
				oGXML.Autoconnect( this );
				addnode_dialog.TransientFor = oParentWindow;
			}
		}
		
		protected void cancel_creation( object sender, EventArgs e )
		{
			addnode_dialog.Hide();
		}

		protected void add_node( object sender, EventArgs e )
        {
            try
            {
                // Convert.ToInt32 throws on empty, non-numeric or out-of-range port text, such as
                // "abc" or "99999999999", and that lands in the catch below; a false result
                // instead means add_node rejected the host.
                if (!moPL.add_node(host_entry.Text, Convert.ToInt32(port_entry.Text)))
                {
                    ClMsgDias.Err("Failed to resolve Hostname or IP", addnode_dialog);
                }
                else
                {
                    mUpdatePeersMethod.Invoke();
                }
            }
            catch (Exception)
            {
                ClMsgDias.Err("Wrong Types in Values for Node add", addnode_dialog);
            }

            addnode_dialog.Hide();
        }
	}
}
