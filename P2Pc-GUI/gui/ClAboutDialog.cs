/*
 * Builds the About dialog from the Glade description, makes it transient for the given window and
 * puts a logo image at the top of its box; close_about only hides the dialog.
 */
namespace P2Pc.gui {
	using System;
	using Gtk; 
	using Gdk; 
	using GLib;
	using Glade;
	using Window = Gtk.Window;
	
	public class ClAboutDialog
	{
		[Widget] private Dialog about_dialog;
		[Widget] private VBox vboxAbout;
		private static ScrolledWindow sw;

		public ClAboutDialog (Window oParentWindow)
		{
			
			Glade.XML gxml = new Glade.XML
				(null, "p2pc.glade", "about_dialog", null);
			gxml.Autoconnect (this);
			
			about_dialog.DefaultResponse = ResponseType.Close;
            about_dialog.TransientFor = oParentWindow;
			
			vboxAbout = (VBox) gxml.GetWidget ("vboxAbout");
			
			// add the logo pic:
			Gtk.Image logo = new Gtk.Image (new Gdk.Pixbuf(null, "p2pc.jpeg"));
			if (logo != null && vboxAbout != null) {
				vboxAbout.PackStart(logo, true, true, 0);
				// PackStart appended the logo after the widgets from the Glade file, so moving it
				// to position 0 shows it first.
				vboxAbout.ReorderChild (logo, 0);
			}

			logo.Show ();
			
		}

		protected void close_about (object sender, EventArgs e)
		{
			about_dialog.Hide ();
		}
	}
}
