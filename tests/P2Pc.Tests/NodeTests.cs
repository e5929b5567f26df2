/*
 * Each test starts P2Pc-Node processes through the Node helper, types console commands with Say
 * and waits for lines of their output with Expect or ExpectStat. Most tests join two nodes on
 * loopback with Link before checking anything. Each Node sits in a using block, so it is disposed
 * when its test ends, even after a failed assertion.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace P2Pc.Tests
{
	/// <summary>the jobs of P2Pc-Node between two nodes on loopback</summary>
	public class NodeTests
	{
		[Fact]
		public void StartPrintsHelpVersionAndListens()
		{
			// Both -h and --help must print the usage text; -V prints the version line instead.
			Assert.Contains("Usage: mono P2Pc-Node.exe", Node.Run("P2Pc-Node.exe", "-h"));
			Assert.Contains("Usage: mono P2Pc-Node.exe", Node.Run("P2Pc-Node.exe", "--help"));
			Assert.Contains("P2Pc-Node v0.2", Node.Run("P2Pc-Node.exe", "-V"));
			// A node built with a null nick still listens, and its startup output names the port
			// it took.
			using (Node a = new Node(null))
				Assert.Contains("Listening on port " + a.Port, a.Output);
		}

		[Fact]
		public void HelpAndUnknownCommandListCommands()
		{
			using (Node a = new Node(null)) {
				// The empty string counts as a command too: it, help and h all print the command
				// list followed by the nick state, which is unset here.
				foreach (string cmd in new string[] { "help", "h", "" }) {
					a.Say(cmd);
					a.Expect("Understood commands are:");
					a.Expect("Nick is not set");
				}
				// An unknown word is echoed back in quotes, followed by the same command list.
				a.Say("frobnicate");
				a.Expect("Cannot understand/execute Command: \"frobnicate\"");
				a.Expect("Understood commands are:");
			}
		}

		[Fact]
		public void OpenStatAndCloseLink()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				a.Link(b);
				a.Say("s");
				a.Expect("Node{127.0.0.1:" + b.Port + ",lnk=True");
				a.Expect("Channels:");
				a.Expect("User{alice@mail.example,crt=True,,hps=0}");
				// b's text to the omnipresent channel, shown with an empty channel name, is how a
				// learns about b's user.
				b.Say("msg route");
				a.Expect("(:bob@mail.example) route");
				a.Say("s");
				a.Expect("User{bob@mail.example,");
				// b's user is reached through b's address one hop away, hence hps=1.
				a.Expect("127.0.0.1:" + b.Port + ",hps=1}");
				// close takes the peer address in the form stat prints; the entry stays listed
				// afterwards, only with lnk=False.
				a.Say("close 127.0.0.1:" + b.Port);
				a.Say("s");
				a.Expect("Node{127.0.0.1:" + b.Port + ",lnk=False");
				// linked again, a node known for a while routes to its peer at the hello, the hello sent just before it
				a.Link(b);
				b.ExpectStat("User{alice@mail.example,", 3);
			}
		}

		[Fact]
		public void LinkIsLostWhenPeerClosesMidMessageOrAnnouncesTooMuch()
		{
			using (Node a = new Node(null)) {
				// Three ways a peer can fail: a size with no line end, a size of 100 followed by
				// fewer bytes, and a size near two billion that the node must not wait to fill.
				foreach (string sent in new string[] { "12", "100\r\n<chatmessage", "2000000000\r\n" }) {
					using (TcpClient c = new TcpClient("127.0.0.1", a.Port)) {
						a.Expect("Got connection");
						c.GetStream().Write(Encoding.ASCII.GetBytes(sent), 0, sent.Length);
						Thread.Sleep(500);
						// closed in the size or in the body; an oversized message is refused while the peer waits
						if (!sent.StartsWith("2000000000")) c.Client.Shutdown(SocketShutdown.Send);
						// The node lists each peer under the client's own endpoint, so this check
						// targets this one connection.
						a.ExpectStat("Node{" + c.Client.LocalEndPoint + ",lnk=False", 15);
					}
				}
				// links closed as soon as they are made: the node goes on listening
				for (int i = 0; i < 300; i++)
					using (TcpClient c = new TcpClient("127.0.0.1", a.Port))
						c.Client.Shutdown(SocketShutdown.Send);
				a.ExpectStat("Node{0.0.0.0:" + a.Port + ",lnk=True", 15);
			}
		}

		[Fact]
		public void NickLoadsMissingAndResets()
		{
			using (Node a = new Node(null)) {
				// A nick needs its key or cert file in the node's current directory; without them
				// it is refused.
				a.Say("nick nobody@mail.example");
				a.Expect("key or cert file not present in current dir");
				a.Say("nick alice@mail.example");
				a.Say("h");
				a.Expect("Nick is set to alice@mail.example");
				// An empty name after nick clears the nick again.
				a.Say("nick ");
				a.Say("h");
				a.Expect("Nick is not set");
				// Creating a channel needs a nick, so here it is refused as not understood.
				a.Say("create nochan");
				a.Expect("Cannot understand/execute Command: \"create nochan\"");
			}
		}

		[Fact]
		public void ChannelCreateJoinTalkTopicLeave()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				a.Link(b);
				a.Say("create chat");
				Thread.Sleep(500);
				b.Say("join chat");
				a.Expect("(chat:bob@mail.example) UserJoined");
				a.Say("msgto chat hello bob");
				b.Expect("(chat:alice@mail.example) hello bob");
				b.Say("msgto chat hello alice");
				a.Expect("(chat:bob@mail.example) hello alice");
				a.Say("top chat the topic");
				a.Expect("Set topic to: the topic");
				b.Expect("(chat:alice@mail.example) Set topic to: the topic");
				b.Say("leave chat");
				a.Expect("(chat:bob@mail.example) UserLeft");
			}
		}

		[Fact]
		public void MsgReachesOmnipresentChannel()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				a.Link(b);
				a.Say("msg hello everybody");
				b.Expect("(:alice@mail.example) hello everybody");
			}
		}

		[Fact]
		public void SaveAndLoadKnownNodes()
		{
			using (Node a = new Node(null))
			using (Node b = new Node(null))
			using (Node c = new Node(null)) {
				a.Link(b);
				// save with no name writes KnownNodes.xml in the node's directory; with a name it
				// writes that file.
				a.Say("save");
				a.Say("save nodes.xml");
				Assert.Contains("<Address>127.0.0.1:" + b.Port + "</Address>", File.ReadAllText(Path.Combine(a.Dir, "KnownNodes.xml")));
				// c never linked to b, so after loading b's address it lists b with lnk=False.
				File.Copy(Path.Combine(a.Dir, "nodes.xml"), Path.Combine(c.Dir, "nodes.xml"));
				c.Say("load nodes.xml");
				c.Say("s");
				c.Expect("Node{127.0.0.1:" + b.Port + ",lnk=False");
			}
		}

		[Fact]
		public void LogLevelAndLogFile()
		{
			using (Node a = new Node(null)) {
				a.Say("l 3");
				a.Expect("LogLevel set to 3 (DEBUG)");
				// From log2 on, log lines go to node.log: the level-4 line appears there and not
				// on the console.
				a.Say("log2 node.log");
				a.Say("l 4");
				a.Say("l 1");
				string log = File.ReadAllText(Path.Combine(a.Dir, "node.log"));
				Assert.Contains("Logging initialized for this stream", log);
				Assert.Contains("LogLevel set to 4 (VERBOSE)", log);
				Assert.DoesNotContain("LogLevel set to 4", a.Output);
			}
		}

		[Fact]
		public void PortMovesListeningSocket()
		{
			using (Node a = new Node(null))
			using (Node b = new Node(null)) {
				// Certs.FreePort supplies an unused port; after p, b accepts on it and a links to
				// it there.
				int port = Certs.FreePort();
				b.Say("p " + port);
				a.Say("open 127.0.0.1:" + port);
				b.Expect("Got connection");
				Thread.Sleep(500);
				a.Say("s");
				a.Expect("Node{127.0.0.1:" + port + ",lnk=True");
			}
		}

		[Fact]
		public void QuitClosesLinksAndExits()
		{
			using (Node a = new Node(null))
			using (Node b = new Node(null)) {
				a.Link(b);
				// exit closes a's links before the process ends, so b sees its link to a drop.
				a.Say("exit");
				a.Expect("Exiting(0)");
				b.Say("s");
				b.Expect(",lnk=False");
			}
		}
	}
}
