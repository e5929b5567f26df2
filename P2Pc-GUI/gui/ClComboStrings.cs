using System;
using System.Runtime.InteropServices;
using Gtk;

// sets the popdown strings of a combo.
// Gtk.Combo.PopdownStrings of Debian's gtk-sharp 2.12 frees its list twice
// when the garbage collector finalizes it, which aborts the program.
namespace P2Pc.gui
{
	public class ClComboStrings
	{
		[DllImport("libglib-2.0.so.0")]
		static extern IntPtr g_list_append( IntPtr list, IntPtr data );
		[DllImport("libglib-2.0.so.0")]
		static extern void g_list_free( IntPtr list );
		[DllImport("libgtk-x11-2.0.so.0")]
		static extern void gtk_combo_set_popdown_strings( IntPtr combo, IntPtr strings );

		/// <summary>
		/// The texts are duplicated into GLib memory. The combo copies them into its own items, so
		/// the list and the copies are freed right after the call. An empty array passes an empty
		/// list.
		/// </summary>
		public static void Set( Combo oCombo, String[] strItems )
		{
			IntPtr list = IntPtr.Zero;
			IntPtr[] strs = new IntPtr[ strItems.Length ];
			for( int i = 0; i < strItems.Length; i++ )
				list = g_list_append( list, strs[ i ] = GLib.Marshaller.StringToPtrGStrdup( strItems[ i ] ) );
			gtk_combo_set_popdown_strings( oCombo.Handle, list );
			g_list_free( list );
			foreach( IntPtr s in strs )
				GLib.Marshaller.Free( s );
		}
	}
}
