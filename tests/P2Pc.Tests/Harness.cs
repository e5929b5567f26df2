using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P2Pc.Tests
{
	/// <summary>certificates from the CA stand-in, made once a run</summary>
	public static class Certs
	{
		public static readonly string Root = FindRoot();
		/// <summary>
		/// declared after Root, so Root is set before Make uses it; swapping them would run the
		/// script with a null root
		/// </summary>
		public static readonly string Dir = Make("ca", "alice@mail.example", "bob@mail.example", "carol@mail.example", "testuser@mail.example", "dave");

		static string FindRoot()
		{
			string d = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(d, "stubs/ca.sh")))
				d = Path.GetDirectoryName(d.TrimEnd('/'));
			return d;
		}

		public static string Make(string name, params string[] nicks)
		{
			// the process id keeps runs on one machine apart
			string dir = Path.Combine(Path.GetTempPath(), "p2pc-" + Process.GetCurrentProcess().Id + "-" + name);
			Process p = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Root, "stubs/ca.sh") + "\" \"" + dir + "\" " + string.Join(" ", nicks)) { UseShellExecute = false });
			// the certificates must exist before any test copies them
			p.WaitForExit();
			return dir;
		}

		/// <summary>a fresh folder holding the CA and the users' files, with a HOME of its own</summary>
		public static string NewFolder()
		{
			// the counter gives each folder a name of its own
			string dir = Path.Combine(Dir, "run" + Interlocked.Increment(ref FCount));
			Directory.CreateDirectory(Path.Combine(dir, "home"));
			foreach (string f in Directory.GetFiles(Dir))
				if (!f.EndsWith("ca-key.pem")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			return dir;
		}
		static int FCount;

		/// <summary>ports below the ephemeral range, a block of them for each test run</summary>
		public static int FreePort()
		{
			return Interlocked.Increment(ref FPort);
		}
		/// <summary>
		/// a block of 25 per process id, e.g. pid 1234: 1234 % 400 = 34, 34 * 25 = 850, so ports
		/// from 21851 up; a run using more than 25 reaches the next block
		/// </summary>
		static int FPort = 21000 + Process.GetCurrentProcess().Id % 400 * 25;
	}

	/// <summary>a P2Pc-Node.exe process: commands on its stdin, its output read back</summary>
	public class Node : IDisposable
	{
		public readonly int Port;
		public readonly string Dir;
		readonly Process FProc;
		readonly StringBuilder FOut = new StringBuilder();
		int FMark;

		public Node(string nick) : this(nick, 1) {}

		public Node(string nick, int level)
		{
			int port = Certs.FreePort();
			Port = port;
			Dir = Certs.NewFolder();
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "P2Pc-Node.exe") + "\" -p " + port + " -l " + level);
			psi.WorkingDirectory = Dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
			psi.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
			psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "home/.config");
			FProc = Process.Start(psi);
			// stdout and stderr share one buffer, filled on the reader threads, so it is read
			// under the lock
			FProc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (FOut) FOut.AppendLine(e.Data); };
			FProc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (FOut) FOut.AppendLine(e.Data); };
			FProc.BeginOutputReadLine();
			FProc.BeginErrorReadLine();
			// the stat lists the node's own entry only once it listens, so the constructor returns
			// with the node ready
			Say("s");
			Expect("Node{0.0.0.0:" + port + ",");
			if (nick != null)
				Say("nick " + nick);
		}

		public string Output { get { lock (FOut) return FOut.ToString(); } }

		/// <summary>runs a program of the build to its end; returns its output</summary>
		public static string Run(string exe, string args)
		{
			// only stdout is read; stderr goes to the test's own
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			Process p = Process.Start(psi);
			string o = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return o;
		}

		public void Say(string cmd)
		{
			FProc.StandardInput.WriteLine(cmd);
			FProc.StandardInput.Flush();
			// gives the node time to act before the next step
			Thread.Sleep(300);
		}

		/// <summary>waits for text in the output after the last one expected; returns the output up to it</summary>
		public string Expect(string text, int seconds = 15)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (true) {
				string o = Output;
				// search starts after the last match, so each text is taken once and in order
				int i = o.IndexOf(text, FMark, StringComparison.Ordinal);
				if (i >= 0) {
					string seen = o.Substring(FMark, i + text.Length - FMark);
					// moves past the match; the next Expect cannot see this text again
					FMark = i + text.Length;
					return seen;
				}
				Assert.True(DateTime.Now < end, "\"" + text + "\" not seen in:\n" + o.Substring(FMark));
				Thread.Sleep(100);
			}
		}

		/// <summary>asks for the stat until it shows text</summary>
		public void ExpectStat(string text, int seconds)
		{
			// asks again each second, since a stat shows the state at the time asked
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && Output.IndexOf(text, FMark, StringComparison.Ordinal) < 0; Thread.Sleep(1000))
				Say("s");
			// consumes the match, or fails if the time ran out
			Expect(text, 1);
		}

		public void Link(Node other)
		{
			Say("open 127.0.0.1:" + other.Port);
			// the rest of that line is our address as the other node sees it; the stat below looks
			// for its entry
			other.Expect("Got connection from ");
			// the other node lists the link once it has greeted us, which may take a while on a busy machine
			other.ExpectStat("Node{" + other.Expect("\n").Trim() + ",lnk=True", 15);
			Thread.Sleep(1000);
		}

		public void Dispose()
		{
			try {
				if (!FProc.HasExited) {
					Say("q");
					// a node not gone within 5 s is killed; errors, such as its stdin already
					// closed, are ignored
					if (!FProc.WaitForExit(5000)) FProc.Kill();
				}
			} catch (Exception) {}
		}
	}
}
