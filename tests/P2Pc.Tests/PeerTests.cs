/*
 * The tests link nodes that run as named users and check the jobs that need their keys and
 * certificates. They cover closed channels with a join request and its acceptance, channel text
 * kept encrypted on a relay, sending a certificate to a node that lacks it, relaying through a
 * third node, and floods around a ring that show only once.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace P2Pc.Tests
{
	/// <summary>the jobs of P2Pc-Node that rest on certificates and keys</summary>
	public class PeerTests
	{
		[Fact]
		public void ClosedChannelAcceptKeyAndEncryptedTalk()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				a.Link(b);
				a.Say("cclosed secret");
				Thread.Sleep(500);
				// b is not yet a member, so b itself reports that its text to the closed channel
				// could not be sent.
				b.Say("msgto secret let me in");
				b.Expect("Could not send msg to channel");
				b.Expect("without being member");
				// On a closed channel join only asks: the owner sees UserWantsToJoin, and acc
				// makes b a member, which both sides then report as UserJoined.
				b.Say("join secret");
				a.Expect("(secret:bob@mail.example) UserWantsToJoin");
				a.Say("acc secret bob@mail.example");
				a.Expect("(secret:bob@mail.example) UserJoined");
				b.Expect("(secret:bob@mail.example) UserJoined");
				Thread.Sleep(1500);
				a.Say("msgto secret hello member");
				b.Expect("(secret:alice@mail.example) hello member");
				b.Say("msgto secret hello owner");
				a.Expect("(secret:bob@mail.example) hello owner");

				// bob back on a new node learns the channel, himself a member, from alice: the first text fetches the key
				b.Dispose();
				using (Node b2 = new Node("bob@mail.example")) {
					b2.Link(a);
					b2.ExpectStat("Channel{secret,", 25);
					b2.Say("join secret");
					b2.Say("msg back again");
					a.Expect("(:bob@mail.example) back again");
					// Only the second text is expected at b2; the first is sent unchecked,
					// followed by a 3-second pause.
					a.Say("msgto secret are you back");
					Thread.Sleep(3000);
					a.Say("msgto secret welcome back");
					b2.Expect("(secret:alice@mail.example) welcome back");
				}
			}
		}

		[Fact]
		public void ClosedChannelTextIsEncryptedOnTheWire()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node relay = new Node(null, 5))
			using (Node b = new Node("bob@mail.example")) {
				// a and b are linked only through the relay, which has no nick.
				a.Link(relay);
				b.Link(relay);
				// b must see a's user, certificate flag included, through the relay before the
				// channel is made.
				b.ExpectStat("alice@mail.example,crt=", 25);
				a.Say("cclosed hidden");
				Thread.Sleep(500);
				b.Say("join hidden");
				a.Expect("(hidden:bob@mail.example) UserWantsToJoin");
				a.Say("acc hidden bob@mail.example");
				b.Expect("(hidden:bob@mail.example) UserJoined");
				Thread.Sleep(2000);
				a.Say("msgto hidden clear words");
				b.Expect("(hidden:alice@mail.example) clear words");
				// The relay's output shows the text element with its iv attribute, yet never the
				// plain words.
				relay.Expect("<text iv=");
				Assert.DoesNotContain("clear words", relay.Output);
			}
		}

		[Fact]
		public void CertSendsLocalCertificate()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				// b's CA file is a bundle: another CA's certificate, then ours
				string ours = Path.Combine(b.Dir, "cacert.pem");
				// The other CA's certificate is written first, so b's own CA sits second in the
				// bundle.
				File.WriteAllText(ours, File.ReadAllText(Path.Combine(Certs.Make("other"), "cacert.pem")) + File.ReadAllText(ours));
				a.Link(b);
				// b learns a's user without its certificate, crt=False, until the cert command
				// sends it.
				b.ExpectStat("User{alice@mail.example,crt=False", 25);
				a.Say("cert bob@mail.example");
				b.ExpectStat("User{alice@mail.example,crt=True", 5);
			}
		}

		[Fact]
		public void RelayOverThirdNodeDeliversHeldFirstMessage()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example"))
			using (Node c = new Node("carol@mail.example")) {
				a.Link(b);
				c.Link(b);
				// c knows a's user two hops away through b and holds no certificate for it yet.
				c.ExpectStat("User{alice@mail.example,crt=False,127.0.0.1:" + b.Port + ",hps=2}", 30);
				a.Say("cert bob@mail.example");
				b.ExpectStat("User{alice@mail.example,crt=True", 5);
				// c holds the message until b answers with alice's certificate
				a.Say("msg first words");
				c.Expect("(:alice@mail.example) first words");
				a.Say("create over");
				Thread.Sleep(1000);
				b.Say("join over");
				a.Expect("(over:bob@mail.example) UserJoined");
				c.Say("join over");
				a.Expect("(over:carol@mail.example) UserJoined");
				Thread.Sleep(1000);
				// members on both sides of the relay: the relay's receiver list is not signed
				a.Say("msgto over hello carol");
				c.Expect("(over:alice@mail.example) hello carol");
				b.Expect("(over:alice@mail.example) hello carol");
				c.Say("msgto over hello alice");
				a.Expect("(over:carol@mail.example) hello alice");
				b.Expect("(over:carol@mail.example) hello alice");
				b.Say("msgto over hello both");
				a.Expect("(over:bob@mail.example) hello both");
				c.Expect("(over:bob@mail.example) hello both");
				// The channel talk also leaves a with c's certificate, c's user still two hops
				// away through b.
				a.ExpectStat("User{carol@mail.example,crt=True,127.0.0.1:" + b.Port + ",hps=2}", 5);
			}
		}

		[Fact]
		public void RingShowsEachFloodOnce()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example"))
			using (Node c = new Node("carol@mail.example")) {
				a.Link(b);
				b.Link(c);
				c.Link(a);
				Node[] ring = { a, b, c };
				c.Say("create ring");
				Thread.Sleep(1000);
				a.Say("join ring");
				a.Say("msg round hello");
				foreach (Node n in ring)
					n.Expect("(:alice@mail.example) round hello");
				b.Say("anon psst");
				foreach (Node n in ring)
					n.Expect("(:anon) psst");
				Thread.Sleep(3000);
				foreach (Node n in ring) {
					// The ring gives each flood a second way back to every node, yet each node
					// shows each text once, and c shows a's join once.
					Assert.Single(Regex.Matches(n.Output, "round hello"));
					Assert.Single(Regex.Matches(n.Output, "psst"));
				}
				Assert.Single(Regex.Matches(c.Output, "alice@mail.example\\) UserJoined"));
			}
		}

		[Fact]
		public void AnonMessageEndsOnEveryNode()
		{
			using (Node a = new Node("alice@mail.example"))
			using (Node b = new Node("bob@mail.example")) {
				a.Link(b);
				a.Say("anon psst");
				// The sender shows its own anonymous text, just as its peer does.
				a.Expect("(:anon) psst");
				b.Expect("(:anon) psst");
			}
		}
	}
}
