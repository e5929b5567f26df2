using System;
using System.Security.Cryptography;
using System.Collections;
using P2Pc.io;
using P2Pc.util;

namespace P2Pc.net
{
	

	/// <summary>
	/// A generic NetInfo which implements an abstract interface for channels,
	/// giving it an IP like interface.
	/// </summary>
	public class CChannel : IChannel
	{
		#region vars
		
		private bool FbClosed;
		private string FName;
		private string FTopic;
		private DES FSymAlgo;
		private bool FbKeySet;	// the DES makes up a key when asked for one it has not got
		private ArrayList FUsers;
		private DateTime FLastChannelMsg;
		#endregion
		
		#region Event Definition
	
		public event DChannelEventHandler EvChannelEvent;
	
		#endregion
	

		/// <summary>
		/// init
		/// </summary>
		/// <param name="pName">an empty pName is the void channel.</param>
		public CChannel(string pName)
		{
			// A channel made here is open and has no cipher. Its members are kept in a
			// synchronized list.
			FName = pName;
			FUsers = ArrayList.Synchronized( new ArrayList());
			FLastChannelMsg = DateTime.Now;
		}

		/// <summary>
		/// A closed channel made here gets a fresh DES key, so this node holds the key from the
		/// start and can hand it out through buildKM.
		/// </summary>
		public CChannel(string pName, bool closed) : this(pName){
			FbClosed = closed;
			if (FbClosed)
			{
				FSymAlgo = new DESCryptoServiceProvider();
				FSymAlgo.Mode = CipherMode.CBC;
				FSymAlgo.Padding = PaddingMode.PKCS7;
				FSymAlgo.GenerateKey();
				FbKeySet = true;
			}
		}
	
		/// <summary>
		/// Any failure while adding the local user is ignored, and the channel is then left without
		/// that user.
		/// </summary>
		public CChannel(string pName, bool closed, bool autoJoin) : this (pName, closed){
			try{
				if(autoJoin)
					FUsers.Add(CConMan.PLocalUser);
			}catch(Exception){
			}
		}

		/// <summary>
		/// The given key makes the channel closed and usable at once. DES takes only an 8-byte key,
		/// and a weak key makes the Key setter throw.
		/// </summary>
		public CChannel(string pName, byte[] key) : this (pName){
			FbClosed = true;
			FSymAlgo = new DESCryptoServiceProvider();
			FSymAlgo.Mode = CipherMode.CBC;
			FSymAlgo.Padding = PaddingMode.PKCS7;
			FSymAlgo.Key = key;
			FbKeySet = true;
		}
		
	
		/// <summary>
		/// Creates the channel from remote info
		/// </summary>
		/// <param name="cm"></param>
		public CChannel(ChannelMessage cm){

			// The void channel is never built from a remote description.
			FName = cm.channel;
			if(FName == "")
				throw new ENetException("void channel is omnipresent - cannot be created!");
			
			FTopic = cm.description;
			FbClosed = cm.closed;
			FUsers = new ArrayList();
			// Every listed member is entered into the known users.
			if(cm.member != null){
				foreach(string us in cm.member){
					FUsers.Add( CConMan.addToKnownUsers(us));
				}
			}
			// A closed channel learned from remote has a cipher but no key. FbKeySet stays false
			// until PSymKey is set, so processMM asks for the key instead of decrypting.
			if(FbClosed){
				FSymAlgo = new DESCryptoServiceProvider();
				FSymAlgo.Mode = CipherMode.CBC;
				FSymAlgo.Padding = PaddingMode.PKCS7;
			}
			FLastChannelMsg = DateTime.Now;
		}
		
		/// <summary>
		/// flood a CM to this channel.
		/// </summary>
		public void sendMessage(string msg){

			// Only closed channels demand membership. The void channel always counts as joined.
			if(FbClosed && !(PbLocalUserMember)){
				Logger.Log("Channel:"+FName, 1, "tried to post msg to closed channel without being member");
				throw new ENetException("tried to post msg to closed channel "+FName+" without being member");
			}

			chatmessage cm = new chatmessage(typeof(MessageMessage),32, false);
			MessageMessage mm = (MessageMessage)cm.Item;

			//	message addressing
			if( FName != "" )
				mm.channel = FName;
			mm.text = new MessageMessageText();
			if(FbClosed){
				// The IV travels with the text. processMM sets it on its own algorithm before
				// decrypting.
				mm.text.Value = CEncryption.SymEncrypt(msg, FSymAlgo);
				mm.text.iv = FSymAlgo.IV;
			}else
				mm.text.Value = msg;

			
			// The void channel has no members, so its text is flooded to everyone. A named channel
			// is sent to a copy of its members, so changes to FUsers during the send leave that
			// list untouched.
			if(FName == "")
			{
				cm.flood = true;
				CConMan.floodCM(cm, null);
			}
			else{
				ArrayList users = new ArrayList(FUsers);
				CConMan.SendToUsers(users, cm, 0 , true);
			}
			// The local user sees its own text at once, in plain form.
			onChannelEvent(ChannelEventType.Message, CConMan.PLocalUser, msg);
			FLastChannelMsg = DateTime.Now;
		}
		
		/// <summary>
		/// connect to a client wrt this channel
		/// </summary>
		/// <param name="user"></param>
		public void acceptUser(IUser user){
			// Only closed channels track admission. The user is added, the new member list is
			// flooded, and the user is then expected to ask for the key.
			FLastChannelMsg = DateTime.Now;
			if( FName == "" ){
				return;
			}
			if(FbClosed){
				if(!FUsers.Contains(user))
					FUsers.Add(user);
				chatmessage channelcm = buildChannelCM();
				CConMan.floodCM(channelcm, null);
				onChannelEvent(ChannelEventType.UserJoined, user, "");
				// wait for the user to request key. this in turn will activate the user.
			}else{ //this is an open channel: everybody may enter
			}
		}
		
		public void join(){
			FLastChannelMsg = DateTime.Now;
			if( FName == "" ){
				return;
			}
			// In an open channel the local user counts as joined at once. In a closed one it waits
			// until a member's channel description lists it.
			chatmessage cm = new chatmessage(typeof(JoinMessage),32,true);
			((JoinMessage)cm.Item).channel = FName;
			CConMan.floodCM(cm, null);
			if(!FbClosed){
				if(!FUsers.Contains(CConMan.PLocalUser)){
					FUsers.Add(CConMan.PLocalUser);
					onChannelEvent(ChannelEventType.UserJoined, CConMan.PLocalUser , ""); 
				}
			}else{
				// wait for responses. we got new messages from others => maybe trigger key request
			}
		}
		
		public void leave(){
			FLastChannelMsg = DateTime.Now;
			if( FName == "" ){
				return;
			}
			// The leave is flooded even when the local user is not listed.
			chatmessage cm = new chatmessage(typeof(LeaveMessage),32,true);
			((LeaveMessage)cm.Item).channel = FName;
			CConMan.floodCM(cm, null);
			if(FUsers.Contains(CConMan.PLocalUser)){
				FUsers.Remove(CConMan.PLocalUser);
				onChannelEvent(ChannelEventType.UserLeft, CConMan.PLocalUser , "");
			}
		}
		
		/// <summary>
		/// wraps a CM for this channel.
		/// </summary>
		public chatmessage buildChannelCM(){
			// The void channel has no description to send, so this returns null.
			if( FName == "")
				return null;
			chatmessage cm = new chatmessage(typeof(ChannelMessage),32,true);
			ChannelMessage chl = (ChannelMessage) cm.Item;
			chl.channel = FName;
			chl.description = FTopic;
			chl.closed = FbClosed;
			
			ArrayList users = new ArrayList();
			// If enumerating the members fails, the names read so far are sent.
			try{
				foreach(IUser u in FUsers){
					users.Add(u.PNick);
				}
			}catch(Exception){
			}
			
			chl.member = (string[]) users.ToArray(typeof(string));
			
			FLastChannelMsg = DateTime.Now;
			
			return cm;
		}
		
		/// <summary>
		/// Processes the CM which describes a channel.
		/// </summary>
		/// <returns> if pNode should be elected </returns>
		public bool processCM(ChannelMessage pcm, IAbstractNetInfo sender){
			// Returns false for the void channel and true when the sender is not a member. Only a
			// member's description changes the local state.
			if(pcm.channel == "")
				return false;
			if(!FUsers.Contains(CConMan.addToKnownUsers(pcm.sender)))
				return true; // if not local user is part of database, accept remote peers routing.
			bool bImMember=false;
			bool bElectNode=true;
			FLastChannelMsg = DateTime.Now;

			// An empty description leaves the topic as it is. An event is raised only when the new
			// topic differs.
			if(pcm.description != null && pcm.description != ""){
				if(FTopic != null && FTopic.Equals(pcm.description)){
					//nothing
				}else{
					//we got a NEW description
					onChannelEvent(ChannelEventType.TopicSet, CConMan.addToKnownUsers(pcm.sender), pcm.description);
				}
				FTopic = pcm.description;
			}
			
			if(pcm.member != null){
				// update member and evaluate
				foreach(string us in pcm.member){
					CUser tmpuser = CConMan.addToKnownUsers(us);
					// If a member list names the local user in an open channel it has not joined,
					// a leave is flooded and the node is not elected.
					if(tmpuser == CConMan.PLocalUser){
						bImMember = true;
						if(!PbLocalUserMember && !FbClosed){
							leave();
							bElectNode = false;
						}
					}
					if(!FUsers.Contains(tmpuser)){
						FUsers.Add(tmpuser);
						onChannelEvent(ChannelEventType.UserJoined, tmpuser, "");
						// When the local user is newly listed in a closed channel, the key is
						// requested from the sender of that list. sender must be a CNode here, or
						// the cast throws.
						if(FbClosed && (tmpuser == CConMan.PLocalUser)){
							//we don't know the users pubkey - we must re-announce to get it extracted.
							chatmessage cm = new chatmessage(typeof(GetKeyMessage),32,false);
							((GetKeyMessage)cm.Item).channel = FName;
							((GetKeyMessage)cm.Item).receiver = pcm.sender;
							((CNode)sender).sendCM(cm);
						}
					}
				}
			}
			// The local user is a member here but missing from the remote list, so the join is
			// flooded again.
			if(PbLocalUserMember && !bImMember){
				join();
				bElectNode = false;
			}
			return bElectNode;
		}
		
		public void processJM(JoinMessage jm, IAbstractNetInfo sender){
			if(jm.channel == "")
				return;
			
			string usSender = jm.sender;
			CUser user = CConMan.addToKnownUsers( usSender);
			// A join to a closed channel only raises UserWantsToJoin. The user becomes a member
			// through acceptUser.
			if(FbClosed){
				onChannelEvent(ChannelEventType.UserWantsToJoin, user, "" );
			}else{
				if(!FUsers.Contains(user))
					FUsers.Add(user);
				onChannelEvent(ChannelEventType.UserJoined, user, "" );
			}
			FLastChannelMsg = DateTime.Now;
		}
		
		public void processLM(LeaveMessage lm, IAbstractNetInfo sender){
			if(lm.channel == "")
				return;
			
			string usSender = lm.sender;
			CUser user = CConMan.addToKnownUsers( usSender);
			// Only open channels drop a member on a LeaveMessage.
			if(!FbClosed && FUsers.Contains(user)){
				FUsers.Remove(user);
				onChannelEvent(ChannelEventType.UserLeft, user, "");
			}
			FLastChannelMsg = DateTime.Now;
		}
		
		public void processMM(MessageMessage mm, IAbstractNetInfo sender){
			FLastChannelMsg = DateTime.Now;
			// Messages for channels not joined are dropped. The void channel always counts as
			// joined.
			if(!PbLocalUserMember)
				return;
			string text = "";
			if(FbClosed){
				try{
					// Without a key the algorithm would decrypt with a made-up one, so this goes
					// straight to the key request below.
					if(!FbKeySet)
						throw new EDecryptingException("no key yet");	// a made-up key decrypts to garbage
					FSymAlgo.IV = mm.text.iv;
					text = CEncryption.SymDecrypt(mm.text.Value, FSymAlgo);
				}catch(Exception e){
					// Without a key, the key is requested from the message's sender and text stays
					// empty, so no event is raised. With a key, a failed decrypt is rethrown.
					if(!FbKeySet){
						//we are probably just closed, try again later. => request key
						chatmessage cm = new chatmessage(typeof(GetKeyMessage),32,false);
						((GetKeyMessage)cm.Item).channel = FName;
						((GetKeyMessage)cm.Item).receiver = mm.sender;
						((CNode)sender).sendCM(cm);
					}else
						throw new ENetException("SymDecrypting of Msg failed:"+e);
				}
			}else
				text = mm.text.Value; 

			CUser user = null;
			// An empty or missing sender, or one not in PKnownUsers, gives a null user, which is
			// logged as "anon".
			if(mm.sender != null && mm.sender != "")
				user = (CUser) CConMan.PKnownUsers[mm.sender];

			if (text != "") 
				onChannelEvent(ChannelEventType.Message, user, text);
		}
		
		public chatmessage buildKM(GetKeyMessage gkm, CUser p4User){
			// The key is given only in a closed channel that the local user belongs to, and only
			// to a member. It is encrypted with p4User's RSA key.
			if(!(FbClosed && PbLocalUserMember && FUsers.Contains(p4User)))
				return null;
			chatmessage cm = new chatmessage(typeof(KeyMessage),32,false);
			KeyMessage km = (KeyMessage)cm.Item;
			km.receiver = gkm.sender;
			km.channel  = FName;
			km.cipher = CipherType.DESCBC;
			km.key = CEncryption.AsymEncrypt(FSymAlgo.Key, p4User.PRSAM);
			FLastChannelMsg = DateTime.Now;
			return cm;
		}
		
		
		public override string ToString()
		{
			string users = "";
			// Nicks are listed only from log level 5 up. For example, "Channel{x,t,True,2}"
			// becomes "Channel{x,t,True,2,{a,b}}".
			if(Logger.PLevel >= 5){
				foreach(CUser u in FUsers){
					users = users +( users != ""? ",":"" )+ u.PNick;
				}
				users = ",{"+users+"}";
			}
			return string.Concat(new string[] {"Channel{",FName,",",FTopic,",",FbClosed+"",",",FUsers.Count+"",users,"}"});
		}
		
		
		/// <summary>
		/// Evaluates channel CMs and sends appropriate events.
		/// </summary>
		/// <param name="cet"></param>
		/// <param name="iu"></param>
		/// <param name="msg"></param>
		private void onChannelEvent(ChannelEventType cet, IUser iu, string msg){
			ChannelEventArgs ea = new ChannelEventArgs(cet, iu, msg);
			if (EvChannelEvent != null) EvChannelEvent(this, ea);
			Logger.Log("Channel:"+FName, 3, cet + "-Event(" + (iu!=null? iu.PNick:"anon") + ")");
		}

		#region Properties

		/// <summary>
		/// Setting this floods a join or a leave. It does more than change a flag.
		/// </summary>
		public bool PbLocalUserMember{
			get { return (FName == "" || FUsers.Contains(CConMan.PLocalUser)); }
			set { if(value) join(); else leave(); }
		}

		public bool PbClosed { // closed channels need to exchange symmetric ciper. therefore they are secure.
			get{ return FbClosed; }
		}
		
		public string PName{
			get{ return FName; }
		}
		
		public string PTopic{
			get{ return FTopic; }
			// The new topic is flooded at once. For the void channel, buildChannelCM gives null.
			set{ FTopic = value;
					CConMan.floodCM(buildChannelCM(), null);
					onChannelEvent(ChannelEventType.TopicSet, CConMan.PLocalUser, FTopic);
			}
		}

		/// <summary>
		/// An open channel has no algorithm, so these members are only for closed channels. Setting
		/// the key marks it as known, and processMM then starts decrypting.
		/// </summary>
		public byte[] PSymKey{
			get{ return FSymAlgo.Key; }
			set{ FSymAlgo.Key = value; FbKeySet = true; Logger.Log("Channel:"+FName, 3, "Key set");}
		}
		
		public System.Security.Cryptography.SymmetricAlgorithm PSymAlgo{
			get{ return FSymAlgo; }
		}
		
		public IUser[] PUsers{
			get{ return (IUser[])FUsers.ToArray(typeof(IUser)); }
		}
		
		public System.DateTime PLastChannelMessage{
			get{ return FLastChannelMsg; }
		}

		#endregion
	}
}
