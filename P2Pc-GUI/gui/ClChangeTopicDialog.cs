using System;
using Gtk;
using Glade;
using P2Pc.net;

// class responsible for topic change dialog (channel's topic)
// includes implementations of actions from GUI
namespace P2Pc.gui
{
	public class ClChangeTopicDialog
	{
		[ Widget ] Dialog changetopic_dialog;
		[ Widget ] Entry topicentry;
		[ Widget ] Combo acccombo;
		[ Widget ] Label channamelabel;
	
		private String mstrTopic;
		private IChannel moChannel;
		private IPL moPL;
		
		public ClChangeTopicDialog(	Window oParentWindow,
									IPL oPL,
									IChannel oChannel,
									String strTopic	)
		{
			
			moPL = oPL;
			moChannel = oChannel;
			mstrTopic = strTopic;
			
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "changetopic_dialog", null );
			if( oGXML != null ) {
				oGXML.Autoconnect( this );
				changetopic_dialog.TransientFor = oParentWindow;
			
				// pass the topic to the topic-edit-field
				try{
                   // A null topic leaves the entry with whatever text the glade file gives it.
                   if( strTopic != null ) topicentry.Text = strTopic;
                   if( oChannel != null ) channamelabel.Text = oChannel.PName;
                }
                catch(Exception)
                {
                    // Any failure while filling the fields hides the dialog at once.
                    changetopic_cancel( null, null );
                }
			}
		}
	
		protected void changetopic_cancel( object sender, EventArgs e )
		{
			changetopic_dialog.Hide();
		}
	
		// apply the new topic here
		protected void changetopic_ok( object sender, EventArgs e )
		{
			String strTopic = topicentry.Text;
			// The entry text is not checked, so an empty topic is passed on; the channel may be
			// null, as the constructor allows it.
			moPL.change_topic( moChannel, strTopic );
			
			changetopic_dialog.Hide();
		}

	}
}
