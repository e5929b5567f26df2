/*
 * Drives the desktop chat GUI end to end. A shared fixture starts the GUI on its own background
 * thread with a GTK main loop and a repeating timeout that answers and records every visible
 * message dialog. Each test queues widget actions onto that loop through OnGui and finds widgets
 * by their glade names; Menu, Click and Type wrap OnGui in Act, which also fails on any dialog not
 * expected through Answer. The static CConMan state, the fixture's peer node process and the
 * recorded dialog list are shared by all tests, and Linked sets up the nick and the peer link
 * lazily.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Gtk;
using P2Pc.net;
using P2Pc.util;
using P2Pc.Tests;
using Xunit;

namespace P2Pc.GUI.Tests
{
	/// <summary>the GUI on a main thread of its own, as P2Pc_GUI.Main runs it, and a peer P2Pc-Node</summary>
	public class GuiFixture : IDisposable
	{
		/// <summary>
		/// Built on the GUI thread inside the constructor, and read only after ready is set.
		/// </summary>
		public P2Pc_GUI Gui;
		/// <summary>
		/// Created on first use by GuiTests.Linked, shared by every later test, and stopped in
		/// Dispose.
		/// </summary>
		public Node Peer;

		public GuiFixture()
		{
			// A fresh folder with the user certificates becomes the working directory. The glade
			// file is copied there so that a relative path to it resolves after the switch below.
			string dir = Certs.NewFolder();
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "p2pc.glade"), Path.Combine(dir, "p2pc.glade"));
			// Settings the GUI writes under the XDG config folder land inside that folder rather
			// than the real home.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "home/.config"));
			Environment.CurrentDirectory = dir;
			// Chosen before the GUI is built, so that it listens on a port no other test process
			// uses.
			CConMan.PLocalListenPort = Certs.FreePort();
			ManualResetEvent ready = new ManualResetEvent(false);
			Thread main = new Thread(() => {
				// The thread takes the name the GUI gives its main thread, then does the Gdk
				// thread setup in order: Threads.Init before Application.Init, and the Gdk lock
				// entered before the loop runs.
				Thread.CurrentThread.Name = P2Pc_GUI.mstrMainThreadName;
				Gdk.Threads.Init();
				Application.Init();
				Gdk.Threads.Enter();
				Gui = new P2Pc_GUI();
				// Every 100 ms AnswerDialogs closes visible message dialogs, so a modal dialog
				// opened by a handler never blocks a test.
				GLib.Timeout.Add(100, GuiTests.AnswerDialogs);
				ready.Set();
				// Application.Run returns when the GUI quits, as the quit menu makes it do in one
				// test; running it again keeps the fixture usable for later tests.
				while (true)
					Application.Run();
			});
			// Background, so the endless loop does not keep the process alive.
			main.IsBackground = true;
			main.Start();
			// Waits until Gui is assigned; the extra 300 ms gives the loop time to start.
			ready.WaitOne();
			Thread.Sleep(300);
		}

		public void Dispose()
		{
			// The peer is stopped first, then the GUI's handler is detached. The one-second pause
			// lets events already in flight finish before CConMan.Destroy tears the library down.
			if (Peer != null) Peer.Dispose();
			// the GUI's main loop ends with the test run: no handler may wait for its lock then
			CConMan.EvNetInfoChanged -= Gui.netinfo_changed;
			Thread.Sleep(1000);
			CConMan.Destroy();
		}
	}

	/// <summary>the jobs of P2Pc-GUI, driven through its widgets as a user would</summary>
	public class GuiTests : IClassFixture<GuiFixture>
	{
		readonly GuiFixture F;

		public GuiTests(GuiFixture f)
		{
			F = f;
		}

		/// <summary>the texts of the modal message dialogs answered</summary>
		static readonly ArrayList Dialogs = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// True while Answer runs, telling Act not to fail on the dialogs it records.
		/// </summary>
		static bool Answering;

		/// <summary>
		/// Runs on the GUI thread from the timeout, including inside a dialog's nested loop. Each
		/// visible MessageDialog has its text recorded and is answered Ok; returning true keeps the
		/// timeout alive.
		/// </summary>
		public static bool AnswerDialogs()
		{
			foreach (Gtk.Window w in Gtk.Window.ListToplevels())
				if (w is MessageDialog && w.Visible) {
					Dialogs.Add(((MessageDialog)w).Text);
					((MessageDialog)w).Respond(ResponseType.Ok);
				}
			return true;
		}

		/// <summary>runs f in the GUI's main loop and waits for it</summary>
		static T OnGui<T>(Func<T> f)
		{
			// Application.Invoke runs the delegate on the GUI thread, and the test thread blocks
			// on done for at most 60 seconds.
			T ret = default(T);
			Exception ex = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Application.Invoke(delegate {
				// Dialogs are counted before f runs, so the lock is released below only when f
				// opened a dialog that AnswerDialogs answered.
				int dialogs = Dialogs.Count;
				try {
					ret = f();
				} catch (Exception e) {
					ex = e;
				}
				// a dialog's own loop leaves the Gdk lock taken, as the main loop's input handlers hold it
				if (Dialogs.Count > dialogs) Gdk.Threads.Leave();
				done.Set();
			});
			Assert.True(done.WaitOne(60000), "the GUI does not answer");
			// An exception from f is rethrown on the test thread, wrapped so that its GUI-side
			// stack stays as the inner exception.
			if (ex != null) throw new Exception("in the GUI", ex);
			return ret;
		}

		static void Act(System.Action act)
		{
			// After the action, 300 ms lets queued handlers and network replies run. Outside
			// Answer, any recorded dialog fails the test and its texts are listed.
			OnGui(() => { act(); return 0; });
			Thread.Sleep(300);
			if (!Answering)
				Assert.True(Dialogs.Count == 0, "unexpected dialog: " + string.Join("\n", (string[])Dialogs.ToArray(typeof(string))));
		}

		/// <summary>runs act; returns the text of the modal message dialog it opened</summary>
		static string Answer(System.Action act)
		{
			// Clearing before and after keeps only the dialogs act opened in the result and leaves
			// none for the next Act. Answering is reset even when act fails, and two dialogs come
			// back joined by a newline.
			Dialogs.Clear();
			Answering = true;
			try {
				act();
			} finally {
				Answering = false;
			}
			string text = string.Join("\n", (string[])Dialogs.ToArray(typeof(string)));
			Dialogs.Clear();
			return text;
		}

		/// <summary>the widget named so (its glade id) in the visible toplevel of that name</summary>
		static Widget Find(string window, string name)
		{
			// Must run on the GUI thread. Several visible toplevels may share a name, and the
			// first that holds the widget wins; when none does the assertion fails, so the return
			// null is never reached.
			foreach (Gtk.Window w in Gtk.Window.ListToplevels())
				if (w.Visible && w.Name == window) {
					Widget found = Find(w, name);
					if (found != null) return found;
				}
			Assert.True(false, name + " not in a visible " + window);
			return null;
		}

		static Widget Find(Widget w, string name)
		{
			if (w.Name == name) return w;
			// A menu item's submenu is not among its container children, so it is searched
			// explicitly; AllChildren also covers internal children.
			if (w is MenuItem && ((MenuItem)w).Submenu != null) return Find(((MenuItem)w).Submenu, name);
			if (w is Container)
				foreach (Widget c in ((Container)w).AllChildren) {
					Widget found = Find(c, name);
					if (found != null) return found;
				}
			return null;
		}

		static T FindType<T>(Widget w) where T : Widget
		{
			// Searches depth-first and returns the first widget of type T, or null; submenus are
			// not searched here.
			if (w is T) return (T)w;
			if (w is Container)
				foreach (Widget c in ((Container)w).AllChildren) {
					T found = FindType<T>(c);
					if (found != null) return found;
				}
			return null;
		}

		static void Menu(string handler)
		{
			// Menu items are named after their handler, so show_preferences is found as
			// show_preferences_item in main_window.
			Act(() => ((MenuItem)Find("main_window", handler + "_item")).Activate());
		}

		static void Click(string window, string button)
		{
			Act(() => ((Button)Find(window, button)).Click());
		}

		static void Type(string window, string entry, string text)
		{
			Act(() => ((Entry)Find(window, entry)).Text = text);
		}

		static string Text(string window, string widget)
		{
			// Works for labels, entries and buttons; any other widget type fails the cast inside
			// the GUI and OnGui rethrows the error.
			return OnGui(() => { Widget w = Find(window, widget); return w is Label ? ((Label)w).Text : w is Entry ? ((Entry)w).Text : ((Button)w).Label; });
		}

		static Notebook Tabs
		{
			// The first notebook under vbox2, which holds the channel tabs.
			get { return FindType<Notebook>(Find("main_window", "vbox2")); }
		}

		static string CurrentTab
		{
			get { return OnGui(() => Tabs.GetTabLabelText(Tabs.CurrentPageWidget)); }
		}

		static string TabText
		{
			get { return OnGui(() => FindType<TextView>(Tabs.CurrentPageWidget).Buffer.Text); }
		}

		/// <summary>selects the channel's tab through the combo</summary>
		static void Select(string channel)
		{
			// Emptying the entry first makes the second assignment a real text change even when
			// the entry already shows that channel, so the GUI switches the tab; the assertion
			// checks that it did.
			Type("main_window", "combo_entry1", "");
			Type("main_window", "combo_entry1", channel);
			Assert.Equal(channel, CurrentTab);
		}

		/// <summary>writes a peers file that lists the one node at address</summary>
		static void WritePeers(string file, string address)
		{
			// The Address is host:port, the same form CConMan.PKnownNodes uses as its key.
			File.WriteAllText(file, "<peers-info xmlns=\"http://www.peers.example/peers-info\"><peer><Address>" + address + "</Address><Metric>5</Metric></peer></peers-info>");
		}

		/// <summary>the local nick set through the preferences, and the peer node linked through the add node dialog</summary>
		Node Linked()
		{
			// Sets the nick only once per fixture; afterwards PLocalNickName is non-null and this
			// step is skipped. FbOnlyNode being false confirms the nick was accepted.
			if (CConMan.PLocalNickName == null) {
				Menu("show_preferences");
				Type("preferences_dialog", "nick_entry", "alice@mail.example");
				Click("preferences_dialog", "close_preferences_button");
				Assert.False(CConMan.FbOnlyNode);
			}
			if (F.Peer == null)
				F.Peer = new Node("bob@mail.example");
			// Links again through the add node dialog whenever the peer is unknown or unlinked,
			// because other tests disconnect or remove it. The 1.5 s after the peer sees the
			// connection lets the link finish before the dialog closes.
			CNode n = CConMan.PKnownNodes["127.0.0.1:" + F.Peer.Port] as CNode;
			if (n == null || !n.PbLinked) {
				Menu("show_preferences");
				Click("preferences_dialog", "add_peer_button");
				Type("addnode_dialog", "host_entry", "127.0.0.1");
				Type("addnode_dialog", "port_entry", F.Peer.Port.ToString());
				Click("addnode_dialog", "add_node_button");
				F.Peer.Expect("Got connection");
				Thread.Sleep(1500);
				Click("preferences_dialog", "close_preferences_button");
			}
			return F.Peer;
		}

		[Fact]
		public void StartPrintsVersionUsageAndShowsDefaultTab()
		{
			// The GUI executable runs as a separate process for the command line checks; it
			// rejects -x and prints its usage text.
			Assert.Contains("P2Pc-GUI v0.1", Node.Run("P2Pc-GUI.exe", "--version"));
			Assert.Contains("Usage: mono P2Pc-GUI.exe", Node.Run("P2Pc-GUI.exe", "-x"));
			Assert.Equal("Default", OnGui(() => Tabs.GetTabLabelText(Tabs.GetNthPage(0))));
		}

		[Fact]
		public void PreferencesSetNickAndPort()
		{
			Menu("show_preferences");
			Type("preferences_dialog", "nick_entry", "nobody@mail.example");
			Assert.Contains("Key or cert file not present", Answer(() => Click("preferences_dialog", "close_preferences_button")));
			Linked();
			Assert.Equal("alice@mail.example", CConMan.PLocalNickName);
			int port = Certs.FreePort();
			Menu("show_preferences");
			Assert.Equal("alice@mail.example", Text("preferences_dialog", "nick_entry"));
			Type("preferences_dialog", "port_entry", port.ToString());
			Click("preferences_dialog", "close_preferences_button");
			Assert.Equal(port, CConMan.PLocalListenPort);
			// A node that opens the new port proves the GUI listens there.
			using (Node other = new Node(null)) {
				other.Say("open 127.0.0.1:" + port);
				other.Expect("connected!");
			}
		}

		[Fact]
		public void PreferencesPeersAddInfoConnectRemove()
		{
			Node peer = Linked();
			string name = "127.0.0.1:" + peer.Port;
			Menu("show_preferences");
			// a double click on the peer's row
			System.Action activate = () => {
				TreeView peers = (TreeView)Find("preferences_dialog", "peers_treeview");
				TreeIter it;
				Assert.True(peers.Model.GetIterFirst(out it));
				while ((string)peers.Model.GetValue(it, 0) != name)
					Assert.True(peers.Model.IterNext(ref it));
				peers.Selection.SelectIter(it);
				peers.ActivateRow(peers.Model.GetPath(it), peers.Columns[0]);
			};
			Act(activate);
			Assert.Equal(peer.Port.ToString(), Text("nodeinfo_dialog", "portlabel"));
			// The connect button's label follows the link state: Disconnect while linked, Connect
			// after.
			Assert.Equal("Disconnect", Text("nodeinfo_dialog", "connectbutton"));
			Click("nodeinfo_dialog", "connectbutton");
			Assert.False(((CNode)CConMan.PKnownNodes[name]).PbLinked);

			Act(activate);
			Assert.Equal("Connect", Text("nodeinfo_dialog", "connectbutton"));
			Click("nodeinfo_dialog", "connectbutton");
			peer.Expect("Got connection");
			Thread.Sleep(1000);
			Assert.True(((CNode)CConMan.PKnownNodes[name]).PbLinked);

			Act(activate);
			Click("nodeinfo_dialog", "remove_node_button");
			Assert.False(CConMan.PKnownNodes.Contains(name));
			// the peers list shown no longer has it
			Assert.DoesNotContain(name, OnGui(() => {
				TreeModel peers = ((TreeView)Find("preferences_dialog", "peers_treeview")).Model;
				string shown = "";
				TreeIter it;
				for (bool more = peers.GetIterFirst(out it); more; more = peers.IterNext(ref it))
					shown += peers.GetValue(it, 0) + "\n";
				return shown;
			}));
			Click("preferences_dialog", "close_preferences_button");
		}

		[Fact]
		public void PeersFileSetReadConnectDisconnectAndSavedOnQuit()
		{
			Linked();
			using (Node other = new Node(null)) {
				string name = "127.0.0.1:" + other.Port;
				WritePeers("seeds.xml", name);
				// Unlinks every non-local node, so the link to other below can only come from
				// reading seeds.xml.
				Menu("disconnect_peers");
				Thread.Sleep(1500);
				foreach (CNode n in CConMan.PKnownNodes.Values)
					Assert.False(n.PbLinked && !n.FbLocal);
				Menu("show_preferences");
				Type("preferences_dialog", "peerfile_entry", "seeds.xml");
				Click("preferences_dialog", "set_peerfile_button");
				Click("preferences_dialog", "read_peers_button");
				Assert.True(CConMan.PKnownNodes.Contains(name));
				other.Expect("Got connection");
				Click("preferences_dialog", "close_preferences_button");

				Menu("disconnect_peers");
				Thread.Sleep(1500);
				Assert.False(((CNode)CConMan.PKnownNodes[name]).PbLinked);

				// Removing the node makes connect_peers find it again from the peer file set
				// above.
				CConMan.remNode((INode)CConMan.PKnownNodes[name]);
				Menu("connect_peers");
				other.Expect("Got connection");
				Thread.Sleep(1000);
				Assert.True(((CNode)CConMan.PKnownNodes[name]).PbLinked);

				Select("Default");
				// Six lines are sent; the peer seeing the last one proves that the text reaches it
				// over the link.
				for (int i = 0; i < 6; i++) {
					Act(() => ((TextView)Find("main_window", "entry1")).Buffer.Text = "over the link " + i);
					Click("main_window", "send_button");
				}
				other.Expect("over the link 5");
				using (Node third = new Node(null)) {
					// connect_peers rereads the file on each call, so the rewritten file links the
					// third node.
					WritePeers("seeds.xml", "127.0.0.1:" + third.Port);
					Menu("connect_peers");
					third.Expect("Got connection");
				}

				// The file is deleted before quitting to show that quitting writes the known nodes
				// back to it; the fixture's loop restarts after the quit.
				File.Delete("seeds.xml");
				Menu("quit");
				Assert.Contains("<Address>" + name + "</Address>", File.ReadAllText("seeds.xml"));
			}
		}

		[Fact]
		public void DisconnectWhileThreadsWaitForTheGuiThenConnectAgain()
		{
			Node peer = Linked();
			WritePeers("again.xml", "127.0.0.1:" + peer.Port);
			// connect_peers later reads again.xml, which lists the peer.
			F.Gui.setNodesFile("again.xml");
			Menu("show_logwindow");
			// Level 5 keeps the log window's handler busy with many lines while the Gdk lock is
			// held below.
			Logger.PLevel = 5;
			try {
				OnGui(() => {
					// the Gdk lock held as during a click's handler: threads wait for it in the log window's handler,
					// the link's own thread on a line it reads, and a thread flooding a text on a line it sends
					Gdk.Threads.Enter();
					try {
						new Thread(() => ((IChannel)CConMan.PKnownChannels[""]).sendMessage("sent while the GUI is busy")) { IsBackground = true }.Start();
						peer.Say("msg while the GUI is busy");
						Thread.Sleep(1500);
						((MenuItem)Find("main_window", "disconnect_peers_item")).Activate();
					} finally {
						Gdk.Threads.Leave();
					}
					return 0;
				});
			} finally {
				// the log window's handler off first: it would wait for a GUI that no longer answers
				Logger.PLogger = null;
				Logger.PLevel = 1;
				Click("log_dialog", "close_logdialog_button");
			}
			// The peer sees its link closed by the disconnect issued while the lock was held.
			peer.Expect("closed!");
			// the flooding thread's send fails on the closed link, and the library links the lost nodes again
			Thread.Sleep(1500);
			Menu("connect_peers");
			Thread.Sleep(1000);
			peer.Say("msg linked again");
			Thread.Sleep(1500);
			Select("Default");
			// A line the peer sends after reconnecting shows up in the Default tab.
			Assert.Contains("linked again", TabText);
		}

		[Fact]
		public void ChannelsCreateJoinSelectCloseAndAlreadyMember()
		{
			Linked();
			Menu("create_channel_dia");
			Type("createchannel_dialog", "name_entry", "made");
			Type("createchannel_dialog", "topic_entry", "a topic");
			Click("createchannel_dialog", "create_channel_button");
			Assert.Equal("made", CurrentTab);
			Assert.Equal("a topic", ((IChannel)CConMan.PKnownChannels["made"]).PTopic);

			Type("main_window", "combo_entry1", "joined");
			// Joining a channel not yet known creates its tab and makes the local user a member.
			Click("main_window", "join_button");
			Assert.Equal("joined", CurrentTab);
			Assert.True(((IChannel)CConMan.PKnownChannels["joined"]).PbLocalUserMember);

			Select("made");

			Type("main_window", "combo_entry1", "joined");
			// Joining a channel already joined is answered with a dialog instead of a new tab.
			Assert.Contains("alreadey Member in Channel joined", Answer(() => Click("main_window", "join_button")));

			int pages = OnGui(() => Tabs.NPages);
			Menu("close_channel");
			// Closing a channel removes exactly one tab.
			Assert.Equal(pages - 1, OnGui(() => Tabs.NPages));
		}

		[Fact]
		public void TextOnTabReachesPeerAndPeerShowsOnTab()
		{
			Node peer = Linked();
			// The peer creates talk, and the 1 s pause lets the channel reach the GUI before it
			// joins.
			peer.Say("create talk");
			Thread.Sleep(1000);
			Type("main_window", "combo_entry1", "talk");
			Click("main_window", "join_button");
			peer.Expect("(talk:alice@mail.example) UserJoined");
			Select("talk");
			Act(() => ((TextView)Find("main_window", "entry1")).Buffer.Text = "hello bob");
			Click("main_window", "send_button");
			Assert.Contains("hello bob", TabText);
			peer.Expect("(talk:alice@mail.example) hello bob");
			peer.Say("msgto talk hello alice");
			Thread.Sleep(1500);
			Select("talk");
			Assert.Contains("[bob] ", TabText);
			Assert.Contains("hello alice", TabText);
			// The tab's member list shows two rows, the local user and bob.
			Assert.Equal(2, OnGui(() => FindType<TreeView>(Tabs.CurrentPageWidget).Model.IterNChildren()));

			// a member whose nick is no mail address: the tab fails to write him, and goes on
			using (Node dave = new Node("dave")) {
				// dave links directly to the GUI's listen port.
				dave.Say("open 127.0.0.1:" + CConMan.PLocalListenPort);
				Thread.Sleep(1500);
				dave.Say("join talk");
				Thread.Sleep(1500);
				peer.Say("msgto talk still here");
				Thread.Sleep(1500);
				Select("talk");
				Assert.Contains("still here", TabText);
			}
		}

		[Fact]
		public void AnonymizedTextGoesOutAnonymous()
		{
			Node peer = Linked();
			Select("Default");
			// The checkbox is clicked again at the end because its state carries into later tests.
			Click("main_window", "anonymize_checkbutton");
			Act(() => ((TextView)Find("main_window", "entry1")).Buffer.Text = "psst");
			Click("main_window", "send_button");
			peer.Expect("(:anon) psst");
			Click("main_window", "anonymize_checkbutton");
		}

		[Fact]
		public void AcceptUserAndTopic()
		{
			Node peer = Linked();
			Menu("create_channel_dia");
			Type("createchannel_dialog", "name_entry", "club");
			// The check button makes the channel closed, so the peer's join must be accepted.
			Click("createchannel_dialog", "checkbutton");
			Click("createchannel_dialog", "create_channel_button");
			Assert.True(((IChannel)CConMan.PKnownChannels["club"]).PbClosed);
			Thread.Sleep(1000);
			peer.Say("join club");
			Thread.Sleep(1500);
			Assert.Contains("[User wants to join this channel.]", TabText);
			Menu("acceptuser_dia");
			Assert.Equal("club", Text("accept_dialog", "cchanlabel"));
			Type("accept_dialog", "acccomboentry", "bob@mail.example");
			Click("accept_dialog", "accept_ok_button");
			peer.Expect("(club:bob@mail.example) UserJoined");
			Thread.Sleep(1500);
			peer.Say("msgto club in the club");
			Thread.Sleep(1500);
			Assert.Contains("in the club", TabText);

			Menu("changetopic_dia");
			Assert.Equal("club", Text("changetopic_dialog", "channamelabel"));
			Type("changetopic_dialog", "topicentry", "members only");
			Click("changetopic_dialog", "changetopic_ok_button");
			peer.Expect("(club:alice@mail.example) Set topic to: members only");

			Select("Default");
			// Default is not closed, so accepting a user there only opens a dialog.
			Assert.Contains("All users may enter this channel", Answer(() => Menu("acceptuser_dia")));
		}

		[Fact]
		public void LogWindowAndAbout()
		{
			Menu("show_logwindow");
			// The spin button sets Logger.PLevel; a line at level 2 then appears in the log view,
			// and the level is set back to 1 afterwards.
			Act(() => ((SpinButton)Find("log_dialog", "spinbutton1")).Value = 3);
			Assert.Equal(3, Logger.PLevel);
			Logger.Log("Test", 2, "a line for the log window");
			Assert.Contains("a line for the log window", OnGui(() => ((TextView)Find("log_dialog", "logtextview")).Buffer.Text));
			Act(() => ((SpinButton)Find("log_dialog", "spinbutton1")).Value = 1);
			Click("log_dialog", "close_logdialog_button");
			// the closed window's handler would take the Gdk lock for every later line, on every thread
			Logger.PLogger = null;

			Menu("show_about");
			// The about image is checked by its pixel width.
			Assert.Equal(240, OnGui(() => FindType<Gtk.Image>(Find("about_dialog", "vboxAbout")).Pixbuf.Width));
			Click("about_dialog", "close_about_button");
		}

		[Fact]
		public void WithoutNickPostingAndCreatingAsksForOne()
		{
			bool was = CConMan.FbOnlyNode;
			// Setting FbOnlyNode true acts as having no nick. It is restored in finally because
			// CConMan is shared with the other tests.
			CConMan.FbOnlyNode = true;
			try {
				Assert.Contains("Set yourself a Nick first", Answer(() => Click("main_window", "send_button")));
				Assert.Contains("Set yourself a Nick first", Answer(() => Menu("create_channel_dia")));
			} finally {
				CConMan.FbOnlyNode = was;
			}
		}
	}
}
