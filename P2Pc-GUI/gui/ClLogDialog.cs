using System;
using System.Threading;
using Threads = Gdk.Threads;
using Gtk;
using Glade;
using P2Pc.util;
namespace P2Pc.gui
{

	public class ClLogDialog
	{
		[ Widget ] Dialog 			log_dialog;
		[ Widget ] SpinButton 		spinbutton1;
		[ Widget ] TextView 		logtextview;
		[ Widget ] ScrolledWindow 	swtextview;
		
		public ClLogDialog( Window oParentWindow )
		{
			// Load the glade file and connect all the signal handlers and
			// widgets
			Glade.XML oGXML = new Glade.XML( null, "p2pc.glade", "log_dialog", null );
			if( oGXML != null ) {
				oGXML.Autoconnect( this );
				log_dialog.TransientFor = oParentWindow;
			
				// We want to trap
				Logger.PLogger = new DLogger ( logHandler );
				
				// set the widget to uneditable/invisible cursor
				logtextview.Editable   = false;
				logtextview.CursorVisible = false;
			}
		}


		// Method for logging to TextView
		public void logHandler(String strMsg)
		{
			// make it thread compatible, with marker variables in P2Pc_GUI
			if( P2Pc_GUI.mbGdkLockThread ) 
				throw new SynchronizationLockException("Gdk: Already entered!");
			
			try {
				// Same GDK lock rule as in P2Pc_GUI: only threads other than the main thread
				// enter, and a flagged thread throws.
				if( Thread.CurrentThread.Name != P2Pc_GUI.mstrMainThreadName )
				{
					// guard this
					P2Pc_GUI.mbGdkLockThread = true;
					Threads.Enter();
				}
		
			
				// do the logging here...
				logtextview.Buffer.Text += strMsg;
			
				// !!!
				// invoke mouse-scrolling down!
				swtextview.Vadjustment.Value = swtextview.Vadjustment.Upper;
				// another way:
				logtextview.ScrollToIter( logtextview.Buffer.EndIter, 0, true, 0, 0 );
													
				// !!! 2nd invoke (needed to unlock mouse-scrolling)
				swtextview.Vadjustment.Value = swtextview.Vadjustment.Upper;
				swtextview.ShowAll();
			} finally {
				// if we've possessed it --> free it
				if( P2Pc_GUI.mbGdkLockThread ){ 
					Threads.Leave();
					// free marker
					P2Pc_GUI.mbGdkLockThread = false;
				}
			}
		}

       
		protected void update_loglevel( object sender, EventArgs e )
		{
			// set the logging level for our handler
			Logger.PLevel = (int) spinbutton1.Value;
		}

        protected void close_logdialog( object sender, EventArgs e )
        {
            log_dialog.Hide();
        }
	
	}
}
