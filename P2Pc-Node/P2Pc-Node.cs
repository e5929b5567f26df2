/*
 * Runs a console front end for a P2P chat node: it reads startup options, then turns each typed
 * line into calls on the static CConMan connection manager and on channel objects. Main parses
 * arguments and, unless exactly one argument was given, constructs P2Pc_Node, whose constructor
 * never returns until a quit command. The loop keeps one piece of local state, lbKeySet, which
 * becomes true only after a nick's certificate and RSA key both load; commands that need an
 * identity are skipped while it is false. Channel events come back through myChannelEvent, which
 * prints them to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using Mono.Security;
using P2Pc.net;
using P2Pc.util;

namespace P2Pc
{
	public class P2Pc_Node
	{
                private static string FstrVersion = "P2Pc-Node v0.2:\n" +
                    "Node only (console)-Frontend for the DRALARA-P2P Chat Protocol Version2";
                /// <summary>
                /// Usage text printed by Main when the single argument is -h or --help.
                /// </summary>
                private static string FstrHelp = "Usage: mono P2Pc-Node.exe [options]\n\n" +
                    "where options include:\n" +
                    "-h,--help\tdisplays this help\n" +
                    "-p <port>\tsets the port to listen on\n" +
                    "-l <level>\tsets the log level";
                /// <summary>
                /// Command summary printed by the "help" command and again after any line the loop
                /// cannot match.
                /// </summary>
                private static string FstrCommands = "Understood commands are:\n" +
                    "open <host:port>\topens link to node\nclose <host:port>\tcloses link to node\n" +
                    "s,stat\t\t\tprints out all NetInfo\nl [l]\t\t\tsets log-level to l (0..5) (default:1)\n" +
                    "log2 [file]\t\tsets output for Logger to file (default:P2Pc-Node.log)\n" +
                    "p [port]\t\tsets the local listen port (default:4321)\n" +
                    "anon [msg]\t\tsends an anonymous message\nq,exit,bye,quit\t\texits\n" +
                    "save [file]\t\tsaves local Known Nodes to <file> (default:KnownNodes.xml)\n" +
                    "load [file]\t\tloads local Known Nodes from <file> (default:KnownNodes.xml)\n" +
                    "nick <name>\t\tsets the local nick name and tries to load cert/key\n" +
                    "nick\t\t\tresets the local NickName and cert\n" +
                    "---below commands only work if nick is set---\n" +
                    "cert <user>\t\tsends the local cert to user\ncreate <channel>\tcreates a channel\n" +
                    "cclosed <channel>\tcreates a closed channel\njoin <channel>\t\tjoins a given channel\n" +
                    "leave <channel>\t\tleaves a given channel\nacc <channel> <user>\taccepts user to closed channel <channel>\n" +
                    "top <channel> <topic>\tsets the topic for <channel>\n" +
                    "msgto <channel> <text>\tsends msg to channel\nmsg <text>\t\tsends msg to omnipresent, i.e. \"\"-channel";

                /// <summary>
                /// Entry point; reads options, then either prints help or version or starts the
                /// node.
                /// </summary>
                public static void Main(string[] args)
		{
			int port = 4321;
			int i = 0;
			// Options that take a value consume the following argument through ++i, so "-p 5000 -l
			// 3" sets port 5000 and log level 3; unrecognised arguments are stepped over.
			while (i < args.Length)
			{
				if (args[i].Equals("-p"))
					port = int.Parse(args[++i]);
				else if (args[i].Equals("-l"))
					Logger.PLevel = int.Parse(args[++i]);
				++i;
			}

			// With exactly one argument only help or version can be printed and no node starts;
			// any other count, including zero, starts the node.
			if (args.Length == 1)
			{
                                if (args[0].Equals("-h") ||
                                    args[0].Equals("--help"))
                                    Console.WriteLine(FstrHelp);
				else if (args[0].Equals("-V"))
                                    Console.WriteLine(FstrVersion);
			}
			else new P2Pc_Node(port);
		}

		/// <summary>
		/// Configures CConMan with the listen port and then blocks in the command loop, so the
		/// object is never handed back to Main until the user quits.
		/// </summary>
		public P2Pc_Node(int pPort)
		{
			Logger.Log("Daemon", 0, "starting up...");
			Logger.Log("Daemon", 0, "Listening on port " + pPort);

			CConMan.PLocalListenPort   = pPort;
			Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;

			// Becomes true only when a nick's private key decodes; every command joined with "&&
			// lbKeySet" below falls through to the unknown-command branch while it is false.
			bool lbKeySet = false;
			((CChannel)CConMan.PKnownChannels[""]).EvChannelEvent += myChannelEvent;
			while (true)
			{
				try
				{
					Thread.Sleep(100);
				}
				catch (Exception) { }

				string cmdString = Console.ReadLine();
				// Branches test prefixes in order and the first match wins; "load" and "log2" are
				// tested before "l ", and "p" is matched exactly before "p ".
				if (      cmdString.Equals("") ||
                                  cmdString.Equals("help") ||
                                  cmdString.Equals("h"))
				{
					Console.WriteLine(FstrCommands);
					Console.WriteLine("Nick is" + (lbKeySet ? "" : " not") + " set" + (lbKeySet ? (" to " + CConMan.PLocalNickName) : "") + "\n");
				}
                                else if (cmdString.StartsWith("open "))
				{
					try
					{
						string lstrInput = cmdString.Substring(5);
						int li = lstrInput.LastIndexOf(':');
						int lport = int.Parse(lstrInput.Substring(li + 1));
						string lstrHost = lstrInput.Substring(0, li);

						IPAddress lIP = null;
						// A literal IP address is tried first; only if it fails to parse is the
						// text resolved through DNS, taking the first returned address.
						try
						{
							lIP = IPAddress.Parse(lstrHost);
						}
						catch (Exception)
						{
							try
                                                        {
                                                                IPHostEntry lHE = Dns.GetHostByName(lstrHost);
								lIP = lHE.AddressList[0];
							}
							catch (Exception ex)
							{
								Console.WriteLine("failed to look up hostname:" + ex);
								lIP = null;
							}
						}
						// A null address means the lookup already printed its failure, so no node
						// is added.
						if (lIP != null)
						{
							CNode lNode = CConMan.addNode(new IPEndPoint(lIP, lport));
							lNode.openLink();
						}
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not open link:" + e);
					}
				}
				else if (cmdString.StartsWith("close "))
				{
					try
					{
						// Same host:port parsing as "open", but the node is obtained with
						// addToKnownNodes before its link is closed.
						string lstrInput = cmdString.Substring(6);
						int li = lstrInput.LastIndexOf(':');
						int lport = int.Parse(lstrInput.Substring(li + 1));
						string lstrHost = lstrInput.Substring(0, li);

						IPAddress lIP = null;
						try
						{
							lIP = IPAddress.Parse(lstrHost);
						}
						catch (Exception)
						{
							try
							{
                                                                IPHostEntry lHE = Dns.GetHostByName(lstrHost);
								lIP = lHE.AddressList[0];
							}
							catch (Exception ex)
							{
								Console.WriteLine("failed to look up hostname:" + ex);
								lIP = null;
							}
						}
						if (lIP != null)
						{
							CNode lNode = CConMan.addToKnownNodes(new IPEndPoint(lIP, lport));
							lNode.closeLink();
						}
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not close link:" + e);
					}
				}
				else if (cmdString.StartsWith("nick "))
				{
					try
					{
						// "nick " followed by at most one character clears the nick, certificate
						// and key and drops the identity gate.
						if (cmdString.Length < 7)
						{
							CConMan.PLocalNickName = null;
							CConMan.PLocalX509Cert = null;
							CConMan.PLocalRSA = null;
							lbKeySet = false;
						}
						else
						{
							string lstrName = cmdString.Substring(5);
							// Both files must exist in the current directory, named from the nick,
							// e.g. "alice-cert.der" and "alice-key.pem.der".
							if ((File.Exists(lstrName + "-cert.der")) && (File.Exists(lstrName + "-key.pem.der")))
							{
								// Nick and certificate are stored before the key is decoded, so if
								// decoding fails they stay set while lbKeySet stays false.
								CConMan.PLocalNickName = lstrName;
								CConMan.PLocalX509Cert = Load(lstrName + "-cert.der");
								try
								{
									ASN1 PrivateKey = new ASN1(Load(lstrName + "-key.pem.der"));
									// Element 2 of a PKCS#8 PrivateKeyInfo sequence is the
									// privateKey octet string, which holds the RSA key to decode.
									RSA lrsa = Mono.Security.Cryptography.PKCS8.PrivateKeyInfo.DecodeRSA(PrivateKey[2].Value);
									if (lrsa != null)
									{
										CConMan.PLocalRSA = lrsa;
										lbKeySet = true;
									}
								}
								catch (Exception e)
								{
                                                                        Logger.Log("Daemon", 1, "failed setting local RSA-Key", e);
								}
							}
							else
								Console.WriteLine("key or cert file not present in current dir");
						}
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not set nick:" + e);
					}
				}
				else if (cmdString.StartsWith("create ") && lbKeySet)
				{
					try
					{
						// The new channel is subscribed so its messages and topic changes print
						// like those of the "" channel.
						IChannel lch = CConMan.createChannel(cmdString.Substring("create ".Length));
						lch.EvChannelEvent += new DChannelEventHandler(myChannelEvent);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not create channel:" + e);
					}
				}
				else if (cmdString.StartsWith("cert ") && lbKeySet)
				{
					try
					{
						CConMan.sendCertificateMsgTo(cmdString.Substring("cert ".Length));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could send cert:" + e);
					}
				}
				else if (cmdString.StartsWith("cclosed ") && lbKeySet)
				{
					try
					{
						IChannel lch = CConMan.createChannel(cmdString.Substring("cclosed ".Length), true);
						lch.EvChannelEvent += myChannelEvent;
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not create closed channel:" + e);
					}
				}
				else if (cmdString.StartsWith("join ") && lbKeySet)
				{
					try
					{
						// addToKnownChannels returns the channel object for the name, which is
						// then joined and subscribed.
						IChannel lch = CConMan.addToKnownChannels(cmdString.Substring("join ".Length));
						lch.join();
						lch.EvChannelEvent += myChannelEvent;
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not join channel:" + e);
					}
				}
				else if (cmdString.StartsWith("leave ") && lbKeySet)
				{
					try
					{
						// After leaving, the handler is removed so the console no longer prints
						// that channel's events.
						IChannel lch = CConMan.addToKnownChannels(cmdString.Substring("leave ".Length));
						lch.leave();
						lch.EvChannelEvent -= myChannelEvent;
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not leave channel:" + e);
					}
				}
				else if (cmdString.StartsWith("msgto ") && lbKeySet)
				{
					try
					{
						string lstrArgs = cmdString.Substring("msgto ".Length);
						// The channel name is everything before the first space and the text
						// everything after; "msgto chat hi there" sends "hi there" to "chat". With
						// no space, lti is -1 and Substring throws into the catch.
						int lti = lstrArgs.IndexOf(' ');
						((IChannel)CConMan.PKnownChannels[lstrArgs.Substring(0, lti)]).sendMessage(lstrArgs.Substring(lti + 1));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not send msg to channel:" + e);
					}
				}
				else if (cmdString.StartsWith("msg ") && lbKeySet)
				{
					try
					{
						string lstrText = cmdString.Substring("msg ".Length);
						((IChannel)CConMan.PKnownChannels[""]).sendMessage(lstrText);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not send msg:" + e);
					}
				}
				else if (cmdString.StartsWith("anon"))
				{
					try
					{
						string lstrText = "";
						// "anon" with nothing after it sends an empty text; otherwise the first
						// five characters ("anon ") are dropped.
						if (cmdString.Length > 5)
							lstrText = cmdString.Substring(5);
						CConMan.sendAnonMsg(lstrText);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not send anon msg:" + e);
					}
				}
				else if (cmdString.StartsWith("acc ") && lbKeySet)
				{
					try
					{
						string lstrArgs = cmdString.Substring("acc ".Length);
						// Splits at the first space: channel name first, then the user key looked
						// up in PKnownUsers.
						int lti = lstrArgs.IndexOf(' ');
						((IChannel)CConMan.PKnownChannels[lstrArgs.Substring(0, lti)]).acceptUser((IUser)CConMan.PKnownUsers[lstrArgs.Substring(lti + 1)]);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not accept user to channel:" + e);
					}
				}
				else if (cmdString.StartsWith("top ") && lbKeySet)
				{
					try
					{
						string lstrArgs = cmdString.Substring("top ".Length);
						int lti = lstrArgs.IndexOf(' ');
						IChannel lCh = (IChannel)CConMan.PKnownChannels[lstrArgs.Substring(0, lti)];
						// The topic is only changed when the local user is a member; otherwise the
						// command does nothing and prints nothing.
						if (lCh.PbLocalUserMember)
							lCh.PTopic = lstrArgs.Substring(lti + 1);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not set topic for channel:" + e);
					}
				}
                                else if (cmdString.Equals("s") ||
                                         cmdString.Equals("stat"))
				{
					try
					{
						Console.WriteLine("Nodes:");
						foreach(CNode n in CConMan.PKnownNodes.Values)
							Console.WriteLine("  " + n);
						Console.WriteLine("Channels:");
						foreach(CChannel c in CConMan.PKnownChannels.Values)
							Console.WriteLine(" " + (c.PbLocalUserMember ? "@" : "") + c);
						Console.WriteLine("Users:");
						foreach(CUser us in CConMan.PKnownUsers.Values)
							Console.WriteLine("  " + us);
						Console.WriteLine(CKnownMsgs.PCount + " MIDs in Table");
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not display stats:" + e);
					}
				}
				else if (cmdString.StartsWith("log2"))
				{
					try
					{
						string lstrTmp = "P2Pc-Node.log";
						if (cmdString.Length > 5)
                                                	lstrTmp = cmdString.Substring(5);
                                                // Either way the log file starts empty: File.Create
                                                // makes a new file and StreamWriter on a path
                                                // overwrites an existing one.
                                                if (!File.Exists(lstrTmp))
                                                	Logger.PStream = new StreamWriter(File.Create(lstrTmp));
						else
							Logger.PStream = new StreamWriter(lstrTmp);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not set log file:" + e);
					}
				}
				else if (cmdString.StartsWith("load"))
				{
					try
					{
						string lstrTmp = "KnownNodes.xml";
						if (cmdString.Length > 5)
                                                	lstrTmp = cmdString.Substring(5);
						// A missing file is ignored without any message.
						if (File.Exists(lstrTmp))
							CConMan.LoadKnownNodes(new FileStream(lstrTmp, FileMode.Open));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not load known nodes:" + e);
					}
				}
				else if (cmdString.StartsWith("save"))
				{
					try
					{
						string lstrTmp = "KnownNodes.xml";
						if (cmdString.Length > 5)
                                                	lstrTmp = cmdString.Substring(5);
						// FileMode.Create overwrites any existing file of that name.
						CConMan.SaveKnownNodes(new FileStream(lstrTmp, FileMode.Create));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not save known nodes:" + e);
					}
				}
				else if (cmdString.StartsWith("l "))
				{
					try
					{
						Logger.PLevel = int.Parse(cmdString.Substring(2));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not set log level:" + e);
					}
				}
				else if (cmdString.Equals("l"))
				{
					Logger.PLevel = 1;
				}
				else if (cmdString.Equals("p"))
				{
					// Resets only the stored port value to the 4321 default.
					CConMan.PLocalListenPort = 4321;
				}
				else if (cmdString.StartsWith("p "))
				{
					try
					{
						CConMan.PLocalListenPort = int.Parse(cmdString.Substring(2));
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not set port:" + e);
					}
				}
                                else if (cmdString.Equals("q") ||
                                         cmdString.Equals("quit") ||
                                         cmdString.Equals("bye") ||
                                         cmdString.Equals("exit"))
				{
					try
					{
						CConMan.Destroy();
					}
					catch (Exception e)
					{
						Console.WriteLine("Error destroying ConMan:" + e);
					}
					// The loop is left even if Destroy threw, so the program always reaches the
					// exit message.
					break;
				}
				else
				{
					Console.WriteLine("Cannot understand/execute Command: \"" + cmdString + "\"");
					Console.WriteLine(FstrCommands);
					Console.WriteLine("Nick is" + (lbKeySet ? "" : " not") + " set" + (lbKeySet ? (" to " + CConMan.PLocalNickName) : "") + "\n");
				}
			}
			Console.WriteLine("Exiting(0)");
		}

		/// <summary>
		/// Prints one event as "(channel:nick) " followed by the message text, the new topic, or
		/// the event type name for other events.
		/// </summary>
		private void myChannelEvent(object sender, ChannelEventArgs e)
		{
			// Events without an affected user are attributed to "anon".
			string lstrNick = "anon";
			if (e.affectedUser != null)
				lstrNick = e.affectedUser.PNick;
			Console.Write("(" + ((CChannel)sender).PName + ":" + lstrNick + ") ");
			if (e.type == ChannelEventType.Message)
				Console.WriteLine(e.text);
			else if (e.type == ChannelEventType.TopicSet)
				Console.WriteLine("Set topic to: " + e.text);
			else
				Console.WriteLine(e.type);
		}
		/// <summary>
		/// Returns the whole file as a byte array sized to the file's length, with a single Read
		/// call filling it; used for the DER certificate and key files.
		/// </summary>
		private byte[] Load(string filename)
		{
			byte[] buff = null;
			using (FileStream fs = File.OpenRead(filename))
			{
				buff = new byte[fs.Length];
				fs.Read(buff, 0, buff.Length);
			}
			return buff;
		}
	}
}
