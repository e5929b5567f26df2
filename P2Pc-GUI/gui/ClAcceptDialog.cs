using System;
using Gtk;
using Glade;
using P2Pc.net;

// class responsible for accept dialog (for closed channels)
// includes implementations of actions from GUI
namespace P2Pc.gui
{
	/// <summary>
	/// Lets the user pick a known nick to accept into a closed channel.
	/// </summary>
	public class ClAcceptDialog
	{
		[ Widget ] Dialog accept_dialog;
		[ Widget ] Entry acccomboentry;
		[ Widget ] Combo acccombo;
		[ Widget ] Label cchanlabel;
		String mstrCChan;
		IPL moPL;
		
		/// <summary>
		/// class for accept dialog
		/// </summary>
		public ClAcceptDialog(	Window oParentWindow,								
								IPL oPL,
								String strCChan )
		{
			
			moPL = oPL;
			mstrCChan = strCChan;
			
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "accept_dialog", null );
			// If the Glade file cannot be loaded, nothing is shown.
			if( oGXML != null ) {
				oGXML.Autoconnect( this );
				accept_dialog.TransientFor = oParentWindow;
				
				// set all the fields here
				if( strCChan != null )
				{
					cchanlabel.Text = strCChan;
					// get the PL to acquire the list of online users/peers
					// and set the combo box to that list of peers
					
					// currently I don't know how to easily access the values from
					// a hashtable, this is why we convert it here into a sorted string-list
					// for gtk's combo to select from a set of certain fields
					String[] strPeerList = new String[ CConMan.PKnownUsers.Count ];
					// set this to 0 in order to loop through list 
					int i = 0;
					foreach( IUser oUser in CConMan.PKnownUsers.Values ) 
					{
						strPeerList[ i++ ] = oUser.PNick;
					}
					
					// sort the strings in order to get them correctly sorted
					Array.Sort( strPeerList );
					
					// set the peerlist accordingly
					ClComboStrings.Set( acccombo, strPeerList );
					
				}
				else this.accept_cancel( null, null );
			}
		}
		
		protected void accept_cancel( object sender, EventArgs e )
		{
			accept_dialog.Hide();
		}
	
		// accept key request here
		protected void accept_ok( object sender, EventArgs e )
		{
			// invoke method to accept...
			// !!!
			String strUserName = acccomboentry.Text;
			// Names typed in that are not known users are dropped. The dialog still closes.
			if( CConMan.PKnownUsers.Contains( strUserName ) )
			{	
				moPL.accept_user( strUserName, mstrCChan );
			}
			accept_dialog.Hide();
		}
		
	}
}
