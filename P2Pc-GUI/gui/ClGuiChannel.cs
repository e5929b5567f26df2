/*
 * Shows one network channel as a horizontal box: a read-only message log beside a one-column
 * member list, which the main window adds as a notebook page. The constructor subscribes to the
 * channel's events. Each event, which may arrive on a non-main thread, takes the Gdk lock,
 * refreshes the member list on join or leave, and appends a line to the log. Outgoing text goes
 * straight to the channel through sendMsg.
 */
namespace P2Pc.gui {
	using System;
	using System.Threading;
	using P2Pc.net;
	using Gtk;
	using Object = System.Object;
	
	/// <summary>
	/// Chat view of a channel: message output and member list.
	/// </summary>
	public class ClGuiChannel 
	{
		private IChannel moChannel;
		private HBox mHBox;
		private ScrolledWindow mSWTextView, mSWTreeView;
		private TextView mTextView;
		private TreeView mTreeView;
		private TreeStore mTreeStore;
		private Gtk.Window moParentWin;

		/// <summary>
	    /// Constructor
		/// </summary>
		public ClGuiChannel (IChannel oChannel, Gtk.Window parent)
		{
			moChannel = oChannel;
			moParentWin = parent;
			
			#region Textview-Widget:
			mTextView = new TextView();
			mTextView.Editable = false;
			mTextView.CursorVisible = false;
			#endregion 
			
			#region Treeview-Widget:
            mTreeStore = new TreeStore(typeof(string));
            mTreeView = new TreeView (mTreeStore);
			// Members with a null nick are skipped here, while userupdate appends every nick
			// without that check.
			if (oChannel != null && oChannel.PUsers != null) {
				foreach (IUser oUser in oChannel.PUsers) {
					if (oUser.PNick != null) mTreeStore.AppendValues(oUser.PNick);
				}
			}
			mTreeView.AppendColumn ("Members", new Gtk.CellRendererText (),
				                        "text", 0);
			#endregion
			
			#region Scrolled-Windows:
			mSWTreeView = new ScrolledWindow();
			mSWTreeView.AddWithViewport(mTreeView);
			
			mSWTextView = new ScrolledWindow();
			mSWTextView.SetSizeRequest (250, 50);
			mSWTextView.AddWithViewport(mTextView);
			
			#endregion
			
			#region Chat-Output-Widget:
			mHBox = new HBox();
			mHBox.PackStart(mSWTextView, true, true, 0);
			mHBox.PackStart(mSWTreeView, true, true, 0);
			// a notebook switches only to visible pages
			mHBox.ShowAll();
			#endregion
			
			// Subscribing after every widget exists means no event reaches the handler half-built;
			// unlike the member loop above, this line needs a non-null channel.
			moChannel.EvChannelEvent += 
				new DChannelEventHandler(channelEventMethod);
		}

		public IChannel Channel {
			get {
				return moChannel;
			}
		}//Channel-property


		/// <summary>
		/// returns chat Widget.
		/// </summary>
		public Widget getChanWidget() {
			return mHBox;
		}//getChanWidget-Methode


		/// <summary>
		/// event handler
		/// </summary>
		private void channelEventMethod (Object sender, ChannelEventArgs e) {
			// The thread-static flag is true only while this thread holds the Gdk lock taken by
			// one of these handlers, so a nested event throws instead of entering twice.
			if (P2Pc_GUI.mbGdkLockThread) {
				throw new SynchronizationLockException("Gdk: Already entered!");
			}
			
			try {
				// The main thread already holds the Gdk lock from Main, so only other threads
				// enter it and set the flag the finally block checks.
				if (System.Threading.Thread.CurrentThread.Name 
				    != P2Pc_GUI.mstrMainThreadName) {
					P2Pc_GUI.mbGdkLockThread = true;
					Gdk.Threads.Enter();
				}
				
				// Used when the event names no user; writeMsg then shows "*Anonym*", the part
				// before "@".
				String strUser = "*Anonym*@nowhere";
				if (e.affectedUser != null) strUser = e.affectedUser.PNick;
			
				String strMsg;
				switch (e.type) {
					case ChannelEventType.Message:
						strMsg = e.text;
						break;
					case ChannelEventType.UserWantsToJoin:
						strMsg = "[User wants to join this channel.]";
						break;
					case ChannelEventType.UserJoined:
						userupdate();
						strMsg = "[User joined this channel.]";
						break;
					case ChannelEventType.UserLeft:
						userupdate();
						strMsg = "[User has left this channel.]";
						break;
					default:
						strMsg = e.type.ToString();
						break;
				}
				
				writeMsg(strUser, strMsg);
			} finally {
				// also after an error: else the lock stays taken and the GUI hangs
				if (P2Pc_GUI.mbGdkLockThread) {
					Gdk.Threads.Leave();
					P2Pc_GUI.mbGdkLockThread = false;
				}
			}
		}

		/// <summary>
		/// adds a message to the textview
		/// </summary>
		/// <param name="strUser"></param>
		/// <param name="strMsg"></param>
		private void writeMsg (String strUser, String strMsg) {
			TextBuffer tbuf = mTextView.Buffer;
			String str = tbuf.Text;
			// The whole buffer is rewritten for each message. strUser must contain "@": IndexOf
			// gives -1 otherwise and Substring throws. Example: "bob@host" gives the header "[bob]
			// " followed by the local time.
			tbuf.Text = (str 
			             + "[" 
			             + strUser.Substring(0, strUser.IndexOf("@"))
			             + "] " 
			             + String.Format("{0:dddd, dd.MM.yy hh:mm:ss}",
                                    System.DateTime.Now)
			             + "\n"
			             + strMsg
			             + "\n");
			mTextView.ScrollToIter(mTextView.Buffer.EndIter, 0, true, 0.0, 0.0);
			mSWTextView.Vadjustment.Value = mSWTextView.Vadjustment.Upper;
			mSWTextView.ShowAll();
		}

		/// <summary>
		/// wrapper
		/// </summary>
		/// <param name="strSender"></param>
		/// <param name="strMsg"></param>
		public void sendMsg (String strSender, String strMsg) {
			// Nothing is written to the log here; lines appear only through channelEventMethod.
			moChannel.sendMessage(strMsg);
		}

		/// <summary>
		/// method to update the userlist in the treeview
		/// </summary>
		public void userupdate () {
			mTreeStore.Clear();
			foreach (IUser oUser in moChannel.PUsers) {
				mTreeStore.AppendValues(oUser.PNick);
			}
		}
	}//class ClGuiChannel
}//namespace P2Pc.gui
