namespace P2Pc.net {
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Security.Cryptography;
    using System.Text;

    using P2Pc.io;
    using P2Pc.util;



    /// <summary>
    /// A class packing Sockets up to an asynchrone, stateable and loggable link
    /// that parses bytes to UDPChatMessages and serializes messages into bytes on
    /// a Socket. This class is for internal use.
    /// </summary>
    public class CLink : ILink, IAbstractNetInfo {
        #region Variables
        private Socket FSocket;
        /// <summary>
        /// Byte counters. FiRx is written by the receive thread, and FiSx is written under the send
        /// lock.
        /// </summary>
        private volatile int FiRx;
        private volatile int FiSx;
        private DateTime FConnectedSince;
        private IPEndPoint FRemoteEndPoint;
        private Thread FThisThread;
        private CNode FFatherNode;
        private RNGCryptoServiceProvider FRNGcsp;
        private ASCIIEncoding FAsciiEnc;
        private DLinkChangedEventHandler FStateChanged;
        #endregion

        #region helpers
        /// <summary>
        /// An eventhandler that will be raised if the state of the link changes
        /// </summary>
        public event DLinkChangedEventHandler EvStateChanged {
            // Synchronized methods lock on this, the same lock sendCM holds, so subscribing or
            // unsubscribing waits for any send in progress.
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
        /// Cleared by Close so that the receive loop and its error handler stop.
        /// </summary>
        private bool FbStayConnected = true;
        /// <summary>
        /// 0x1000000 is 16,777,216 bytes. A larger announced size ends the link before any buffer
        /// is allocated.
        /// </summary>
        private const int FMaxMsgSize = 0x1000000; // 16 MB, far above the largest chatmessage

        /// <summary>
        /// Initializes a new instance of CLink (for serializiation usage only)
        /// </summary>
        public CLink() {
        }

        /// <summary>
        /// Initializes a new instance of the CLink class from an accepted socket.
        /// </summary>
        /// <param name="ps">the connected socket to our node</param>
        public CLink(Socket ps,CNode pFather) {
            // The socket is already connected, so the receive thread starts at once. The remote
            // end point is set first because the thread's log lines use it.
            FFatherNode = pFather;
            FRNGcsp = new RNGCryptoServiceProvider();
            FAsciiEnc = new ASCIIEncoding();
            FSocket = ps;
            FConnectedSince = DateTime.Now;
            FRemoteEndPoint = (IPEndPoint) ps.RemoteEndPoint;
            FThisThread = new Thread(ThreadProc);//rxThread
            FThisThread.Start();
            Logger.Log("Link:"+FRemoteEndPoint,4,"connected!");
            pFather.ConnStateChanged(this, null);

        }

        /// <summary>
        /// Initializes a new instance of CLink using a given destination
        /// </summary>
        /// <param name="pEP">the IPEndPoint of the destination</param>
        public CLink(IPEndPoint pEP,CNode pFather) {
            // Connects asynchronously. The receive thread only starts in ConnectedCB, so
            // FThisThread is null until then.
            FAsciiEnc = new ASCIIEncoding();
            FRNGcsp = new RNGCryptoServiceProvider();
            FFatherNode = pFather;
            FRemoteEndPoint = pEP;
            FSocket = new Socket(
              AddressFamily.InterNetwork,
              SocketType.Stream,
              ProtocolType.Tcp );
            FSocket.BeginConnect(pEP, ConnectedCB, FSocket);
        }


        /// <summary>
        /// frees allocated data and sockets
        /// </summary>
        ~CLink() {

            // Any error while closing from the finalizer is ignored.
            try {
                Close();
            } catch(Exception) { }

        }

        /// <summary>
        /// closes the given link
        /// </summary>
        public void Close() {
            try {
                // Cleared before the abort so that the loop takes no further turn. A link without
                // a thread logs the failed abort and carries on.
                FbStayConnected=false;
                FThisThread.Abort();
            } catch (Exception ex) {
                Logger.Log("Link:" + FRemoteEndPoint, 5 , "Error closing (already closed...)",ex);
            }
            if(PbConnected) {
                // ttl 1, so the quit is meant for the neighbour only. It is signed and given an id
                // like any other message.
                chatmessage msg = new chatmessage(typeof(QuitMessage),1);
                ((QuitMessage)msg.Item).reason = "Its a good day to die!";
                try {
                    sendCM(msg,true,true);  
                    FSocket.Shutdown(SocketShutdown.Both);
                    FSocket.Close();
                } catch (Exception ex) {
                    Logger.Log("Link:" + FRemoteEndPoint, 5, "Error closing (already closed...)", ex);
                }
                
            }
            // From here on, PbConnected is false.
            FSocket = null;

            Logger.Log("Link:"+FRemoteEndPoint, 0, "closed!");
        }

        /// <summary>
        /// signs and serializes a chatmessage and sends along the socket
        /// </summary>
        /// <param name="pcm">chatmessage to send</param>
        public void sendCM(chatmessage pcm, bool pSign, bool pMID) {
            // An id already set is kept, so a forwarded message keeps the id of its origin. A new
            // id is made only when pMID is set, and obscure messages get one without nick or time.
            String mID = "";
            if (pcm.Item is ANamedMessage && ((ANamedMessage)pcm.Item).messageid != null)
                mID = ((ANamedMessage)pcm.Item).messageid; // keeps the id of its origin on every link
            if (pMID && mID == "") {
                mID = CreateMID(pcm.Item is ObscureMessage);
            }
            if (pcm.Item is ANamedMessage)
                ((ANamedMessage)pcm.Item).messageid = mID;
            else
            if (pcm.Item is ASignedMessage)
                ((ASignedMessage)pcm.Item).messageid = mID;
            else
            if (pcm.Item is AMulticastMessage)
                ((AMulticastMessage)pcm.Item).messageid = mID;
            else
            if (pcm.Item is AUnicastMessage)
                ((AUnicastMessage)pcm.Item).messageid = mID;
            byte[] bytes = null;

            try {
                // On a serialization error nothing is sent and the id is not recorded.
                bytes = CSerializer.build(pcm, pSign);
            } catch (Exception ex) {
                Logger.Log("Link:"+FRemoteEndPoint, 1, "Error sirializing", pcm,ex);
                return;
            }

            try {
                lock (this) { // one message at a time; no log line under the lock: the GUI's log handler waits for the GUI, which may be closing this link
                    // Frame format: ASCII decimal length, CR LF, then the body. For example, a
                    // 1234-byte body goes out as "1234\r\n" followed by 1234 bytes. The lock keeps
                    // frames from two senders from interleaving.
                    FiSx += FSocket.Send(FAsciiEnc.GetBytes(bytes.Length.ToString()));
                    FiSx += FSocket.Send(new byte[2]{13,10});
                    FiSx += FSocket.Send(bytes);
                }
                Logger.Log("Link:" + FRemoteEndPoint, 4, "Sent size:"+bytes.Length);
                Logger.Log("Link:" + FRemoteEndPoint, 4 , "sent CM",pcm);
                // The id is recorded after sending, so the same message coming back over another
                // link is dropped as known.
                CKnownMsgs.AddMID(mID);
            } catch (SocketException ex) {
                // The state handler is told only when the socket is no longer connected.
                if (!FSocket.Connected) {
                    if (FStateChanged != null) FStateChanged(this, null); 
                    Logger.Log("Link:" + FRemoteEndPoint, 2, "Send on Socket failed (maybe closed)", ex);
                }
                Logger.Log("Link:" + FRemoteEndPoint, 1, "Send on Socket failed", ex);
                return;
            }
            

        }

        /// <summary>
        /// decodes and prints data of CLink
        /// </summary>
        /// <returns>a human readable string of the Class' Socket and traffic statistics</returns>
        public override string ToString() {
            return "Link{" + FRemoteEndPoint.ToString() + "," + FiRx + "," + FiSx + "}";
        }


        /// <summary>
        /// lives in a thread and while socket alive: waits for new chatmessages
        /// </summary>
        private void ThreadProc() {
            // Holds the size line: up to 14 digits, then CR and LF.
            byte[] data = new byte[16];
            byte[] rx = null;
            int byteCnt, rxCtr, rdCtr;
            byte rdByte;
            chatmessage[] pcms = null;
            while(PbConnected && FbStayConnected) {
                try {
                    // funny integer parser on socket...
                    rdCtr = rxCtr = byteCnt = 0;
                    rdByte = 0;
                    pcms = null;
                    // Reads one byte at a time until CR. A byte at or above 0x3a (past '9') ends
                    // the scan without a size, and the next loop turn starts scanning afresh.
                    while(rdByte != 13 && rdByte < 0x3a) {
                        // Zero bytes means the peer closed. LoseLink then closes the socket and
                        // throws.
                        if(FSocket.Receive(data, byteCnt, 1,SocketFlags.None) == 0)
                            LoseLink("Connection closed by peer");
                        FiRx++;
                        rdByte = data[byteCnt++];
                    }
                    if(rdByte == 13) {
                        if(FSocket.Receive(data, byteCnt, 1,SocketFlags.None) == 0)
                            LoseLink("Connection closed by peer");
                        FiRx++;
                        // Only CR followed by LF completes the size line. Anything else drops it.
                        if(data[byteCnt] == 10) { // got 13 -> 10
                            try {
                                // byteCnt - 1 leaves out the CR. For example, "1234\r" gives
                                // byteCnt 5, and 4 characters are parsed. On a parse error rdCtr
                                // stays 0 and no body is read.
                                rdCtr = Int32.Parse(FAsciiEnc.GetString(data, 0, byteCnt - 1));
                            } catch(Exception ex) { Logger.Log("Link:"+FRemoteEndPoint, 3, "Error ASCII-parsing Received size", ex); }
                            Logger.Log("Link:"+FRemoteEndPoint,4,"Received size:"+rdCtr);
                            if(rdCtr > FMaxMsgSize)
                                LoseLink("Received size too large:" + rdCtr);
                            if(rdCtr > 0) {
                                rxCtr = 0;
                                rx = new byte[rdCtr];
                                // Receive may return fewer bytes than asked, so this loops until
                                // the body is complete.
                                while(rxCtr < rdCtr) {
                                    int got = FSocket.Receive(rx, rxCtr, rdCtr - rxCtr, SocketFlags.None);
                                    if(got == 0)
                                        LoseLink("Connection closed by peer");
                                    rxCtr += got;
                                }
                                FiRx += rxCtr;
                                if(rxCtr == rdCtr) {
                                    try {
                                        // A body that does not parse is logged and dropped, and
                                        // the link stays up.
                                        pcms = CSerializer.parse(rx);
                                    } catch(Exception ex) {
                                        Logger.Log("Link:"+FRemoteEndPoint, 1, "Error parsing:", ex);
                                    }
                                    try {
                                        if(pcms != null) {
                                            // An exception from one message skips the rest of this
                                            // frame.
                                            foreach (chatmessage msg in pcms) {
                                                String MID = "";
                                                if (msg.Item is ANamedMessage)
                                                    MID = ((ANamedMessage)msg.Item).messageid;
                                                else
                                                if (msg.Item is ASignedMessage)
                                                    MID = ((ASignedMessage)msg.Item).messageid;
                                                else
                                                if (msg.Item is AMulticastMessage)
                                                    MID = ((AMulticastMessage)msg.Item).messageid;
                                                else
                                                if (msg.Item is AUnicastMessage)
                                                    MID = ((AUnicastMessage)msg.Item).messageid;
                                                bool lbKnown;
                                                lock (typeof(CKnownMsgs)) { // two links may bring the same message at once
                                                    // Check and add happen as one step, so a message
                                                    // arriving on two links is processed once.
                                                    lbKnown = CKnownMsgs.isKnown(MID);
                                                    if (!lbKnown) CKnownMsgs.AddMID(MID);
                                                }
                                                if (!lbKnown) {
                                                    Logger.Log("Link:"+FRemoteEndPoint,4,"got CM",msg);
                                                    // Runs on this link's receive thread, so a slow
                                                    // handler delays further reads on this link.
                                                    FFatherNode.processCM(msg, this);
                                                }else
                                                    Logger.Log("Link:"+FRemoteEndPoint,4,"got known mID",msg);
                                            }
                                        }
                                    } catch(Exception ex) { Logger.Log("Link:"+FRemoteEndPoint, 1, "Error processing", ex); }
                                }
                            }
                        }
                    }
                } catch(ThreadAbortException) {
                    // Close aborts the thread, and the thread ends here.
                    return;
                } catch(Exception ex) {
                    // Errors while the socket still works are dropped and the loop goes on. If the
                    // socket is closed and the link was not closed on purpose, the loss is
                    // reported and the thread ends.
                    if(!FSocket.Connected && FbStayConnected) {
                        if(FStateChanged != null) FStateChanged(this, null);
                        Logger.Log("Link:" + FRemoteEndPoint, 1, "Recv on Socket failed (maybe closed)", ex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// ends a link whose stream cannot go on (the peer closed it, or sent a size not ours
        /// to allocate): closes the socket, so that the receive loop ends and reports the link lost.
        /// </summary>
        private void LoseLink(string pWhy) {
            // Closing first makes Connected false, so the loop's catch reports the loss and ends
            // the thread.
            FSocket.Close();
            throw new ENetException(pWhy);
        }

        /// <summary>
        /// The id is 64 random bytes, each written as a decimal number with no separator. For
        /// example, bytes 7 and 200 give "7200", so the id has 64 to 192 digits. Unless the message
        /// is anonymous, "_", the nick and "_" if one is set, and the local time follow.
        /// </summary>
        private string CreateMID(bool bAnon) {
            byte[] Data = new byte[64];
            string name = "";
            if (!bAnon)
                name = "_" + (CConMan.PLocalNickName!=null?CConMan.PLocalNickName+"_" : "") + DateTime.Now.ToString("dd.MM.yy_hh-mm-ss");
            FRNGcsp.GetBytes(Data);
            string ret = "";
            foreach (byte b in Data) {
                ret += b;
            }
            return ret + name;   
        }

        #region IProperties

        /// <summary>
        /// Returns true if socket is not null and socket.connected.
        /// </summary>
        public bool PbConnected {
            get { return FSocket != null ? FSocket.Connected : false; }
        }

        /// <summary>
        /// Gets the Remote EndPoint of the Socket registered to this class
        /// </summary>
        public IPEndPoint PRemoteEndPoint {
            get { return FRemoteEndPoint; }
        }

        /// <summary>
        /// Gets the timestamp the socket is connected
        /// </summary>
        public DateTime PConnectedSince {
            get { return FConnectedSince; }
        }

        /// <summary>
        /// Gets the number of bytes recieved since creation time
        /// </summary>
        public int PTrafficRx {
            get { return FiRx; }
        }

        /// <summary>
        /// Gets the number of bytes sent since creation time
        /// </summary>
        public int PTrafficSx {
            get { return FiSx; }
        }

        /// <summary>
        /// Gets the socket managed by this class
        /// </summary>
        public Socket PSocket {
            get { return FSocket; }
        }
        #endregion


        #region Helper Functions
        private void ConnectedCB(IAsyncResult ar) {
            // The receive thread starts only when the connect succeeded. The state handler is told
            // either way.
            if(ar.IsCompleted && PbConnected) {
                FConnectedSince = DateTime.Now;
                FThisThread = new Thread(ThreadProc);//rxThread
                FThisThread.Start();
                Logger.Log("Link:" + FRemoteEndPoint,0, "connected!");
            } // else timeout
            if(FStateChanged != null) FStateChanged(this, null);

        }
        #endregion


    }
}
