namespace P2Pc
{
	using System;
	using System.IO;
	using System.Net;
	using System.Threading;
	
	using Gtk;
	using Glade;
	using Gdk;

	using System.Collections;
	
	using P2Pc.gui;
    using P2Pc.net;
    using P2Pc.util;
	using Window = Gtk.Window;
	using Image = Gtk.Image;
	using Object = System.Object;

	/// <summary>
	/// Main class of P2Pc-GUI
	/// </summary>
	public class P2Pc_GUI : IPL
	{
		// mono P2Pc-GUI.exe [-p <port>] [-l <loglevel>]
        
        public const string mstrMainThreadName = "Th30ne4nd0nlyMA1NTHR34D";
		/// <summary>
		/// Printed alone when the only argument is -v or --version; the GUI is not started.
		/// </summary>
		private const string mstrVersion = "P2Pc-GUI v0.1";
		/// <summary>
		/// Printed for any other single argument, or when a value after -p or -l is not an integer.
		/// </summary>
		private const string mstrHelp = "Usage: mono P2Pc-GUI.exe [-p <port>] [-l <loglevel>]";
		private const string mcostrDefaultChanName = "Default";

		[Widget] private Window main_window;
		[Widget] private TextView entry1;
		[Widget] private TextView textview1;
		[Widget] private TreeView treeview1;
		[Widget] private VPaned vpane;
		[Widget] private VBox vbox2;
		[Widget] private HBox hbox1;
		[Widget] private HandleBox handlebox1;
		[Widget] private Combo combo1;
		[Widget] private Entry combo_entry1;
		[Widget] private Statusbar statusbar1;
		[Widget] private CheckButton anonymize_checkbutton;
		[Widget] private Image securityimage;
		
		string mstrPeersFile = "peers.xml";
		
		// okay, anonymous, so there will be no real sender name behind messages.
		// but if we start sending anonymous, we won't be able to "reset" it.
		private bool mbAnonymize = false; // anonymize
		// Is communication safe/secret?
		private bool mbIsSecure = false;
		// List of Channels to select in Combo
		private String[] mChanCombolist = null;

		
		private Notebook notebook1;
		private Tooltips mTooltips;
		// Hashtable: achannelname_string,achannel_CGuiChannel:
		private Hashtable mhtOpenChannels;
		private ClGuiChannel moActualChannel;
		// Message acknowledgement:
		private uint mnStatusMsgContextID = 0;

        public bool IsSecure
        {
            get
            {
                return mbIsSecure;
            }
            set
            {
                mbIsSecure = value;
            }
        }//IsSecure-Eigenschaft
		
		/// <summary>
		/// Main method
		/// </summary>
		public static void Main (string[] args)
		{
			// lock main thread name and variable:
			Thread.CurrentThread.Name = mstrMainThreadName;
			// set default port for listening
			int port = 0;
			
			// if only Version is requested:
			if (1 == args.Length && 
			    (args[0].Equals("-v") ||args[0].Equals("--version"))) {
				Console.WriteLine(mstrVersion);
				
			} else if (1 == args.Length) {
				Console.WriteLine(mstrHelp);
				
			} else {
				// parse the command line:
				try {
					// Stops one short of the end so that args[++i] always has an element. A flag
					// in the last position is ignored.
					for (int i = 0; i < args.Length-1; i++) {
						if (args[i].Equals("-p") ) {
							// to change port:
							port = Convert.ToInt32(args[++i]);
						} else if (args[i].Equals("-l") ) {
							// to change loglevel:
							Logger.PLevel = Convert.ToInt32(args[++i]);
						}
					}
				} 
				catch (Exception) {
					Console.WriteLine(mstrHelp);
					return;
				}
				
				// 16-bit integer could be possible port number (do set port then):
				if (0 < port && port < 65536) {
					// Only values from 1 to 65535 are taken. Zero, negative or larger values leave
					// the port CConMan already has.
					CConMan.PLocalListenPort = port;
				} else {
					// else set port with own value or default:
					CConMan.PLocalListenPort = CConMan.PLocalListenPort;
				}

				// start normally without pass, create GUI Object
				Gdk.Threads.Init();
				// GDK threading must be initialised before GTK, and both before any widget is
				// created.
				Application.Init();
				// the main thread holds the Gdk lock but while the main loop waits
				Gdk.Threads.Enter();
				
				// The instance is not stored. It stays reachable through the Glade signal handlers
				// and the CConMan event it subscribes to.
				new P2Pc_GUI();
				
				// Blocks until quit() calls Application.Quit. The lock entered above is then
				// released.
				Application.Run();
				Gdk.Threads.Leave();

			}
		}//Main-Methode

		/// <summary>
		/// Constructor of the class
		/// </summary>
		public P2Pc_GUI ()
		{

			// Loads main_window from p2pc.glade in the working directory. Autoconnect fills the
			// [Widget] fields by name and binds handler methods such as quit and select_channel by
			// name.
			Glade.XML gxml = new Glade.XML ("p2pc.glade","main_window",
					null);
			gxml.Autoconnect (this);
			
			// create tooltip controller
			mTooltips = new Tooltips ();

			// add notebook instead of the textview widget:
			notebook1 = new Notebook ();
			notebook1.SwitchPage += new SwitchPageHandler (page_change);
            notebook1.SetSizeRequest(250, 150);
			vbox2.PackStart(notebook1, true, true, 0);
			// Index 2 among vbox2's children, so the notebook sits at that position rather than
			// after the last child.
			vbox2.ReorderChild (notebook1, 2);
			notebook1.Show ();
			
            // register update method
            CConMan.EvNetInfoChanged += new DNetInfoChangedEventHandler(netinfo_changed);
            // init the channel combo:
			update_channelcombo(null);
			
			mhtOpenChannels = new Hashtable();
			// open Default-Channel 
			moActualChannel = new ClGuiChannel((IChannel)CConMan.PKnownChannels[""], main_window);
			// Must be in the table before its page is appended. page_change looks up the tab label
			// here and dereferences the result.
			mhtOpenChannels.Add (mcostrDefaultChanName, moActualChannel);
			notebook1.AppendPage (moActualChannel.getChanWidget(), 
				                  new Label (mcostrDefaultChanName));
			
			combo1.Entry.Text = mcostrDefaultChanName;
			
			main_window.ShowAll ();
			
		}//Konstruktor P2Pc_GUI

		/// <summary>
		/// Sets a new nodes file to load
		/// </summary>
		/// <param name="strNodesFile">
		/// A <see cref="System.String"/>
		/// </param>
		public void setNodesFile (String strNodesFile)
		{
			// Null keeps the current file.
			if (strNodesFile != null) { mstrPeersFile = strNodesFile; }
		}
		
		
		/// <summary>
		/// If P2Pc_Net sends an NetInfoChangedEvent,
		/// this method will update the P2Pc_GUI.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void netinfo_changed (object sender, NetInfoChangedEventArgs e)
		{
			// Events can arrive on threads other than the GUI thread. mbGdkLockThread is per
			// thread, so true here means this thread is already inside the GDK lock. Entering
			// again would deadlock, because the lock is not recursive.
			if (mbGdkLockThread) {
				throw new SynchronizationLockException("Gdk: Already entered!");
			}
			
			try {
				// The main thread already holds the GDK lock from Main, so only other threads
				// enter it.
				if (Thread.CurrentThread.Name != mstrMainThreadName) {
					mbGdkLockThread = true;
					Gdk.Threads.Enter();
				}
			
				switch (e.changedNetInfo) {
					// update of the channel combo
					case NetInfoEventType.channel:
						Console.WriteLine ("Channel change Event!" + sender);
                        if (sender != null) update_channelcombo((IChannel)sender);
						break;

					case NetInfoEventType.user:
						break;
					case NetInfoEventType.node:
						break;
					case NetInfoEventType.generic:
						break;
				
					default:
						Console.WriteLine ("Unknown net change Event!");
						break;
				}
			} finally {
				// Leaves only if this call entered, even when the switch throws.
				if (mbGdkLockThread) {
					Gdk.Threads.Leave();
					mbGdkLockThread = false;
				}
			}
		}

		/// <summary>
		/// method to quit via closing the main window
		/// </summary>
		/// <param name="o"></param>
		/// <param name="args"></param>
		public void quit (Object o, DeleteEventArgs args)
		{
			// RetVal true stops GTK from destroying the window itself. quit() ends the main loop
			// instead.
			args.RetVal = true; quit ();
		}

		/// <summary>
		/// Method to quit via calling an menu item
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void quit (Object obj, EventArgs e)
		{
			quit ();
		}

		/// <summary>
		/// Method to quit via finally calling the main quit method
		/// </summary>
		public void quit ()
		{
			// flush peers to last file:
			foreach (INode oNode in CConMan.PKnownNodes.Values) {
				// Every link is closed before the node list is saved. A failing node only produces
				// a warning.
				disconnect_node (oNode);
			}
            
			try {
                // FileMode.Create truncates an existing file. If saving fails, an error is shown
                // and the program still quits.
                CConMan.SaveKnownNodes(new FileStream(mstrPeersFile, FileMode.Create));
			} catch (Exception) {
				ClMsgDias.Err("Error saving Peers to file\n\"" +
				              mstrPeersFile + "\"!", 
				              main_window);
			}
			
			// Makes Application.Run in Main return.
			Application.Quit ();
			Console.WriteLine ("Quit.");
		}

		/// <summary>
		/// Wrapper for select_channel
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		public void select_channel (Object source, EventArgs args)
		{
			select_channel (combo1.Entry.Text);
		}

		/// <summary>
		/// Selection of an already opened channel
		/// </summary>
		public void select_channel (String strChannel)
		{
			// Empty combo text is ignored.
			if (strChannel == "") return;
			
			if (strChannel == mcostrDefaultChanName
			    || mhtOpenChannels.Contains(strChannel)) {
				// getTabNumber returns 0 when no tab has this label.
				notebook1.CurrentPage = getTabNumber (strChannel);
				entry1.HasFocus = true;
				main_window.ShowAll ();
			}
		}

		/// <summary>
		/// method for the actual button. Get's the name of the channel and calls the P2Pc_Net instance method
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		public void join_channel (Object source, EventArgs args)
		{
			join_channel (combo1.Entry.Text);
		}

		/// <summary>
		/// method for the actual button. Get's the name of the channel and calls the P2Pc_Net instance method
		/// </summary>
		public void join_channel (String strChannel)
		{
			// Empty combo text means the default channel.
			if (strChannel == "") 
				strChannel = mcostrDefaultChanName;
			
			// A channel that is already open only gets its tab selected.
			if (strChannel == mcostrDefaultChanName
			    || mhtOpenChannels.Contains (strChannel))
			{
				notebook1.CurrentPage = getTabNumber (strChannel);
				ClMsgDias.Info("You are alreadey Member in Channel " + strChannel + "!", 
				               main_window);
			}
			else {
				try {
					// Joined before the GUI wrapper is built. Any exception shows a warning and
					// skips the focus and redraw below.
					IChannel oChan = CConMan.addToKnownChannels(strChannel);
					oChan.join();
					ClGuiChannel oGChan = new ClGuiChannel(oChan, main_window);
					mhtOpenChannels.Add (strChannel, oGChan);
					
					notebook1.AppendPage (oGChan.getChanWidget(), 
					                      new Label (strChannel));
					
					notebook1.CurrentPage = getTabNumber (strChannel);
					
				} catch (Exception e) {
					ClMsgDias.Warn("Could not join channel:\n" + e,
				                 main_window);
					return;
				}
			}
			
			entry1.HasFocus = true;
			main_window.ShowAll ();
		}

		public void close_channel (Object source, EventArgs args)
		{
			// The default channel has the empty name and cannot be closed.
			if (moActualChannel.Channel.PName == "") {
				ClMsgDias.Info("This is the Default Channel.\nYou don't have to join or leave it.",
				               main_window);
			} else {
				// Tab labels equal the keys in mhtOpenChannels, because every page is appended
				// with its key as the label.
				String label = notebook1.GetTabLabelText (notebook1.GetNthPage (notebook1.CurrentPage));
				
				notebook1.RemovePage (notebook1.CurrentPage);
				mhtOpenChannels.Remove (label);
			}
		}

		/// <summary>
		/// method to handle input on the input box. calls the P2Pc-Net instance method
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		public void text_input (Object source, EventArgs args)
		{
			// A node without a nick may not post.
			if (CConMan.FbOnlyNode) {

				ClMsgDias.Warn("Can't post Message.\nSet yourself a Nick first\n(using Preferences Menu)",
				               main_window);
				return;
			}
			
			// Anonymous sending only happens on the default channel while anonymize is on. Every
			// other case sends under the local nick.
			if (moActualChannel.Channel.PName == "" && mbAnonymize)
			{
				// anonymous channel:
				try {
					CConMan.sendAnonMsg (entry1.Buffer.Text);

				} catch (Exception e) {
					ClMsgDias.Warn("Could not send anonym message:\n" + e,
					               main_window);
				}
		
			}  else {
                try
                {
                    moActualChannel.sendMsg(CConMan.PLocalNickName, entry1.Buffer.Text);
                }
                catch (Exception e)
                {
                    ClMsgDias.Warn("Could not send message:\n" + e,
                                   main_window);
                }
			}
			// Cleared even when sending failed.
			entry1.Buffer.Text = "";
		}

		/// <summary>
		/// Toggle anonymization.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void anonymize_toggle (Object obj, EventArgs e)
		{
			// The flag is flipped rather than read from the checkbox. On the default channel,
			// secrecy follows it.
			mbAnonymize = !mbAnonymize;
			IsSecure = mbAnonymize;
			entry1.HasFocus = true;
		}

		/// <summary>
		/// method to show the preferences dialog
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void show_preferences (Object obj, EventArgs e)
		{
			new ClPreferencesDialog(main_window, CConMan.PLocalNickName, CConMan.PLocalListenPort,
			                        mstrPeersFile, this);
		}

		/// <summary>
		/// method to show the create channel dialog
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void create_channel_dia (Object obj, EventArgs e)
		{
			if (CConMan.FbOnlyNode) {
				ClMsgDias.Warn("Can't create channel.\nSet yourself a Nick first\n(using Preferences Menu)",
				               main_window);
			} else {
				new ClCreateChanDialog (main_window, this);
			}
		}

		/// <summary>
		/// method that will be called by the create channel dialog
		/// </summary>
		/// <param name="strChanName"></param>
		/// <param name="strTopic"></param>
		/// <param name="bIsClosed"></param>
		public void create_channel (String strChanName, String strTopic, bool bIsClosed)
		{
			// A null name does nothing.
			if (strChanName != null) {
				// An existing channel name is rejected without joining it.
				if (CConMan.PKnownChannels.Contains(strChanName)) {
					ClMsgDias.Warn("Channel with that Name exists!", main_window);
				} else {
				IChannel oChan;
				try {
					oChan = CConMan.createChannel (strChanName, bIsClosed);
					oChan.join();
					// Null or empty topics are not set.
					if (strTopic != null && strTopic != "") oChan.PTopic = strTopic;
					ClGuiChannel oGChan = new ClGuiChannel(oChan, main_window);
					mhtOpenChannels.Add (strChanName, oGChan);
					
					notebook1.AppendPage (oGChan.getChanWidget(), 
					                      new Label (strChanName));
					
					notebook1.CurrentPage = getTabNumber (strChanName);
					
				} catch (Exception e) {
					ClMsgDias.Warn("Could not create channel:\n" + e,
					               main_window);
					return;
				}
				// Reached only on success, since the catch returns.
				update_channelcombo(oChan);
				select_channel(strChanName);
				entry1.HasFocus = true;
				main_window.ShowAll ();
				}
			}
		}//Methode create_channel
		
		/// <summary>
		/// method to show the change topic dialog
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void changetopic_dia (Object obj, EventArgs e)
		{
			new ClChangeTopicDialog (main_window, this, 
				moActualChannel.Channel, moActualChannel.Channel.PTopic);
		}

		/// <summary>
		/// method that is called by the change topic dialog
		/// </summary>
		/// <param name="oChannel">A <see cref="IChannel"/></param>
		/// <param name="strNewTopic"></param>
		public void change_topic (IChannel oChannel, String strNewTopic)
		{
			try {
				oChannel.PTopic = strNewTopic;

				String strTooltip = strNewTopic;
				// The topic is read back from the channel. The requested text is used only if the
				// channel returns null. Example: topic "news" on a closed channel gives: Topic:
				// "news", a newline, then Channel is closed.
				if (oChannel.PTopic != null) strTooltip = oChannel.PTopic;
				strTooltip = (strTooltip == "" ? "(Topic not defined)" : "Topic: \"" + strTooltip) 
				             + "\"\nChannel is " + (oChannel.PbClosed ? "closed." : "open."); 
				mTooltips.SetTip (combo_entry1, strTooltip, null);

			} catch (Exception e) {
				ClMsgDias.Warn("Could not send accept message to user:\n" + e,
               	               main_window);
			}
		}

		/// <summary>
		/// method to show the accept user dialog
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void acceptuser_dia (Object obj, EventArgs e)
		{
			// Only closed channels need users accepted.
			if (! moActualChannel.Channel.PbClosed) {
				ClMsgDias.Info("All users may enter this channel:\nit's not closed!",
				               main_window);
			} else {
				new ClAcceptDialog (main_window, this, moActualChannel.Channel.PName);
			}
		}
		
		/// <summary>
		/// method that is called by the accept user dialog
		/// </summary>
		/// <param name="strUser2Acc"></param>
		/// <param name="strClosedChannel"></param>
		public void accept_user (string strUser2Acc, string strClosedChannel)
		{
			// A name missing from either table throws here and is shown as a warning.
			try {
                ((IChannel)CConMan.PKnownChannels[strClosedChannel]).acceptUser(
                                    (IUser) CConMan.PKnownUsers[strUser2Acc]);
			} catch (Exception e) {
				ClMsgDias.Warn("Could not send accept message to user:\n" + e,
               	               main_window);
			}
		}

		/// <summary>
		/// method to show the log window
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void show_logwindow (Object obj, EventArgs e)
		{
			new ClLogDialog (main_window);
		}

		/// <summary>
		/// method wrapper for the real add_node method. Converts a string into an instance of IPAddress
		/// </summary>
		/// <param name="strHost"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public bool add_node (String strHost, int port)
		{
			// A literal address is tried first. Otherwise the first DNS address is used.
			IPAddress hostIP = null;
			bool bRet = true;
			try {
				hostIP = IPAddress.Parse (strHost);
			} catch (Exception) {
				// strHost is very likely a Host-Name; try to resolve it:
				try {
					hostIP = Dns.GetHostByName (strHost).AddressList[0];
				} catch (Exception e) {
					ClMsgDias.Warn("Failed to look up hostname:\n" + e,
	                               main_window);
					// Returns false only when name lookup failed. Exceptions from addToKnownNodes
					// or openLink reach the caller.
					bRet=false;
				}
			}
			if (hostIP != null) {
				// get node:
				CNode oNode = CConMan.addToKnownNodes
								(new IPEndPoint(hostIP, port));
				// open connection:
				oNode.openLink();
			}
            return bRet;
		}
		
		/// <summary>
		/// Creates an node cipherlink.
		/// </summary>
		/// <param name="oNode"></param>
		public void connect_node (INode oNode)
		{
			try {
				oNode.openLink();
			} catch (Exception e) {
				ClMsgDias.Warn("Could not open link:\n" + e,
				               main_window);
			}
		}
		
		/// <summary>
		/// Wrapper for closeLink
		/// </summary>
		/// <param name="oNode"></param>
		public void disconnect_node (INode oNode)
		{
			try {
				oNode.closeLink();
			} catch (Exception e) {
				ClMsgDias.Warn("Could not close link:\n" + e,
				               main_window);
			}
		}
		
		/// <summary>
		/// wrapper for the real remove_node method.
		/// </summary>
		/// <returns></returns>
		public bool remove_node (String strHost, int port)
		{
			IPAddress hostIP = null;
			bool bRet = true;
			try {
				hostIP = IPAddress.Parse (strHost);
			} catch (Exception) {
				// strHost is very likely a Host-Name; try to resolve it:
				try {
					hostIP = Dns.GetHostByName (strHost).AddressList[0];
				} catch (Exception e) {
					ClMsgDias.Warn("Failed to look up hostname:\n" + e,
					               main_window);
					bRet=false;
				}
			}
			// An unknown host is added to the known nodes first, then removed again.
			if (hostIP != null) {
				// get node (find or create):
				CNode oNode = CConMan.addToKnownNodes
								(new IPEndPoint(hostIP, port));
				// close connection and remove node:
				remove_node(oNode);
			}
            return bRet;
		}

		/// <summary>
		/// method to remove a node from the seed list
		/// </summary>
		/// <param name="oNode"></param>
		public void remove_node (INode oNode)
		{
			try {
				oNode.closeLink();
				CConMan.remNode(oNode);
			} catch (Exception e) {
				ClMsgDias.Warn("Failed to remove Peer:\n" + e,
				               main_window);
			}
		}
		
		/// <summary>
		/// method that show's the Help->About dialog
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void show_about (Object obj, EventArgs e)
		{
			new ClAboutDialog (main_window);
		}

		/// <summary>
		/// method given to the event handler
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void connect_peers (Object obj, EventArgs e)
		{
			connect();
		}
	
		/// <summary>
		/// method to be called, when yout have changed the peers.xml file
		/// </summary>
		public void connect ()
		{
			write_status ("Connecting peers ...");
			try {
                // A missing file is handled like a read error: a warning is shown and
                // globalConnect is skipped.
                if (File.Exists(mstrPeersFile))
                    using (FileStream fs = new FileStream(mstrPeersFile, FileMode.Open))
				        CConMan.LoadKnownNodes(fs);
                else 
                    throw new System.Exception();
                CConMan.globalConnect();
			} catch (Exception) {
                ClMsgDias.Warn("Error opening/reading Node File " + mstrPeersFile + "!",
                            main_window);
			}
		}
    
		/// <summary>
		/// methods to be called on File -> Disconnect
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="e"></param>
		public void disconnect_peers (Object obj, EventArgs e)
		{
			write_status ("Disconnecting peers ...");
			CConMan.globalDisConnect();
		}
		
		
		/// <summary>
		/// updates the channel combobox
		/// </summary>
		private void update_channelcombo (IChannel oChan)
		{
			// Rebuilds only when forced by null, on first use, or when the name is not listed.
			// BinarySearch needs the sorted array built below.
			if (oChan == null || mChanCombolist == null
				|| Array.BinarySearch(mChanCombolist, oChan.PName) < 0) {
				// One slot per known channel. The empty name is shown as "Default".
				mChanCombolist = new String[CConMan.PKnownChannels.Count];
				int i = 0;
				foreach (IChannel ichan in CConMan.PKnownChannels.Values)
				{
					if (ichan.PName != "") {
						mChanCombolist[i++] = ichan.PName;
					} else {
						mChanCombolist[i++] = mcostrDefaultChanName;
					}
				}
				// sort channelnames for binary search:
				Array.Sort(mChanCombolist);
				ClComboStrings.Set(combo1, mChanCombolist);
				if (oChan != null) combo_entry1.Text = oChan.PName;
				main_window.ShowAll();
			}
			
		} //update_channelcombo method

		/// <summary>
		/// finds the tab with the given string as label and returns it's position
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private int getTabNumber (String str)
		{
			// Falls back to tab 0 when no label matches; the comparison is case-sensitive.
			int res = 0;
			for (int i = 0; i < notebook1.NPages; i++) {
				if (String.Compare (str, notebook1.GetTabLabelText 
					(notebook1.GetNthPage (i))) == 0) {
					res = i;
					break;
				}
			}
			
			return res;
			
		}

		/// <summary>
		/// tab change event handler
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		private void page_change (Object source, SwitchPageArgs args)
		{
			// get channel name (CurrentPage is still the page left):
			String label = notebook1.GetTabLabelText (notebook1.GetNthPage ((int) args.PageNum));
			
			// Every tab label must be a key in mhtOpenChannels, or the next line fails.
			moActualChannel = (ClGuiChannel) mhtOpenChannels[label];
			
			// Default channel: secure only while anonymizing. Closed channels are secure; open
			// ones are not.
			if (moActualChannel.Channel.PName == "") IsSecure = mbAnonymize;
			else if (moActualChannel.Channel.PbClosed) IsSecure = true; else IsSecure = false;
			
			String strTooltip = "";
			if (moActualChannel.Channel.PTopic != null) strTooltip = moActualChannel.Channel.PTopic;
			strTooltip = (strTooltip == "" ? "(Topic not defined)" : "Topic: \"" + strTooltip) 
			             + "\"\nChannel is " + (moActualChannel.Channel.PbClosed ? "closed." : "open."); 
			
			// The anonymize checkbox can be used only on the default tab, and shows the stored
			// flag there.
			if (label == mcostrDefaultChanName) {
				anonymize_checkbutton.Active = mbAnonymize;
				anonymize_checkbutton.Sensitive = true;
			} else {
				anonymize_checkbutton.Sensitive = false;
			}
			
			combo_entry1.Text = label;
			mTooltips.SetTip (combo_entry1, strTooltip, null);
			entry1.HasFocus = true;
		}


		/// <summary>
		/// acknowledgeness through status widget
		/// </summary>
		/// <param name="str"></param>
		private void write_status (String str)
		{
			// Pops the previous message under its context id first, so each status replaces the
			// last instead of stacking.
			statusbar1.Pop (mnStatusMsgContextID);
			statusbar1.Push (mnStatusMsgContextID = statusbar1.GetContextId (str), str);
		}

		/// <summary>
		/// allows EventHandler to use GUI, true while in Enter function
		/// </summary>
		[ThreadStatic] public static bool mbGdkLockThread = false;
	}//Klasse P2Pc_GUI
	
	
}//Namespace P2Pc[Gui]
