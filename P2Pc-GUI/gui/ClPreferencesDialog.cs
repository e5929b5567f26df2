using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Mono.Security;
using Mono.Security.X509;
using P2Pc.net;
using P2Pc.util;
using Gtk;
using Glade;
using GLib;
// class responsible for preferences of node (configuration)
//
// includes implementations of actions from GUI
// assigns events for closing window etc.
// and associates events from GTK API of buttons etc. with real methods
namespace P2Pc.gui
{
	/// <summary>
	/// Preferences dialog: edits nick, listen port and peer file, and lists the known non-local
	/// peers.
	/// </summary>
	public class ClPreferencesDialog
	{
		[ Widget ] Dialog preferences_dialog;
		[ Widget ] Entry nick_entry;
		[ Widget ] Entry port_entry;
		[ Widget ] Entry peerfile_entry;
		[ Widget ] TreeView peers_treeview;
		TreeStore mTreeStore;
		IPL moPL;
		
		public ClPreferencesDialog( Window oParentWindow, String strNick, int nPort, String strPeerFile, IPL oPL )
		{
			moPL = oPL;
			
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "preferences_dialog", null );
			// Entries are filled only when the glade load produced them.
			if( oGXML != null ) {
				oGXML.Autoconnect( this );
				preferences_dialog.TransientFor = oParentWindow;
				
				if( nick_entry != null && strNick != null )
					nick_entry.Text = strNick;
				if( port_entry != null )
					port_entry.Text = nPort.ToString();
				if( peerfile_entry != null && strPeerFile != null )
					peerfile_entry.Text = strPeerFile;
			}
			
			// set up model for treeview and the view itself (for peers)
			mTreeStore = new TreeStore( typeof( String ) );
			peers_treeview.Model = mTreeStore;
			peers_treeview.AppendColumn( "Peers", new CellRendererText(), "text" , 0 );
			
			//finally, update peers anyway
			update_peers();
		}

        public void set_peerfile( object sender, EventArgs e )
        {
            moPL.setNodesFile( peerfile_entry.Text );
        }

        public void read_peers( object sender, EventArgs e )
        {
            moPL.connect();
        }

        /// <summary>
        /// updates peers, that are known (the method updates the list in the visible peer's tab)
        /// used by event handlers
        /// as protocol handlers can't access this class, therefore
        /// that's also the reason why they get an instance of DPeerListUpdateMethod
        /// </summary>
        public void update_peers( object sender, EventArgs e )
        {
            update_peers();
        }	


        /// <summary>
        /// updates peers, that are known (the method updates the list in the visible peer's tab)
        /// used by event handlers
        /// as protocol handlers can't access this class, therefore
        /// that's also the reason why they get an instance of DPeerListUpdateMethod
        /// </summary>
		private void update_peers()
		{
			// Clearing first makes repeated calls replace the rows instead of appending
			// duplicates.
			mTreeStore.Clear();
			foreach( CNode oNode in CConMan.PKnownNodes.Values )
			{
				// The local node is never listed.
				if( oNode.FbLocal==false )
				{
					IPEndPoint oEp=oNode.PNodeName;
					mTreeStore.AppendValues( oEp.ToString() );
				}
			}
			peers_treeview.ShowNow();
			preferences_dialog.ShowNow();
		}
		
		/// <summary>
		/// method for GUI: allow for more information about a node
		/// brings up a small dialog with some additional information about the node
		/// </summary>
		public void peertreeviewrow_activated( object sender, RowActivatedArgs e )
		{
			TreeModel oTModel;
			TreeIter oTI;
		
			// get the iter, and with that the content of the specific column 
			peers_treeview.Selection.GetSelected( out oTModel, out oTI );
			String strName = (String) mTreeStore.GetValue( oTI, 0 );
			
			// A node dropped from the known nodes since the list was filled opens no dialog.
			if( CConMan.PKnownNodes.Contains( strName ) )
			{
				// retrieve the node from known nodes
				INode oNode = (INode) CConMan.PKnownNodes[ strName ];
				// update_peers is handed over so the node dialog can refresh this list after a
				// removal.
				new ClNodeInfoDialog( preferences_dialog, oNode, moPL, new DPeerListUpdateMethod( update_peers ) );
			}
		}
		
		
		/// <summary>
		/// method for GUI: adds new peer/node
		/// brings up a small dialog with input fields for host and port which will
		/// have to be filled out by the user
		/// </summary>
		public void add_peer( object sender, EventArgs e )
		{
			new ClAddNodeDialog( preferences_dialog, moPL, new DPeerListUpdateMethod( update_peers ) ); 
		}
			
        /// <summary>
        /// method for GUI: close preferences dialog
        /// also sets modified settings and saves keyring
        /// </summary>

        protected void close_preferences( object sender, EventArgs e )
        {
            if( nick_entry != null && nick_entry.Text != null )
            {
                try
                {
                    String strNick = nick_entry.Text;

                    // Certificate and key are reloaded only when the nick actually changes.
                    if (strNick != CConMan.PLocalNickName)
                    {
                        // Both files are named after the nick and looked up in the current
                        // directory. For example, nick "n" needs "n-cert.der" and "n-key.pem.der".
                        if (!(File.Exists(strNick + "-cert.der") && File.Exists(strNick + "-key.pem.der")))
                        {
                            // On this error the nick and key stay unchanged, but the port below is
                            // still applied.
                            ClMsgDias.Err("Key or cert file not present in current directory.", preferences_dialog);
                        }
                        else
                        {
                            CConMan.PLocalNickName = strNick;

                            CConMan.PLocalX509Cert = Load(strNick + "-cert.der");
                            // The key file is DER PKCS#8 PrivateKeyInfo (version, algorithm,
                            // privateKey). Element 2 is the octet string holding the RSA key.
                            Mono.Security.ASN1 prkey = new Mono.Security.ASN1(Load(strNick + "-key.pem.der"));
                            RSA lrsa = Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(prkey[2].Value);
                            CConMan.PLocalRSA = lrsa;
                        }
                    }

                    // Non-numeric text makes Convert.ToInt32 throw. The catch below reports it and
                    // the port stays unchanged.
                    int nLocPort = Convert.ToInt32(port_entry.Text);
                    if (CConMan.PLocalListenPort != nLocPort)
                    {
                        CConMan.PLocalListenPort = nLocPort;
                    }
                }
                catch (Exception oExc)
                {
                    ClMsgDias.Err("Error:\n" + oExc, preferences_dialog);
                }
            }

            // Hides even after an error, so the rejected values stay in the entries.
            preferences_dialog.Hide();

        }

        private byte[] Load(string filename)
        {
            byte[] buffer = null;
            using (FileStream fs = File.OpenRead(filename))
            {
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);
            }
            return buffer;
        }
	}
}
