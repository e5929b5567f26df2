namespace P2Pc.net {

    using System;
    using System.Xml.Serialization;
    using System.Net.Sockets;
    using System.Net;
    using P2Pc.io;
    using P2Pc.util;


    /// <summary>
    /// Representation of a neighbourg node of our peer.
    /// </summary>
    public class CNode : INode, IAbstractNetInfo {
        [XmlIgnore()]
        CLink FLink;
        [XmlIgnore()]
        DateTime FLastRoutingCM;
        [XmlIgnore()]
        DateTime FLastRecvCM;
        [XmlIgnore()]
        IPEndPoint FRemoteEndPoint;
        public int FMetric;

        private DNodeChangedEventHandler FStateChanged;
        bool FbCreating = false;
        public bool FbLocal = false;

        /// <summary>
        /// initialize values
        /// </summary>
        public CNode() {

            FLastRecvCM = DateTime.Now;
            FLastRoutingCM = DateTime.Now;
        }

        /// <summary>
        /// Initializes a new instance of the CNode class from an accepted socket.
        /// </summary>
        /// <param name="ps">the connected socket to our node</param>
        public CNode(Socket ps)
            :this() {
            if(ps.Connected) {
                // Set around the link creation so that ConnStateChanged treats every call made
                // meanwhile as a connect, never as a lost link.
                FbCreating = true;
                FRemoteEndPoint = (IPEndPoint)ps.RemoteEndPoint; // read first: the peer may close the link at once
                FLink = new CLink(ps, this);
                FLink.EvStateChanged += new DLinkChangedEventHandler(ConnStateChanged);
                //someone knows us but us dont him let him penetrate us (or let 
                //us penetrate him) [he knows us beause we know him]
                FMetric = 5;
                FbCreating = false;
            } else
                throw new ENetException("Socket not connected");

        }

        /// <summary>
        /// Initializes a new instance of CNode using a given destination
        /// </summary>
        /// <param name="pEP">the IPEndPoint of the destination</param>
        public CNode(IPEndPoint pEP, int pM)
            : this() {
            FRemoteEndPoint = pEP;
            FMetric = pM;
        }

        /// <summary>
        /// The default metric of 5 lies between the floor of -1 and the cap of 10, the same as for
        /// an accepted socket.
        /// </summary>
        public CNode(IPEndPoint pEP) : this(pEP, 5) {
        }

        public CNode(bool blocal)
            : this() {
            if(blocal) {
                FbLocal = true;
                FRemoteEndPoint = CConMan.PLocalNodeName;
                //Local Nodes are REALLY better than remote ;)
                FMetric = 10;
            }
        }

        /// <summary>
        /// releases the link
        /// </summary>
        ~CNode() {
            FLink = null;
        }

        #region Helpers
        /// <summary>
        /// An eventhandler that will be raised by a node if its state changes
        /// </summary>
        public event DNodeChangedEventHandler EvStateChanged {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                FStateChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                FStateChanged -= value;
            }
        }
        #endregion

        /// <summary>
        /// sends a chatmessage to this node
        /// </summary>
        /// <param name="pcm">the chatmessage to be sent</param>
        public void sendCM(chatmessage pcm) {
            sendCM(pcm, true);
        }

        /// <summary>
        /// pNew both signs the message and gives it a message ID.
        /// </summary>
        public void sendCM(chatmessage pcm, bool pNew) {
            sendCM(pcm, pNew, pNew);
        }

        public void sendCM(chatmessage msg, bool pSign, bool pMID) {
            if (msg == null) {
                Logger.Log("Node:"+FRemoteEndPoint,2,"tried to send nullCM");
                return;
            }
            // The local node has no socket, so messages to it go straight to CConMan.
            if (FbLocal) {
                CConMan.processCM(msg, this);
                return;
            }
            if (!PbLinked) {
                Logger.Log("Node:"+FRemoteEndPoint, 2, "tried to send CM to not linked node", msg);
                return;
            }
            // Routing messages to one node are limited to one per second. An extra one is logged
            // and dropped, not queued, and no state change is raised.
            if(msg.Item is RoutingMessage && (DateTime.Now - FLastRoutingCM).TotalSeconds < 1) {
                Logger.Log("Node:"+FRemoteEndPoint, 2, "Too short intervall 4 RoutingCM", msg);
            }
            else {
                if(msg.Item is RoutingMessage) FLastRoutingCM = DateTime.Now;

                try {
                    FLink.sendCM(msg,pSign,pMID);
                }
                catch (Exception ex) {
                    // A failed send drops the link, so PbLinked turns false. The event below still
                    // fires with null args, which CConMan treats as a lost link.
                    Logger.Log("Node:" + FRemoteEndPoint, 1, "Send to Node failed:" + ex, msg);
                    if (FLink != null) FLink.Close();
                    FLink = null;
                }
                if(FStateChanged != null) FStateChanged(this, null);
            }
        }

        /// <summary>
        /// takes over a connected socket oobtained from 4 example the listener
        /// </summary>
        /// <param name="ps">our Socket</param>
        public void openSocket(Socket ps) {
            FLink = new CLink(ps, this);
            FLink.EvStateChanged += new DLinkChangedEventHandler(ConnStateChanged);
            if(FStateChanged != null) FStateChanged(this, null);
        }

        /// <summary>
        /// Opens a peer connection to the node's FRemoteEndPoint.
        /// </summary>
        public void openLink() {
            if (FbLocal) return;
            FLink = new CLink(FRemoteEndPoint, this);
            FLink.EvStateChanged += new DLinkChangedEventHandler(ConnStateChanged);
        }

        /// <summary>
        /// closes the connection
        /// </summary>
        public void closeLink() {
            if(FbLocal) return;
            if(FLink != null) {
                FLink.Close();
                FLink = null;
                // EventArgs.Empty marks a deliberate close. CConMan reconnects only on null args.
                if(FStateChanged != null) FStateChanged(this, EventArgs.Empty);	//closed on purpose
                Logger.Log("Node:"+FRemoteEndPoint,4,"closed link");
            }
        }

        /// <summary>
        /// Evaluates and decodes the specified chatmessage pcm and performs the
        /// requested actions. 
        /// </summary>
        /// <param name="pcm">the chatmessage to be processed</param>
        /// <param name="sender">the sender of the message</param>
        public void processCM(chatmessage pcm, IAbstractNetInfo sender) {
            // Refreshed for every message, even a dropped hello or a quit.
            FLastRecvCM = DateTime.Now;
            Logger.Log("Node:"+FRemoteEndPoint, 5, "processing CM",pcm);

            HelloMessage hm;
            if(null != (hm = pcm.Item as HelloMessage)) {
                if(hm.version != 2) {
                    FLink = null; //close decays useless helpers... xD
                    if(FStateChanged != null) FStateChanged(this, null);
                    return;
                } else {
                    CConMan.processCM(pcm, this);
                }
            } else if(pcm.Item is QuitMessage) {
                FLink = null; //close decays useless helpers... xD
                if(FStateChanged != null) FStateChanged(this, null);
            } else
                CConMan.processCM(pcm, this);
        }

        #region IPlugin
        /// <summary>
        /// prints the state of the Node
        /// </summary>
        /// <returns>a human readable string containing the object data</returns>
        public override string ToString() {
            return "Node{" + (FRemoteEndPoint != null ? FRemoteEndPoint.ToString() : "") + ",lnk=" + PbLinked +
                ",mtr=" + FMetric + (PbLinked && FLink != null ? ",Rx=" + FLink.PTrafficRx + ",Sx=" + FLink.PTrafficSx : "") + "}";
        }
        #endregion



        #region IProperties

        /// <summary>
        /// forces connecting or disconnecting the node
        /// </summary>
        public bool PbLinked {
            get {
                // The local node always counts as linked.
                return FbLocal || (FLink != null ? FLink.PbConnected : false);
            }
            set {
                if(value)
                    openLink();
                else
                    closeLink();
            }
        }

        /// <summary>
        /// Gets the CLink object.
        /// </summary>
        public CLink PLink {
            get { return FLink; }
        }

        /// <summary>
        /// Gets the RemoteEndPoint object.
        /// </summary>
        public IPEndPoint PNodeName {
            get { return FRemoteEndPoint; }
        }

        /// <summary>
        /// Gets the time of the last recieved CM.
        /// </summary>
        public DateTime PLastRecvCM {
            get { return FLastRecvCM; }
        }
        #endregion

        #region Private Helpers

        public void ConnStateChanged(object sender, EventArgs e) {
            if(!FbCreating && (FLink == null || !FLink.PbConnected)) {
                //lost Connection
                if(FLink != null) FLink.Close();
                FLink = null;
                // Each lost link lowers the metric by one, floored at -1. LoadKnownNodes skips
                // nodes saved at -1, and globalConnect never scans below 0, so it never reopens
                // such a node. For example, 0 drops to -1 and stays there.
                FMetric--;
                if(FMetric < -1) FMetric = -1;
            } else {
                // While FbCreating is set, FLink may not be assigned yet, so the link is taken
                // from the event sender. Any call made during construction counts as a connect.
                if(FbCreating)
                    FLink = (CLink)sender;
                // Each connect raises the metric by one, capped at 10. That is the value of the
                // local node and the first metric globalConnect scans.
                FMetric++;
                if(FMetric > 10) FMetric = 10;

                // Version 2 is the only value processCM accepts. A peer that sends any other
                // version has its link dropped.
                chatmessage helloMessage = new chatmessage(typeof(HelloMessage), 1, false);
                ((HelloMessage)helloMessage.Item).version = 2;
                ((HelloMessage)helloMessage.Item).greeting = "Greetings from the third Planet!";
                sendCM(helloMessage, true);
                sendCM(new chatmessage(typeof(GetPeersMessage), 1, false), true);
                Logger.Log("Node:" + FRemoteEndPoint, 4, "Opened link");
            }
            if(FStateChanged != null)
                FStateChanged(this, null);
        }
        #endregion
    }
}
