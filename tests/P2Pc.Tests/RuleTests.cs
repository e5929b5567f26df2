/*
 * The tests call the serializer, encryption, event and message-id code directly in the test
 * process instead of through a node. A static setup makes a fresh folder, points XDG_CONFIG_HOME
 * into it and makes it the current directory before any test reaches the library. CConMan and
 * CKnownMsgs hold state for the whole process, so tests that change it undo it in finally blocks
 * or use ids made unique with a Guid.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using P2Pc.io;
using P2Pc.net;
using P2Pc.util;
using Xunit;

namespace P2Pc.Tests
{
	/// <summary>the rules the jobs rest on, in this process, with testuser@mail.example as local user</summary>
	public class RuleTests
	{
		/// <summary>
		/// The initializer runs once for the class; the current directory and the variable are
		/// process-wide, so every test here shares that folder.
		/// </summary>
		static readonly string Dir = Setup();
		static readonly UTF8Encoding Utf8 = new UTF8Encoding();

		static string Setup()
		{
			string dir = Certs.NewFolder();
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "home/.config"));
			Environment.CurrentDirectory = dir;
			return dir;
		}

		static void Local()
		{
			// Reading Dir forces the static setup to run before the library is used, whichever
			// test runs first.
			Assert.NotNull(Dir);
			if (CConMan.FbOnlyNode) {
				StringWriter sw = new StringWriter();
				Console.SetOut(sw);
				new CTestXML().Main();
				// Console.SetOut replaces standard output for the whole process, so after the
				// captured run it is reset to an auto-flushing writer.
				Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
			}
		}

		static chatmessage Message(string channel, string text)
		{
			// The 32 is written as ttl="32" in the built XML, which the signing test edits.
			chatmessage cm = new chatmessage(typeof(MessageMessage), 32);
			((MessageMessage)cm.Item).channel = channel;
			((MessageMessage)cm.Item).text = new MessageMessageText();
			((MessageMessage)cm.Item).text.Value = text;
			return cm;
		}

		[Fact]
		public void CTestXMLPrintsSignedJoinMessage()
		{
			Assert.NotNull(Dir);
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			try {
				new CTestXML().Main();
			} finally {
				Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
			}
			string o = sw.ToString();
			Assert.Contains("Build XML String:", o);
			Assert.Contains("signature=\"", o);
			Assert.Contains("<channel>ficken</channel>", o);
			Assert.Contains("Type:JoinMessage", o);
			Assert.Contains("chan:ficken", o);
		}

		[Fact]
		public void SignedMessageParsesBackAndChangedOneIsRefused()
		{
			Local();
			byte[] bytes = CSerializer.build(Message("room", "signed words"), true);
			chatmessage[] back = CSerializer.parse(bytes);
			MessageMessage mm = (MessageMessage)back[0].Item;
			Assert.Equal("signed words", mm.text.Value);
			Assert.Equal("testuser@mail.example", mm.sender);
			Assert.Equal(typeof(MessageMessage), mm.CMType);
			Assert.True(back[0].signtypeSpecified);

			// ttl drops on every hop: it is not signed
			string xml = Utf8.GetString(bytes);
			// Lowering ttl leaves the signed text untouched, so the message still parses; changing
			// the text fails the signature check.
			Assert.NotNull(CSerializer.parse(Utf8.GetBytes(xml.Replace("ttl=\"32\"", "ttl=\"31\""))));
			Assert.Throws<EMessageValidationException>(() => CSerializer.parse(Utf8.GetBytes(xml.Replace("signed words", "forged words"))));
		}

		[Fact]
		public void SignedMessagesValidateOnSeveralLinksAtOnce()
		{
			Local();
			byte[] bytes = CSerializer.build(Message("room", "words on every link"), true);
			int failed = 0;
			Thread[] links = new Thread[4];
			for (int t = 0; t < links.Length; t++) {
				// Four threads each parse the same signed bytes 200 times, 800 checks in all; each
				// refusal is counted with Interlocked.
				links[t] = new Thread(() => {
					for (int i = 0; i < 200; i++)
						try { CSerializer.parse(bytes); } catch (EMessageValidationException) { Interlocked.Increment(ref failed); }
				});
				links[t].Start();
			}
			foreach (Thread t in links) t.Join();
			Assert.Equal(0, failed);
		}

		[Fact]
		public void SignedKindsNeedALocalUserAndASender()
		{
			Local();
			// With FbOnlyNode set, building a signed MessageMessage throws; the flag is static, so
			// finally clears it.
			CConMan.FbOnlyNode = true;
			try {
				Assert.Throws<EXMLParsingException>(() => CSerializer.build(Message("room", "x"), true));
				// unsigned kinds go out without a local user
				Assert.NotNull(CSerializer.build(new chatmessage(typeof(HelloMessage), 1), true));
			} finally {
				CConMan.FbOnlyNode = false;
			}

			// A join built without a signature is refused on parse, and so is an unsigned
			// closed-channel announcement even when it names a sender.
			chatmessage join = new chatmessage(typeof(JoinMessage), 32, true);
			((JoinMessage)join.Item).channel = "room";
			Assert.Throws<EMessageValidationException>(() => CSerializer.parse(CSerializer.build(join, false)));

			chatmessage closed = new chatmessage(typeof(ChannelMessage), 32, true);
			((ChannelMessage)closed.Item).channel = "room";
			((ChannelMessage)closed.Item).closed = true;
			((ChannelMessage)closed.Item).sender = "testuser@mail.example";
			Assert.Throws<EMessageValidationException>(() => CSerializer.parse(CSerializer.build(closed, false)));

			// the inner message of an anonymous onion has no sender
			Assert.Equal("anon", ((MessageMessage)CSerializer.parse(CSerializer.build(Message(null, "anon"), false))[0].Item).text.Value);
		}

		[Fact]
		public void CertificateFromAnotherCAIsRefused()
		{
			Local();
			// Certs.Make creates a separate CA that issued this DER certificate, so the local CA
			// refuses it.
			string foreign = Certs.Make("foreign", "mallory@mail.example");
			chatmessage cm = new chatmessage(typeof(CertificateMessage), 32);
			((CertificateMessage)cm.Item).certificate = new CertificateType("mallory@mail.example", File.ReadAllBytes(Path.Combine(foreign, "mallory@mail.example-cert.der")));
			Assert.Throws<ECertificateException>(() => CSerializer.parse(CSerializer.build(cm, true)));

			((CertificateMessage)cm.Item).certificate = new CertificateType("testuser@mail.example", CConMan.PLocalX509Cert);
			Assert.Equal(typeof(CertificateMessage), CSerializer.parse(CSerializer.build(cm, true))[0].Item.GetType());

			// bytes that are no certificate at all
			((CertificateMessage)cm.Item).certificate = new CertificateType("testuser@mail.example", Utf8.GetBytes("no certificate"));
			Assert.Throws<ECertificateException>(() => CSerializer.parse(CSerializer.build(cm, true)));
		}

		[Fact]
		public void EncryptionRoundTrips()
		{
			Local();
			DES des = new DESCryptoServiceProvider();
			des.GenerateKey();
			string enc = CEncryption.SymEncrypt("closed channel text", des);
			Assert.DoesNotContain("closed", Utf8.GetString(Convert.FromBase64String(enc)));
			Assert.Equal("closed channel text", CEncryption.SymDecrypt(enc, des));
			// a text that ends in the last of its 8-byte blocks
			string sixty = new string('x', 59) + "y";
			Assert.Equal(sixty, CEncryption.SymDecrypt(CEncryption.SymEncrypt(sixty, des), des));

			// RSA in 117-byte blocks: one block, exactly one, and several
			foreach (int n in new int[] { 8, 117, 300 }) {
				byte[] plain = Utf8.GetBytes(new string('x', n - 1) + "y");
				byte[] sealed_ = CEncryption.AsymEncrypt(plain, CConMan.PLocalUser.PRSAM);
				// Each started block of up to 117 plaintext bytes becomes 128 bytes: 8 gives
				// (8+116)/117 = 1 block, 128 bytes; 117 gives 233/117 = 1 block; 300 gives 416/117
				// = 3 blocks, 384 bytes.
				Assert.Equal((n + 116) / 117 * 128, sealed_.Length);
				Assert.Equal(plain, CEncryption.AsymDecrypt(sealed_, CConMan.PLocalRSAM));
			}
			// a channel key may end in zero bytes
			byte[] key = { 61, 88, 80, 40, 145, 134, 53, 120 };
			// Assert.Equal compares the arrays item by item, so a decrypt that dropped the two
			// zeros would return six bytes and fail.
			Assert.Equal(key, CEncryption.AsymDecrypt(CEncryption.AsymEncrypt(key, CConMan.PLocalUser.PRSAM), CConMan.PLocalRSAM));
		}

		[Fact]
		public void NetInfoChangeReachesEveryHandler()
		{
			int calls = 0;
			// The same handler is added twice, so one change calls it twice; the poll waits up to
			// 50 × 100 ms for both calls, and finally removes it twice.
			DNetInfoChangedEventHandler h = (s, e) => Interlocked.Increment(ref calls);
			CConMan.EvNetInfoChanged += h;
			CConMan.EvNetInfoChanged += h;
			try {
				// The Guid makes this user new on every run, so adding it changes the known users.
				CConMan.addToKnownUsers("newcomer-" + Guid.NewGuid() + "@mail.example");
				for (int i = 0; i < 50 && calls < 2; i++) Thread.Sleep(100);
				Assert.Equal(2, calls);
			} finally {
				CConMan.EvNetInfoChanged -= h;
				CConMan.EvNetInfoChanged -= h;
			}
		}

		[Fact]
		public void KnownMessageIdsDropRepeats()
		{
			string mid = "mid-" + Guid.NewGuid();
			Assert.False(CKnownMsgs.isKnown(mid));
			CKnownMsgs.AddMID(mid);
			Assert.True(CKnownMsgs.isKnown(mid));
			// Adding a known id again must not throw, and the empty id is not reported as known
			// even after AddMID.
			CKnownMsgs.AddMID(mid);
			CKnownMsgs.AddMID("");
			Assert.False(CKnownMsgs.isKnown(""));
		}
	}
}
