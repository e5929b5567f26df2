using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Gtk;
using P2Pc.net;
using P2Pc.util;
using P2Pc.Tests;
using Xunit;

namespace P2Pc.GUI.Tests
{
	/// <summary>the GUI and a peer P2Pc-Node, one of each for all tests</summary>
	public class GuiFixture : IDisposable
	{
		public readonly P2Pc_GUI Gui;
		public Node Peer;

		public GuiFixture()
		{
			string dir = Certs.NewFolder();
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "p2pc.glade"), Path.Combine(dir, "p2pc.glade"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "home/.config"));
			Environment.CurrentDirectory = dir;
			CConMan.PLocalListenPort = Certs.FreePort();
			Gdk.Threads.Init();
			Application.Init();
			Gui = new P2Pc_GUI();
			GuiTests.Pump(300);
		}

		public void Dispose()
		{
			if (Peer != null) Peer.Dispose();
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

		public static void Pump(int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			do {
				while (Application.EventsPending())
					Application.RunIteration(false);
				Thread.Sleep(20);
			} while (DateTime.Now < end);
		}

		/// <summary>the widget named so (its glade id) in the visible toplevel of that name</summary>
		static Widget Find(string window, string name)
		{
			foreach (Gtk.Window w in Gtk.Window.ListToplevels())
				if (w.Visible && w.Name == window) {
					Widget found = Find(w, name);
					if (found != null) return found;
				}
			return null;
		}

		static Widget Find(Widget w, string name)
		{
			if (w.Name == name) return w;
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
			((MenuItem)Find("main_window", handler + "_item")).Activate();
			Pump(300);
		}

		static void Click(string window, string button)
		{
			Assert.True(Find(window, button) != null, button + " not in a visible " + window);
			((Button)Find(window, button)).Click();
			Pump(300);
		}

		static void Type(string window, string entry, string text)
		{
			((Entry)Find(window, entry)).Text = text;
		}

		/// <summary>runs act, answering the modal message dialog it opens; returns that dialog's text</summary>
		static string Answer(System.Action act)
		{
			string text = null;
			uint id = GLib.Timeout.Add(100, () => {
				foreach (Gtk.Window w in Gtk.Window.ListToplevels())
					if (w is MessageDialog && w.Visible) {
						text = ((MessageDialog)w).Text;
						((MessageDialog)w).Respond(ResponseType.Ok);
						return false;
					}
				return true;
			});
			act();
			Pump(200);
			if (text == null) GLib.Source.Remove(id);
			return text;
		}

		Notebook Tabs
		{
			get { return FindType<Notebook>(Find("main_window", "vbox2")); }
		}

		string CurrentTab
		{
			get { return Tabs.GetTabLabelText(Tabs.GetNthPage(Tabs.CurrentPage)); }
		}

		string TabText
		{
			get { return FindType<TextView>(Tabs.GetNthPage(Tabs.CurrentPage)).Buffer.Text; }
		}

		/// <summary>the local nick set through the preferences, and the peer node linked through the add node dialog</summary>
		Node Linked()
		{
			if (CConMan.PLocalNickName == null) {
				Menu("show_preferences");
				Type("preferences_dialog", "nick_entry", "alice@mail.example");
				Click("preferences_dialog", "close_preferences_button");
				Assert.False(CConMan.FbOnlyNode);
			}
			if (F.Peer == null)
				F.Peer = new Node("bob@mail.example");
			CNode n = CConMan.PKnownNodes["127.0.0.1:" + F.Peer.Port] as CNode;
			if (n == null || !n.PbLinked) {
				Menu("show_preferences");
				Click("preferences_dialog", "add_peer_button");
				Type("addnode_dialog", "host_entry", "127.0.0.1");
				Type("addnode_dialog", "port_entry", F.Peer.Port.ToString());
				Click("addnode_dialog", "add_node_button");
				F.Peer.Expect("Got connection");
				Pump(1500);
				Click("preferences_dialog", "close_preferences_button");
			}
			return F.Peer;
		}

		static string Run(string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "P2Pc-GUI.exe") + "\" " + args);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			Process p = Process.Start(psi);
			string o = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return o;
		}

		[Fact]
		public void StartPrintsVersionUsageAndShowsDefaultTab()
		{
			Assert.Contains("P2Pc-GUI v0.1", Run("--version"));
			Assert.Contains("Usage: mono P2Pc-GUI.exe", Run("-x"));
			Assert.True(Find("main_window", "vbox2").Visible);
			Assert.Equal("Default", Tabs.GetTabLabelText(Tabs.GetNthPage(0)));
		}
	}
}
