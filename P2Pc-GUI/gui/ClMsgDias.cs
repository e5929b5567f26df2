/*
 * Static helpers that open a modal message dialog over the given window, block in Run until the
 * user answers, then destroy it; OkCancel and YesNo report whether the affirmative button was
 * chosen.
 */
namespace P2Pc.gui {
	public class ClMsgDias
	{
		public static void Info (string strMsg, Gtk.Window parent)
		{
			Gtk.MessageDialog dialog = new Gtk.MessageDialog
				(parent, 
				 Gtk.DialogFlags.Modal,
				 Gtk.MessageType.Info,
				 Gtk.ButtonsType.Ok, 
				 strMsg);
			dialog.Run();
			// Because Run blocks, a caller such as an event handler waits here until the user
			// presses OK.
			dialog.Destroy();
		}//Info

		public static void Warn (string strMsg, Gtk.Window parent)
		{
			Gtk.MessageDialog dialog = new Gtk.MessageDialog
				(parent, 
				 Gtk.DialogFlags.Modal,
				 Gtk.MessageType.Warning,
				 Gtk.ButtonsType.Ok, 
				 strMsg);
			dialog.Run();
			dialog.Destroy();
		}//Warn
		
		public static void Err (string strMsg, Gtk.Window parent)
		{
			Gtk.MessageDialog dialog = new Gtk.MessageDialog
				(parent, 
				 Gtk.DialogFlags.Modal,
				 Gtk.MessageType.Error,
				 Gtk.ButtonsType.Ok, 
				 strMsg);
			dialog.Run();
			dialog.Destroy();
		}//Err
		
		public static bool OkCancel (string strMsg, Gtk.Window parent)
		{
			Gtk.MessageDialog dialog = new Gtk.MessageDialog
				(parent, 
				 Gtk.DialogFlags.Modal,
				 Gtk.MessageType.Question,
				 Gtk.ButtonsType.OkCancel, 
				 strMsg);
			// Run returns the response as an int; any other response, such as closing the window,
			// counts as false.
			bool bRet = (((int) Gtk.ResponseType.Ok) == dialog.Run());
			dialog.Destroy();
			return bRet;
		}//OkCancel
		
		public static bool YesNo (string strMsg, Gtk.Window parent)
		{
			Gtk.MessageDialog dialog = new Gtk.MessageDialog
				(parent, 
				 Gtk.DialogFlags.Modal,
				 Gtk.MessageType.Question,
				 Gtk.ButtonsType.YesNo, 
				 strMsg);
			bool bRet = (((int) Gtk.ResponseType.Yes) == dialog.Run());
			dialog.Destroy();
			return bRet;
		}//YesNo
	}
}
