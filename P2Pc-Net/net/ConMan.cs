/*
 * Runs a static connection manager for a peer-to-peer chat network. It keeps synchronized tables
 * of known channels (by name), nodes (by endpoint string) and users (by nick), and accepts inbound
 * TCP connections. Each received chatmessage is dispatched by payload type: it is answered,
 * flooded to linked nodes, or forwarded along a user's best route. A ten-second timer refreshes
 * channel announcements, sends routing tables to neighbours and drops stale channels. The local
 * nick, RSA key and certificate setters clear node-only mode once all three are present. Known
 * nodes can be saved to and restored from XML.
 */
namespace P2Pc.net
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections;
	using System.Security.Cryptography;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Timers;
	using P2Pc.io;
	using P2Pc.util;
	using Mono.Security;
	using Mono.Security.X509;
	using Mono.Security.Cryptography;

	public class CConMan
	{
		/// <summary>
		/// When true, the timer sends an empty anonymous onion message on about one tick in twenty.
		/// </summary>
		private static bool FbSendRandomAnonMsgs = false;

		private static string FLocalNickName = null;
		private static CUser FLocalUser = null;
		private static IPEndPoint FLocalEndPoint = null;
		/// <summary>
		/// Default listen port; the PLocalListenPort setter only accepts values from 1 to 65534.
		/// </summary>
		private static int FLocalListenPort = 4321;
		private static Socket FLocalListeningSocket = null;
		private static RSA FLocalRSA = null;
		private static byte[] FLocalX509Cert = null;

		private static Hashtable FKnownChannels;
		private static Hashtable FKnownNodes;
		private static Hashtable FKnownUsers;

		private static System.Timers.Timer FTimer = null;
		/// <summary>
		/// Number of linked non-local nodes, recounted in NodeStateChanged; globalConnect returns
		/// at once while it is above 4.
		/// </summary>
		private static byte FConnCount = 0;
		/// <summary>
		/// Stays true until nick, private RSA key and certificate are all set. While true, hello
		/// replies carry no channel announcements, the timer skips channel refreshes, and
		/// sendGetCertificateMsg throws.
		/// </summary>
		public static bool FbOnlyNode = true;

		public static event DNetInfoChangedEventHandler EvNetInfoChanged = null;

		static CConMan()
		{
			// Synchronized wrappers serialize single reads and writes across the timer,
			// accept-callback and node-event threads; enumeration is not covered, which is why
			// several loops walk a Clone or lock SyncRoot.
			FKnownChannels = Hashtable.Synchronized(new Hashtable());
			FKnownNodes = Hashtable.Synchronized(new Hashtable());
			FKnownUsers = Hashtable.Synchronized(new Hashtable());

			// Registers the empty-named channel at startup; the obscure-message path delivers
			// anonymous text to FKnownChannels[""], and empty names are skipped by announcements
			// and stale-channel removal.
			addToKnownChannels("");

			// 10000 ms interval; Elapsed runs on a thread-pool thread, concurrently with socket
			// callbacks.
			FTimer = new System.Timers.Timer(10000);
			FTimer.Elapsed += new ElapsedEventHandler(OnTimerEvent);
			FTimer.Enabled = true;

			Logger.Log("ConMan" ,0,"initialized...");
			
		}
		
        /// <summary>
        /// Stops the timer before clearing the tables so OnTimerEvent does not run against them,
        /// and unlinks all nodes before closing the listener. Afterwards the tables are null and
        /// the static constructor does not run again, so most members would fail if called.
        /// </summary>
        public static void Destroy()
		{
			try
			{
				FTimer.Enabled = false;
				FTimer.Stop();
				FTimer = null;
				globalDisConnect();
				if(FLocalListeningSocket!=null) FLocalListeningSocket.Close();
				FLocalListeningSocket = null;
				FKnownChannels.Clear();
				FKnownNodes.Clear();
				FKnownUsers.Clear();
				FKnownChannels = null;
				FKnownNodes = null;
				FKnownUsers = null;
				Logger.Log("ConMan" ,0,"Destroyed...");
			}
			catch(Exception e) {Logger.Log("ConMan" ,3,"Destroying",e);}
		}

		//writes the known nodes to a stream
		public static void SaveKnownNodes(Stream pStream)
		{
			// PeersInfo leaves out the local node, so only remote endpoints and their metrics are
			// written.
			XmlSerializer ser = new XmlSerializer(typeof(PeersInfo));
			PeersInfo info = new PeersInfo(FKnownNodes.Values);
			ser.Serialize(pStream,info);
			Logger.Log("ConMan" ,3,"saved known Nodes to file");
		}

		//reads known nodes from a stream and adds those not yet known
		public static void LoadKnownNodes(Stream pStream)
		{
			XmlSerializer ser = new XmlSerializer(typeof(PeersInfo));
			PeersInfo info = (PeersInfo)ser.Deserialize(pStream);

			if(info.peer!=null)
			{
				foreach(NodeSerBase nsb in info.peer)
				{
					// Entries with a negative metric and endpoints already known are skipped.
					if(nsb.Metric>-1 && !FKnownNodes.Contains(nsb.Address))
					{
						int idx = nsb.Address.LastIndexOf(':');
						int port = int.Parse(nsb.Address.Substring(idx+1));
						string host = nsb.Address.Substring(0,idx);
						IPAddress addr = null;
						// A host that is not an IP literal leaves addr null, and the entry is
						// silently skipped.
						try
						{
							addr = IPAddress.Parse(host);
						}
						catch(Exception) {}

						if(addr!=null)
						{
							// Keyed by the stored address string, which matches the ep.ToString()
							// keys used elsewhere when the file was written by SaveKnownNodes.
							CNode newNode = new CNode(new IPEndPoint(addr,port),nsb.Metric);
							FKnownNodes.Add(nsb.Address,newNode);
							newNode.EvStateChanged += new DNodeChangedEventHandler(NodeStateChanged);
							onNetInfoChanged(newNode,NetInfoEventType.node);
						}
					}
				}
			}
			Logger.Log("ConMan" ,3,"loaded known Nodes from file");
		}

		//handles a chatmessage received from a node
		public static void processCM(chatmessage pcm, IAbstractNetInfo sender)
		{
			// The sender must be a CNode; any other IAbstractNetInfo makes this cast throw.
			CNode senderNode = (CNode)sender;
			CChannel c;
			CUser u;
			ChannelMessage chm;
			JoinMessage jm;
			LeaveMessage lm;
			PeersMessage pm;
			GetCertificateMessage gcm;
			CertificateMessage cem;
			GetKeyMessage gkm;
			KeyMessage km;
			RoutingMessage rm;
			MessageMessage mm;
			ObscureMessage om;

			// TTL drops once on arrival, before any branch. Forwarding branches then test for 0,
			// so a message arriving with ttl 1 is still handled locally but not passed on.
			pcm.ttl--;
			Logger.Log("ConMan" ,3,"processing CM:",pcm);

			// A hello gets announcements of every named channel (unless node-only), then this
			// node's routing table.
			if(pcm.Item is HelloMessage)
			{
				if(!FbOnlyNode)
				{
					try
					{
						foreach(CChannel ch in FKnownChannels.Values)
						{
							if(ch.PName!="") senderNode.sendCM(ch.buildChannelCM());
						}
					}
					catch(Exception e) {throw new ENetException("error while sending CHANNEL CM:"+e);}
				}
				senderNode.sendCM(buildRoutingCM(senderNode));
			}
			else if(null!=(chm = pcm.Item as ChannelMessage))
			{
				// For a known channel, its own processCM decides whether to flood; a channel first
				// learned from this message is always flooded. A null channel is normalized to ""
				// so it maps to the public channel.
				bool bFlood = true;
				if(chm.channel==null) chm.channel="";
				if(null!=(c = FKnownChannels[chm.channel] as CChannel)) bFlood = c.processCM(chm,sender);
				else c = addToKnownChannels(chm);

				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else if(bFlood) floodCM(pcm,senderNode);
				onNetInfoChanged(c,NetInfoEventType.channel);
			}
			else if(null!=(jm = pcm.Item as JoinMessage))
			{
				// Join and leave create the channel when unknown, then always flood while TTL
				// remains.
				c = addToKnownChannels(jm.channel);
				c.processJM(jm,senderNode);
				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else floodCM(pcm,senderNode);
				onNetInfoChanged(c,NetInfoEventType.channel);
			}
			else if(null!=(lm = pcm.Item as LeaveMessage))
			{
				c = addToKnownChannels(lm.channel);
				c.processLM(lm,sender);
				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else floodCM(pcm,senderNode);
				onNetInfoChanged(c,NetInfoEventType.channel);
			}
			else if(pcm.Item is GetPeersMessage)
			{
				// Answers with known peers other than the local node and the requester;
				// buildPeersCM may return null when there are none.
				senderNode.sendCM(buildPeersCM(senderNode));
			}
			else if(null!=(pm = pcm.Item as PeersMessage))
			{
				if(pm.peer!=null)
				{
					foreach(PeerAddressType pa in pm.peer)
					{
						IPEndPoint ep;
						// Literal addresses are parsed; host names are resolved by DNS and the
						// first address is taken. A parse or lookup failure throws out of
						// processCM.
						if(pa.ItemElementName==ItemChoiceType.ipaddress) ep = new IPEndPoint(IPAddress.Parse(pa.Item),pa.port);
						else ep = new IPEndPoint(Dns.GetHostByName(pa.Item).AddressList[0],pa.port);
						// Known endpoints are skipped, and addToKnownNodes also ignores
						// duplicates.
						if(!FKnownNodes.Contains(ep.ToString())) addToKnownNodes(ep);
					}
				}
			}
			else if(null!=(gcm = pcm.Item as GetCertificateMessage))
			{
				// A certificate request is answered with the local certificate when addressed to
				// the local nick. It is answered with a cached certificate when that user's is
				// held, and otherwise forwarded toward the receiver. Replies start with TTL 32.
				if(gcm.receiver!=null)
				{
					if(gcm.receiver.Equals(FLocalNickName))
					{
						chatmessage cm = new chatmessage(typeof(CertificateMessage),32,false);
						((CertificateMessage)cm.Item).receiver=new string[]{gcm.sender};
						((CertificateMessage)cm.Item).certificate=new CertificateType(FLocalNickName,FLocalX509Cert);
						senderNode.sendCM(cm);
					}
					else if(FKnownUsers.Contains(gcm.receiver) && ((CUser)FKnownUsers[gcm.receiver]).PCert!=null)
					{
						chatmessage cm = new chatmessage(typeof(CertificateMessage),32,false);
						((CertificateMessage)cm.Item).receiver=new string[]{gcm.sender};
						((CertificateMessage)cm.Item).certificate=new CertificateType(gcm.receiver,((CUser)FKnownUsers[gcm.receiver]).PCert.RawData);
						senderNode.sendCM(cm);
					}
					else sendFurther(pcm,gcm.receiver);
				}
			}
			else if(null!=(cem = pcm.Item as CertificateMessage))
			{
				// The certificate is relayed to each listed receiver that is a known user; unknown
				// nicks are dropped, and SendToUsers removes the local user.
				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else if(cem.receiver!=null)
				{
					ArrayList users = new ArrayList();
					foreach(string nick in cem.receiver)
					{
						if(null!=(u = FKnownUsers[nick] as CUser)) users.Add(u);
					}
					SendToUsers(users,pcm,0,false);
				}
			}
			else if(null!=(gkm = pcm.Item as GetKeyMessage))
			{
				// Only a request addressed to the local nick is answered, with a key message the
				// channel builds for the requesting user. An unknown channel is just registered,
				// with no reply.
				if(gkm.receiver!=null && gkm.receiver.Equals(FLocalNickName))
				{
					if(null!=(c = FKnownChannels[gkm.channel] as CChannel)) senderNode.sendCM(c.buildKM(gkm,(CUser)FKnownUsers[gkm.sender]));
					else addToKnownChannels(gkm.channel);
				}
				else sendFurther(pcm,gkm.receiver);
			}
			else if(null!=(km = pcm.Item as KeyMessage))
			{
				// A key addressed to the local nick is decrypted with the local private RSA key
				// and becomes the channel's symmetric key.
				if(km.receiver.Equals(FLocalNickName))
				{
					if(null!=(c = FKnownChannels[km.channel] as CChannel)) c.PSymKey = CEncryption.AsymDecrypt(km.key,PLocalRSAM);
					else addToKnownChannels(km.channel);
				}
				else sendFurther(pcm,km.receiver);
			}
			else if(null!=(rm = pcm.Item as RoutingMessage))
			{
				// Each advertised destination is recorded as reachable through the sending node
				// with one more hop. Example: a neighbour reporting user x at 2 hops gives a local
				// route to x via that neighbour at 3 hops.
				if(rm.destination!=null)
				{
					foreach(DestinationType dt in rm.destination)
					{
						if(FKnownUsers.Contains(dt.user)) ((CUser)FKnownUsers[dt.user]).addRoute(senderNode,dt.hops+1);
						else FKnownUsers.Add(dt.user,new CUser(dt.user,senderNode,dt.hops+1));
						onNetInfoChanged(FKnownUsers[dt.user],NetInfoEventType.user);
					}
				}
			}
			else if(null!=(mm = pcm.Item as MessageMessage))
			{
				// The text reaches the local channel only if the local user is a member. Messages
				// with a receiver list are routed to those users (the local nick excluded; unknown
				// nicks are registered but not sent to); without one they are flooded.
				if(mm.channel==null) mm.channel="";
				if(null!=(c = FKnownChannels[mm.channel] as CChannel))
				{
					if(c.PbLocalUserMember) c.processMM(mm,senderNode);
				}
				else addToKnownChannels(mm.channel);

				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else if(mm.receiver!=null)
				{
					ArrayList users = new ArrayList();
					foreach(string nick in mm.receiver)
					{
						if(!nick.Equals(PLocalNickName))
						{
							if(null!=(u = FKnownUsers[nick] as CUser)) users.Add(u);
							else addToKnownUsers(nick);
						}
					}
					SendToUsers(users,pcm,0,false);
				}
				else floodCM(pcm,senderNode);
			}
			else if(null!=(om = pcm.Item as ObscureMessage))
			{
				// Peels one onion layer. A layer addressed to the local nick is decrypted with the
				// private key and parsed. An inner obscure message is handled again locally or
				// passed along its receiver's best route; an inner MessageMessage is the core and
				// is released.
				if(om.receiver.Equals(FLocalNickName))
				{
					byte[] buf = CEncryption.AsymDecrypt(om.text,PLocalRSAM);
					chatmessage[] inner = CSerializer.parse(buf);

					if(inner[0].Item is ObscureMessage)
					{
						ObscureMessage iom = (ObscureMessage)inner[0].Item;
						if(iom.receiver.Equals(PLocalNickName)) processCM(inner[0],senderNode);
						else if(FKnownUsers.Contains(iom.receiver)) ((CUser)FKnownUsers[iom.receiver]).PBestRoute.sendCM(inner[0],false,true);
						else addToKnownUsers(iom.receiver);
					}
					else if(inner[0].Item is MessageMessage)
					{
						// The flood flag is forced on so nodes receiving the released message keep
						// spreading it.
						inner[0].flood = true;
						string text = ((MessageMessage)inner[0].Item).text.Value;
						// Empty text is only logged; this is what the timer's empty cover messages
						// reduce to at their last hop.
						if(text!=null && text!="")
						{
							try
							{
								foreach(CNode n in FKnownNodes.Values)
								{
									if(n.PbLinked && n!=PLocalNode) n.sendCM(inner[0],false,true);
								}
							}
							catch(Exception e) {Logger.Log("ConMan",1,"flooding anon MMCM",e);}
							((CChannel)FKnownChannels[""]).processMM((MessageMessage)inner[0].Item,senderNode);
						}
						else Logger.Log("ConMan" ,5,"got Obscure Msg with void MessageMessage",inner[0]);
					}
				}
				else sendFurther(pcm,om.receiver);
			}
			else
			{
				Logger.Log("ConMan" ,1,"msg type not recognized",pcm);
			}

			//learn the route back to the signer of the message
			if(pcm.Item is ASignedMessage && !(pcm.Item is ObscureMessage) && ((ASignedMessage)pcm.Item).sender!=null && ((ASignedMessage)pcm.Item).sender!=FLocalNickName)
			{
				if(null!=(u = FKnownUsers[((ASignedMessage)pcm.Item).sender] as CUser)) u.addRoute(senderNode,(uint)Math.Abs(32-pcm.ttl));
			}
		}

		public static bool PbSendRandomAnonMsgs
		{
			get
			{
				return FbSendRandomAnonMsgs;
			}
			set
			{
				FbSendRandomAnonMsgs = value;
			}
		}

		public static string PLocalNickName
		{
			get
			{
				return FLocalNickName;
			}
			set
			{
				// Ignored when the nick is already in FKnownUsers, including as a remote user, so
				// the nick stays unchanged. Clearing resets the nick only; the old CUser and its
				// table entry remain.
				if(value!=null && value!="")
				{
					if(!FKnownUsers.Contains(value)) 
					{
						FLocalNickName=value;
						FLocalUser = new CUser(value,true);
						FKnownUsers.Add(value,FLocalUser);
						Logger.Log("ConMan" ,3,"Local NickName set to "+value);
						if(FLocalRSA!=null && FLocalX509Cert!=null) FbOnlyNode = false;
					}
				}
				else
				{
					FLocalNickName = null;
					Logger.Log("ConMan" ,3,"Local NickName reset");
					FbOnlyNode = true;
				}
			}
		}

		public static int PLocalListenPort
		{
			get
			{
				return FLocalListenPort;
			}
			set
			{
				// Captures the old endpoint before StartListening replaces it, so changeLocalNode
				// can move the local node's key. If binding fails StartListening throws,
				// changeLocalNode is skipped and FLocalEndPoint stays null. Out-of-range values
				// are ignored silently.
				if(value>0 && value<65535)
				{
					FLocalListenPort=value;
					IPEndPoint LocalEP = FLocalEndPoint;
					StartListening();
					changeLocalNode(LocalEP);
				}
			}
		}

		public static RSA PLocalRSA
		{
			get
			{
				return FLocalRSA;
			}
			set
			{
				if(value!=null)
				{
					// Only keys carrying the private exponent D are accepted; exporting private
					// parameters from a public-only key may itself throw.
					RSAParameters param = value.ExportParameters(true);
					if(param.D!=null && param.D.Length>0)
					{
						FLocalRSA = value;
						Logger.Log("ConMan" ,3,"Local RSA set");
						if(FLocalNickName!=null && FLocalX509Cert!=null) FbOnlyNode = false;
					}
				}
				else
				{
					FLocalRSA = null;
					Logger.Log("ConMan" ,3,"Local RSA reset");
					FbOnlyNode = true;
				}
			}
		}

		public static RSAManaged PLocalRSAM
		{
			get
			{
				// Each read builds a fresh Mono RSAManaged copy of the private key for decryption;
				// it requires FLocalRSA to be set.
				RSAManaged r = new RSAManaged();
				r.ImportParameters(FLocalRSA.ExportParameters(true));
				return r;
			}
		}

		public static byte[] PLocalX509Cert
		{
			get
			{
				return FLocalX509Cert;
			}
			set
			{
				// Stores the raw bytes and attaches a parsed certificate to the local user's
				// entry. This looks up FLocalNickName, so the nick must be set before the
				// certificate.
				if(value!=null && value.Length>0)
				{
					FLocalX509Cert = value;
					Logger.Log("ConMan" ,3,"Local cert set");
					((CUser)FKnownUsers[FLocalNickName]).PCert=new Mono.Security.X509.X509Certificate(value);
					if(FLocalNickName!=null && FLocalRSA!=null) FbOnlyNode = false;
				}
				else
				{
					FLocalX509Cert = null;
					Logger.Log("ConMan" ,3,"Local cert reset");
					FbOnlyNode = true;
				}
			}
		}

		public static CUser PLocalUser
		{
			get
			{
				return FLocalUser;
			}
		}

		public static IPEndPoint PLocalNodeName
		{
			get
			{
				return FLocalEndPoint;
			}
		}


		public static CNode PLocalNode
		{
			get
			{
				// Depends on FLocalEndPoint, which only StartListening sets; before listening
				// starts there is no local node to look up.
				return (CNode)FKnownNodes[FLocalEndPoint.ToString()];
			}
		}

		/// <summary>
		/// These getters expose the live synchronized tables; callers that enumerate them need a
		/// clone or a SyncRoot lock.
		/// </summary>
		public static Hashtable PKnownChannels
		{
			get
			{
				return FKnownChannels;
			}
		}

		public static Hashtable PKnownNodes
		{
			get
			{
				return FKnownNodes;
			}
		}

		public static Hashtable PKnownUsers
		{
			get
			{
				return FKnownUsers;
			}
		}


		//sends a cm further along the nicknames route, regardless of owner
		private static void sendFurther(chatmessage pcm,string receiver)
		{
			try
			{
				// Stops at TTL 0. An unknown receiver is registered as a user with no route and
				// the message is dropped. Send errors are logged, not thrown.
				if(pcm.ttl==0) Logger.Log("ConMan" ,2,"ttl reached 0",pcm);
				else
				{
					if(FKnownUsers.Contains(receiver)) ((CUser)FKnownUsers[receiver]).PBestRoute.sendCM(pcm,false);
					else addToKnownUsers(receiver);
				}
			}
			catch(Exception e) {Logger.Log("ConMan" ,1,"error while sending CM further",pcm,e);}
		}

		/// <summary>
		/// Asks each user to rebuild its routes; an exception ends the loop and is ignored, and the
		/// log line is still written.
		/// </summary>
		private static void RepairRoutingTables()
		{
			try
			{
				foreach(CUser u in FKnownUsers.Values)
				{
					u.RepairRouting();
				}
			}
			catch{}
			Logger.Log("ConMan" ,3,"Repaired local routing tables");

		}

		private static chatmessage buildRoutingCM(CNode forNode)
		{
			// TTL 1 keeps the table with the direct neighbour. Users whose best route is that
			// neighbour are left out, so it is not told about routes through itself. Returns null
			// when nothing remains.
			chatmessage cm = new chatmessage(typeof(RoutingMessage),1,false);
			ArrayList dests = new ArrayList();

			try
			{
				foreach(CUser u in FKnownUsers.Values)
				{
					if(u.PBestRoute!=forNode) dests.Add(new DestinationType(u.PNick,u.PBestRouteHops));
				}
			}
			catch{}

			((RoutingMessage)cm.Item).destination = (DestinationType[])dests.ToArray(typeof(DestinationType));
			Logger.Log("ConMan" ,4,"Built RoutingCM for "+forNode);
			return dests.Count>0?cm:null;
		}
	
		private static void StartListening()
		{
			try 
			{
				if(FLocalListeningSocket!=null)
				{
					// Closing the old listener makes its pending accept fail in EndAccept, which
					// ends that accept chain; errors here are ignored.
					FLocalListeningSocket.Shutdown(SocketShutdown.Both);
					FLocalListeningSocket.Close();
				}
			} catch {}
	
			FLocalListeningSocket = null;
			// Binds to all IPv4 interfaces on the configured port, with a backlog of 10.
			FLocalEndPoint = new IPEndPoint(IPAddress.Any, FLocalListenPort);
			FLocalListeningSocket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);		
			try
			{
				FLocalListeningSocket.Bind(FLocalEndPoint);
				FLocalListeningSocket.Listen(10);
			}
			catch(Exception e)
			{
				FLocalListeningSocket = null;
				FLocalEndPoint = null;
				Logger.Log("ConMan" ,1,"Listening on port "+FLocalListenPort+" failed:"+e);
				throw new ENetException("Listening on port "+FLocalListenPort+" failed");
			}
			// Starts the accept chain; each NewInboundConnection call re-arms BeginAccept on the
			// current listener.
			FLocalListeningSocket.BeginAccept(new AsyncCallback(NewInboundConnection),FLocalListeningSocket);
			Logger.Log("ConMan" ,3,"Listening on port "+FLocalListenPort);
		}

		private static void NewInboundConnection(IAsyncResult ar)
		{
			Socket peer;
	
			try 
			{
				peer = ((Socket)ar.AsyncState).EndAccept(ar);
			} 
			catch 
			{ //listeningSocket was closed
				return;
			}
	
			Logger.Log("ConMan" ,0,"Got connection from "+peer.RemoteEndPoint);
			CNode n;
			// A connection from an endpoint already known reuses that node's object; otherwise a
			// node is created around the accepted socket.
			if(null!=(n = FKnownNodes[peer.RemoteEndPoint.ToString()] as CNode)) n.openSocket(peer);
			else addToKnownNodes(peer);
	
			//accept mor connections
			FLocalListeningSocket.BeginAccept(new AsyncCallback(NewInboundConnection),FLocalListeningSocket);
		}

		/// <summary>
		/// Raised for every node state change. It recounts linked non-local nodes under the table
		/// lock and, when none remain and e is null, reconnects unless in node-only mode.
		/// </summary>
		private static void NodeStateChanged(object sender, EventArgs e)
		{
			onNetInfoChanged(sender,NetInfoEventType.node);
			
			byte count = 0;			//number of nodes linked, not events
			lock(FKnownNodes.SyncRoot) foreach(CNode n in FKnownNodes.Values) if(n.PbLinked && !n.FbLocal) count++;
			FConnCount = count;

			Logger.Log("ConMan" ,4,"state changed for node "+sender);

			if(!FbOnlyNode && FConnCount==0 && e==null)	//lost links, not a link closed on purpose
				globalConnect();
		}

		//gets called when something about the network has changed, eg a new node found, node linked etc
		//raises a NetInfoChanged event
		private static void onNetInfoChanged(object sender, NetInfoEventType niet)
		{
			Logger.Log("ConMan" ,3,niet+"-InfoChanged: "+sender);
			NetInfoChangedEventArgs nic = new NetInfoChangedEventArgs(niet);
			// Each handler runs on its own thread-pool call, because BeginInvoke on a delegate
			// only works with a single target.
			if(EvNetInfoChanged!=null)	//BeginInvoke takes one target at a time
				foreach(DNetInfoChangedEventHandler h in EvNetInfoChanged.GetInvocationList()) h.BeginInvoke(sender,nic,null,null);
		}
		

		//builds a PeersMessage to tell connected node about local peers
		private static chatmessage buildPeersCM(CNode forNode)
		{
			// TTL 1, for the requesting neighbour only. Lists every node except the local one and
			// the requester, in IP-address form; returns null when empty.
			chatmessage cm = new chatmessage(typeof(PeersMessage),1,false);
			ArrayList peers = new ArrayList();

			try
			{
				foreach(CNode n in FKnownNodes.Values)
				{
					if(n!=PLocalNode && n!=forNode)
						peers.Add(new P2Pc.io.PeerAddressType(n.PNodeName.Address.ToString(),ItemChoiceType.ipaddress,n.PNodeName.Port));
				}
			}
			catch{}

			((PeersMessage)cm.Item).peer = (P2Pc.io.PeerAddressType[])peers.ToArray(typeof(P2Pc.io.PeerAddressType));
			Logger.Log("ConMan" ,4,"Built PeersCM for "+forNode);
			return peers.Count>0?cm:null;
		}


		//gets called at times to check stale channels and send routing cms to nodes
		private static void OnTimerEvent(object source, ElapsedEventArgs e)
		{
			// Channels the local user has joined that have been quiet for over 50 seconds are
			// re-announced. They are flooded with a null sender, so sends are allowed while
			// offline.
			if(!FbOnlyNode)
			{
				ArrayList toSend = new ArrayList();

				try
				{
					//build chanMSGs for channels where local user is member and about <need>to expire
					foreach(CChannel c in FKnownChannels.Values)
					{
						if(c.PName!="" && c.PbLocalUserMember && (DateTime.Now-c.PLastChannelMessage).TotalSeconds>50) 
							toSend.Add(c.buildChannelCM());
					}
				}
				catch(Exception ex) {Logger.Log("ConMan",5,"Exc while buidling CH CMs",ex);}

				try
				{
					//send
					foreach(chatmessage cm in toSend)
					{
						floodCM(cm,null);
					}
				}
				catch(Exception ex) {Logger.Log("ConMan",5,"Exc while sending CH CMs",ex);}
			}

			try
			{
				// Routing tables go to every linked neighbour, in node-only mode too.
				foreach(CNode n in FKnownNodes.Values)
				{
					if(n!=PLocalNode && n.PbLinked)
						n.sendCM(buildRoutingCM(n));
				}
			}
			catch(Exception ex) {Logger.Log("ConMan",5,"Exc while sending Routing CMs",ex);}

			CKnownMsgs.deleteOld();

			try
			{
				// Iterates a copy so removing stale channels does not break the enumeration.
				Hashtable cpy = (Hashtable)FKnownChannels.Clone();
				foreach(CChannel c in cpy.Values)
				{
					// Uses the minutes component of the elapsed time; for example 4 minutes 10
					// seconds gives 4 and the channel is removed. The empty public channel is
					// never removed here.
					if(c.PName!="" && (DateTime.Now-c.PLastChannelMessage).Minutes>3)
					{
						FKnownChannels.Remove(c.PName);
						Logger.Log("ConMan" ,5,"Deleted stale CH "+c.PName);
					}
				}
			}
			catch(Exception ex) {Logger.Log("ConMan",5,"Exc while deleting stale CH",ex);}

			// Next(100) yields 0 to 99, so 95 to 99 pass: 5 ticks in 100, about once every 200
			// seconds on average.
			if(FbSendRandomAnonMsgs && new Random().Next(100)>94)
			{
				sendAnonMsg("");
			}

			Logger.Log("ConMan" ,5,"Timer fired");
		}


		//connects to as many nodes as required
		public static void globalConnect()
		{
			// Aims for min(4, known nodes minus one); the minus one allows for the local node's
			// own entry. Metric levels are walked from 10 down to 0, opening every unlinked node
			// at each level, so a level is finished even past the target. FConnCount itself is
			// updated later by NodeStateChanged. Example: 3 remote nodes give a target of 3.
			if(FConnCount>4) return;
			Logger.Log("ConMan" ,3,"Connecting all");
			int metric = 10;
			int connected = 0;
	
			try
			{
				while(connected<Math.Min(4,FKnownNodes.Count-1))
				{
					foreach(CNode n in FKnownNodes.Values)
					{
						if(n.FMetric==metric && !n.PbLinked)
						{
							n.openLink();
							connected++;
						}
					}
					if(--metric<0) break;
				}
			}
			catch(Exception e) {Logger.Log("ConMan",2,"Error Connecting all",e);}
		}

		//disconnects from all nodes
		public static void globalDisConnect()
		{
			Logger.Log("ConMan" ,3,"Disconnecting all");
			try
			{
				// closeLink runs on every entry, including the local node. The first exception
				// skips the remaining nodes, and the count is zeroed regardless.
				foreach(CNode n in FKnownNodes.Values)
				{
					n.closeLink();
				}
			}
			catch(Exception e) {Logger.Log("ConMan",2,"Error DisConnecting all",e);}
			finally
			{
				FConnCount = 0;
			}
		}


		//adds a new node to the nodes found, expects endpoint, returns node
		public static CNode addNode(IPEndPoint endPoint)
		{
			Logger.Log("ConMan" ,3,"adding node "+endPoint);
			return addToKnownNodes(endPoint);
		}

		//removes a node from the known nodes
		public static void remNode(INode node)
		{
			Logger.Log("ConMan" ,3,"removing node "+node);
			// Removed by the same endpoint-string key used when nodes are added.
			FKnownNodes.Remove(node.PNodeName.ToString());
		}

		
		//creates a new local channel, sends ChanMsg to whole net, returns IChannel interface to it
		public static IChannel createChannel(string name)
		{
			// The local user joins the new channel. If the name already exists, that channel is
			// returned and its announcement is still flooded.
			CChannel chan = addToKnownChannels(name,false,true);
			floodCM(chan.buildChannelCM(),null);
			return chan;
		}

		//creates a new local channel, sends ChanMsg to whole net, returns IChannel interface to it
		public static IChannel createChannel(string name, bool pbClosed)
		{
			CChannel chan = addToKnownChannels(name,pbClosed,true);
			floodCM(chan.buildChannelCM(),null);
			return chan;
		}

		//sends a certificate request for a user along its best route
		public static void sendGetCertificateMsg(IUser User)
		{
			if(FbOnlyNode)
			{
				Logger.Log("ConMan" ,3,"cannot send signed GetCertCM in only NodeMode for "+User.PNick);
				throw new ENetException("cannot get Cert in NodeOnly Mode");
			}
			// First call sends the request and marks it pending. A second call while pending
			// clears the flag and throws, letting the caller proceed without the certificate; the
			// next call sends again.
			if(!User.PbGCMPending)
			{
				Logger.Log("ConMan" ,3,"trying to get cert for "+User.PNick);
				chatmessage cm = new chatmessage(typeof(GetCertificateMessage),32,false);
				((GetCertificateMessage)cm.Item).receiver=User.PNick;
				User.PBestRoute.sendCM(cm);
				User.PbGCMPending = true;
			}
			else
			{
				Logger.Log("ConMan" ,3,"GetCertCM already pending for "+User.PNick+",accepting temp.");
				User.PbGCMPending = false;
				throw new ENetException("Cert already pending...");
			}
		}
		
		//sends the local certificate to a user
		public static void sendCertificateMsgTo(string strUser)
		{
			// Unknown nicks are ignored.
			if(FKnownUsers.Contains(strUser)) sendCertificateMsgTo((IUser)FKnownUsers[strUser]);
		}

		public static void sendCertificateMsgTo(IUser User)
		{
			if(FbOnlyNode)
			{
				Logger.Log("ConMan" ,3,"cannot send CertCM without local user to "+User.PNick);
				return;
			}

			Logger.Log("ConMan" ,3,"sending local cert to "+User.PNick);
			chatmessage cm = new chatmessage(typeof(CertificateMessage),32,false);
			((CertificateMessage)cm.Item).receiver=new string[]{User.PNick};
			((CertificateMessage)cm.Item).certificate=new CertificateType(FLocalNickName,FLocalX509Cert);
			// Requires a route to the user; the certificate goes out with TTL 32 along its best
			// route.
			User.PBestRoute.sendCM(cm);
		}

		//adds a new user to the known users
		public static CUser addToKnownUsers(string name)
		{
			// Null names give null; an existing nick returns the stored user without raising an
			// event.
			if(name==null) return null;
			if(FKnownUsers.Contains(name)) return (CUser)FKnownUsers[name];
			CUser newUser = new CUser(name);
			FKnownUsers.Add(name,newUser);
			onNetInfoChanged(newUser,NetInfoEventType.user);
			return newUser;
		}

		//adds a new channel to the known channels
		public static CChannel addToKnownChannels(string name)
		{
			return addToKnownChannels(name,false,false);
		}

		//adds a new channel to the known channels
		public static CChannel addToKnownChannels(string name, bool pbClosed)
		{
			return addToKnownChannels(name,pbClosed,false);
		}

		//adds a new channel to the known channels
		public static CChannel addToKnownChannels(string name, bool pbClosed, bool join)
		{
			// Same rule for channels: null gives null, and a duplicate returns the existing
			// channel with no event, whatever pbClosed and join were.
			if(name==null) return null;
			if(FKnownChannels.Contains(name)) return (CChannel)FKnownChannels[name];
			CChannel newChan = new CChannel(name,pbClosed,join);
			FKnownChannels.Add(name,newChan);
			onNetInfoChanged(newChan,NetInfoEventType.channel);
			return newChan;
		}

		//adds a new channel to the known channels depending on a cm
		public static CChannel addToKnownChannels(ChannelMessage chanm)
		{
			// Looks up by the message's channel name but stores under the new channel's PName.
			if(FKnownChannels.Contains(chanm.channel)) return (CChannel)FKnownChannels[chanm.channel];
			CChannel newChan = new CChannel(chanm);
			FKnownChannels.Add(newChan.PName,newChan);
			onNetInfoChanged(newChan,NetInfoEventType.channel);
			return newChan;
		}

		//adds a new node to the known nodes, expects endpoint, returns node
		public static CNode addToKnownNodes(IPEndPoint ep)
		{
			if(ep==null) return null;
			if(FKnownNodes.Contains(ep.ToString())) return (CNode)FKnownNodes[ep.ToString()];
			CNode newNode = new CNode(ep);
			FKnownNodes.Add(ep.ToString(),newNode);
			newNode.EvStateChanged += new DNodeChangedEventHandler(NodeStateChanged);
			onNetInfoChanged(newNode,NetInfoEventType.node);
			return newNode;
		}

		//used to change node name after changing listening port,returns new node
		public static CNode changeLocalNode(IPEndPoint Oldep)
		{
			// If the new local endpoint is already a key, that node is returned and the old key
			// stays. Otherwise the old key is dropped and a local-flagged node is added under
			// FLocalEndPoint. Any exception is swallowed and null returned. On first start Oldep
			// is null, and the node is just added.
			CNode newN = null;
			try
			{
				if(Oldep!=null)
				{
					if(FKnownNodes.Contains(FLocalEndPoint.ToString()))
						return (CNode)FKnownNodes[FLocalEndPoint.ToString()];
					FKnownNodes.Remove(Oldep.ToString());
				}
				newN = new CNode(true);
				FKnownNodes.Add(FLocalEndPoint.ToString(),newN);
				onNetInfoChanged(newN,NetInfoEventType.node);
			}
			catch(Exception){}
			return newN;
		}

		//adds a new node to the known nodes, expects socket, returns node
		public static CNode addToKnownNodes(Socket s)
		{
			string name = s.RemoteEndPoint.ToString();	//the link may close the socket at once
			if(FKnownNodes.Contains(name)) return (CNode)FKnownNodes[name];
			CNode newNode = new CNode(s);
			FKnownNodes.Add(name,newNode);
			newNode.EvStateChanged += new DNodeChangedEventHandler(NodeStateChanged);
			onNetInfoChanged(newNode,NetInfoEventType.node);
			return newNode;
		}

		//floods a chatmessage to all known nodes, skipping the sender node
		public static void floodCM(chatmessage pcm,CNode sender)
		{
			CNode n;
			try
			{
				// Only messages flagged for flooding with TTL left are sent. Each node's failure
				// is logged separately so one bad link does not stop the rest. The second argument
				// is true only for locally originated messages.
				if(pcm.flood && pcm.ttl>0)
				{
					foreach(DictionaryEntry de in (Hashtable)FKnownNodes.Clone())	//a copy: links add nodes meanwhile
					{
						try
						{
							n=(CNode)de.Value;
							if(n!=PLocalNode && n.PbLinked && n!=sender)
								n.sendCM(pcm,sender==null);		//allow sending while offline if sent locally
						}
						catch(Exception e) {Logger.Log("ConMan",1,"Error sending CM to Node",pcm,e);}
					}
				}
			}
			catch(Exception e) { Logger.Log("ConMan",1,"Error flooding CM",pcm,e);}
		}

		//sends a cm to all nodes from which users given are reachable
		public static void SendToUsers(ICollection pToUsers, chatmessage cm, int level, bool pNew)
		{
			ArrayList users, nicks, temp;
			CNode n;

			// Receivers are grouped by their best-route node, and one copy goes to each node with
			// its receiver array rewritten to that group. An empty collection returns at once
			// unless the message is multicast, in which case nothing is sent.
			if(pToUsers.Count==0 && !(cm.Item is AMulticastMessage)) return;  //ignore for non-multi without receivers

			// Counts attempts: the first call raises level to 1 and repair retries raise it to 2
			// and 3; a fourth pass throws.
			if((level=level+1)>3) throw new ENetException("Routing table inconsistent and repair failed!");
			users = new ArrayList(pToUsers);
			// The local user is never routed outward.
			if(users.Contains(FLocalUser)) users.Remove(FLocalUser);
			nicks = new ArrayList();
			temp = new ArrayList();

			foreach(DictionaryEntry de in (Hashtable)FKnownNodes.Clone())	//a copy: links add nodes meanwhile
			{
				try
				{
					n=(CNode)de.Value;
					nicks.Clear();
					temp.Clear();

					// Users whose best route is an unlinked node stay in the list, which triggers
					// the repair and retry below.
					if(n.PbLinked)					//only if node is linked
					{
						//add all users affected to list
						foreach(CUser w in users)
						{
							try
							{
								if(w.PBestRoute==n) 
								{
									nicks.Add(w.PNick);
									temp.Add(w);
								}
							}
							catch(Exception ex) {Logger.Log("ConMan",1,"Error sending to user"+w.PNick+" omitting receiver", cm, ex);}
						}

						//send
						if(nicks.Count>0)
						{
							((P2Pc.io.AMulticastMessage)cm.Item).receiver = (string[])nicks.ToArray(typeof(string));
							n.sendCM(cm,pNew);
						}

						//remove sent to users
						foreach(CUser w in temp) users.Remove(w);
					}
				}
				catch(Exception e) {Logger.Log("ConMan",1,"Error while routing to node",cm,e);}
			}

			//check if none was reachable
			if(users.Count>0)
			{
				// Users still unreached after one pass cause the routing tables to be rebuilt
				// before only those users are retried.
				Logger.Log("ConMan" ,2,"Inconsistent Routing table");
				RepairRoutingTables();
				SendToUsers(users,cm,level,pNew);
			}
		}

		//sends an anon msg to n random exising users
		public static void sendAnonMsg(string pMsg)
		{
			// Builds an onion over 3 to 5 users who hold a certificate, picked at random with
			// repeats allowed. The serialized MessageMessage is encrypted to each chosen user in
			// turn and wrapped in an ObscureMessage addressed to them. The last user chosen forms
			// the outer layer and is sent to along its best route, and the first user's layer
			// releases the message.
			ArrayList list = new ArrayList();
			Random r = new Random();
			// The upper bound of Next is exclusive, so limit is 3, 4 or 5.
			int limit = r.Next(3,6);
			Hashtable known = (Hashtable)FKnownUsers.Clone();	//a copy: links add users meanwhile
			CUser[] users = new CUser[known.Count];
		
			Logger.Log("ConMan" ,3,"building anon msg with "+limit+" links");

			known.Values.CopyTo(users,0);

			bool bCertKnown = false;
			foreach(CUser w in users)
			{
				if(w!=null && w.PCert!=null) bCertKnown = true;
			}
			// Without at least one certificate the random selection loop below could never fill
			// the list.
			if(!bCertKnown) return;

			while(list.Count<limit) 
			{
				int select = r.Next(users.Length);
				if(users[select].PCert!=null) list.Add(users[select]);
			}

			chatmessage pcm = new chatmessage(typeof(MessageMessage),32,false), fcm=pcm;
			MessageMessage mm = (MessageMessage)pcm.Item;
			mm.text = new MessageMessageText();
			mm.text.Value=pMsg;
			byte[] buf = null;

			try
			{
				buf = P2Pc.io.CSerializer.build(pcm,false);
			}
			catch(Exception e) 
			{
				Logger.Log("ConMan",4,"Error ser. MM CM",pcm,e);
				return;
			}

			CUser dest=null;
			foreach(CUser u in list)
			{
				if(u.PCert!=null)
				{
					Logger.Log("ConMan" ,4,"building obscure msg for "+u.PNick);
					try
					{
						buf = P2Pc.io.CEncryption.AsymEncrypt(buf,u.PRSAM);
					}
					catch(Exception e) 
					{
						Logger.Log("ConMan",4,"Error while enc. obscure msg ",e);
						throw new EEncryptingException("Error while enc. obscure msg:"+e);
					}

					fcm = new chatmessage(typeof(ObscureMessage),32,false);
					((ObscureMessage)fcm.Item).receiver=u.PNick;
					((ObscureMessage)fcm.Item).text = buf;
					try
					{
						buf = P2Pc.io.CSerializer.build(fcm,false);
					}
					catch(Exception e) 
					{
						Logger.Log("ConMan",4,"Error while ser. obscure msg ",e);
						throw new EXMLParsingException("Error while enc. obscure msg:"+e);
					}

					dest = u;
				}
			}

			//fcm should be outer ObscureMsg
			fcm.ttl = r.Next(28,33);
			// dest holds the last user wrapped, which matches the outermost layer.
			dest.PBestRoute.sendCM(fcm,false,true);
		}

		[System.Xml.Serialization.XmlRootAttribute("peers-info",Namespace="http://www.peers.example/peers-info", IsNullable=false)]
		public class PeersInfo
		{

			[System.Xml.Serialization.XmlElementAttribute("peer")]
			public NodeSerBase[] peer;

			public PeersInfo()
			{
			}

			/// <summary>
			/// The local node is removed first, so only remote endpoints and their metrics are
			/// saved.
			/// </summary>
			public PeersInfo(ICollection nodes)
			{
				ArrayList all = new ArrayList(nodes);
				if(all.Contains(CConMan.PLocalNode)) all.Remove(CConMan.PLocalNode);
				ArrayList pers = new ArrayList();
				foreach(CNode n in all)
				{
					pers.Add(new NodeSerBase(n.PNodeName.ToString(),n.FMetric));
				}
				peer=(NodeSerBase[])pers.ToArray(typeof(NodeSerBase));
			}
		}

		/// <summary>
		/// Public fields and a parameterless constructor are what XmlSerializer needs to write and
		/// read each entry.
		/// </summary>
		public class NodeSerBase
		{
			public NodeSerBase()
			{
			}

			public NodeSerBase(string a, int m)
			{
				Address = a;
				Metric = m;
			}

			public string Address;
			public int Metric;
		}
	}
}
