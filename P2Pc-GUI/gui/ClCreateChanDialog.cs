/*
 * Shows the channel-creation dialog and passes the entered name, topic and closed flag to the IPL
 * object given to the constructor; cancelling just hides it.
 */
namespace P2Pc.gui {
	
	using System;
	using Gtk;
	using Glade;
	
	public class ClCreateChanDialog {
		[Widget] private Gtk.Dialog createchannel_dialog;
		[Widget] private Gtk.Entry name_entry;
		[Widget] private Gtk.Entry topic_entry;
		[Widget] private Gtk.CheckButton checkbutton;

		// just to seperate GUI from CGC
		private IPL moPL;
		
		public ClCreateChanDialog (Gtk.Window oParentWindow, IPL oPL) {
			moPL = oPL;
			
			Glade.XML gxml = new Glade.XML
				(null, "p2pc.glade", "createchannel_dialog", null);
			if (gxml != null) { 
			gxml.Autoconnect (this);
			createchannel_dialog.TransientFor = oParentWindow; 
			}
		}

		protected void cancel_creation(object sender, EventArgs e) {
			createchannel_dialog.Hide ();
		}
		
		protected void create_channel(object sender, EventArgs e) {
			// The entry texts are passed unchanged, so an empty name or topic reaches
			// create_channel as an empty string; the dialog hides only after that call returns.
			moPL.create_channel(name_entry.Text, topic_entry.Text,
			                    checkbutton.Active);
				createchannel_dialog.Hide();
				
		}

	} 
}
