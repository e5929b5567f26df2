namespace P2Pc.io {
   using System;
   using System.IO;
   using System.Text;
   using System.Collections;
   using System.Security;
   using System.Security.Cryptography;
   using System.Text.RegularExpressions;
   using System.Xml.Serialization;
   using P2Pc.util;
   using P2Pc.net;
   using Mono.Security.X509;
   using Mono.Security.Authenticode;

   /// <summary> The CSerializer class does the serialization of chatmessages
   /// it also takes care of all neccecary signing and certificate issues.
   ///
   /// Methods:
   /// 
   /// parse(byte[]) 	-param: byte[] pTheMsg which should be parsed.
   /// 				-deserializes chatMessage from XML-String
   /// 				-validates any signed messages
   /// 				-builds X509Certificates from CertificateMessages
   /// 				-dispatches messages who are waiting for this cert
   /// 				-returns the messages
   /// 
   /// bulid(chatmessage, bool)
   ///						-params: chatmessage, bool pSign
   ///						-signes SignedMessages
   ///						-serializes chatMessage into XML-String as byte[]
   ///						-returns byte[]
   /// 
   /// 
   /// Can throw following Exceptions:
   /// 
   /// EXMLParsingException
   /// EMessageValidationException
   /// ECertificateException
   /// ESocketException
   /// EConnectivityException
   /// (ECommunicationException)
   /// 
   /// (also see other Excepions indirectly(NodeGuardian,AChecker,ActorKernel,...)
   /// 
   /// 
   /// 
   /// </summary>
   public class CSerializer {

      /// <summary> "a simple way to ignore CM + have something to wait for"
      /// used as placeholder to be added to the ArrayList instead of null
      ///	</summary>
      private sealed class WaitingQueueMsg {
         /// <summary>
         /// Keeps the raw received bytes because ValidateSig needs the original text, not a
         /// re-serialization.
         /// </summary>
         public chatmessage cm;
         public byte[] bt;
         public WaitingQueueMsg( chatmessage pCm, byte[] pTheMsg) {
            cm = pCm;
            bt = pTheMsg;
         }
      }


      #region members

      /// <summary> the XML Serializer</summary>
      private static XmlSerializer FSerializer;

      /// <summary> the MD5 Hash algorithm we use ( Hashcode Creator)</summary>
      private static MD5 Fmd5;

      /// <summary> our encoding we use</summary>
      private static UTF8Encoding FUtf8Enc;

      /// <summary> the list of chatMessages waiting for the Cert to come</summary>
      private static ArrayList FQMessagesWaiting4Cert;

      /// <summary> the only valid root certificate when validating</summary>
      private static X509Certificate _root = null;

      /// <summary> the only valid certificate chain</summary>
      private static X509Chain FCertChain;

      #endregion members

      #region static methods

      /// <summary> static ctor sets up the XMLSerializer and initializes some vars</summary>
      static CSerializer() {

         FSerializer = new XmlSerializer( typeof( chatmessage) );
         Fmd5 = new MD5CryptoServiceProvider();
         FUtf8Enc = new UTF8Encoding();
         // The synchronized wrapper makes single Add and Remove calls atomic.
         FQMessagesWaiting4Cert = ArrayList.Synchronized( new ArrayList() );

      // setup our root cert for this machine(standard place for linux)

         FCertChain = new X509Chain();
         try {
            // A trust anchor counts only if its issuer contains the rootadmin marker after the
            // first character, because IndexOf must be greater than 0.
            foreach ( X509Certificate lCert in FCertChain.TrustAnchors) {
               if( lCert.IssuerName.IndexOf( "rootadmin@ca.example") > 0)
                  _root = lCert;
            }
         } catch ( System.Exception) {
            _root = null;
         }

         if( _root == null) {
            // dev&test  -deploy ca.cer with the root cert by default
            Logger.Log( "Serializer", Logger.NOTICE, "ca.cer not in root storage, creating...");
            // Target is Mono's per-user Trust folder under ApplicationData (.mono/certs/Trust).
            String lFileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData),".mono");
            lFileName = Path.Combine( lFileName,"certs");
            lFileName = Path.Combine( lFileName,"Trust");

            // An existing ca.cer in the current directory is reused; otherwise it is built from
            // cacert.pem.
            if( !File.Exists( "ca.cer")) {
               Logger.Log( "Serializer", Logger.NOTICE, "ca.cer not found, creating it from cacert.pem");
               if( !File.Exists( "cacert.pem")) {
                  // asuming default cacert here (includes our root)
                  throw new ApplicationException( "CA Certificate could not be found,please make sure at least cacert.pem is in the search path!!");
               }
               StreamReader lCert = new StreamReader("cacert.pem");
               String lCertSR = lCert.ReadToEnd();

            // lookup part
               if( lCertSR.StartsWith("-----")) {
                  // one certificate a match; of several, ours is the one issued by rootadmin
                  MatchCollection lMatches = Regex.Matches(lCertSR, "-*BEGIN CERTIFICATE-*\n(.*?)\n-*END CERTIFICATE-*", RegexOptions.Singleline);
                  // The first certificate is the default. Any body whose issuer has the rootadmin
                  // marker replaces it, and the last such match wins.
                  lCertSR = lMatches[0].Groups[1].ToString();
                  foreach( Match lMatch in lMatches)
                     if( new X509Certificate( Convert.FromBase64String( lMatch.Groups[1].ToString())).IssuerName.IndexOf( "rootadmin@ca.example") > 0)
                        lCertSR = lMatch.Groups[1].ToString();
               }
               FileStream lRoot = File.Create( "ca.cer");
               using( lRoot) {
                  byte[] lCA = Convert.FromBase64String( lCertSR);
                  lRoot.Write( lCA, 0, lCA.Length);
                  lRoot.Flush();
               }
            }
            Logger.Log( "Serializer", Logger.NOTICE, "Trying to copy ca.cer to /trusts/ storage");
            lFileName = Path.Combine( lFileName, "ca.cer");
            try {
               // File.Copy does not overwrite, so an existing target throws. The failure is only
               // logged and the fallback below still applies.
               File.Copy( "ca.cer", lFileName);
            } catch( Exception e) {
               Logger.Log( "Serializer", Logger.NON_CRITICAL, "Copying of ca.cer failed:" + e.ToString());
            }
            // try again and again and again (and again and again...)
            try {
               foreach ( X509Certificate lCert in FCertChain.TrustAnchors) {
                  if( lCert.IssuerName.IndexOf( "rootadmin@ca.example") > 0)
                     _root = lCert;
               }
            } catch( Exception ) {
               _root = null;
            }
            // Last resort: use ca.cer directly as the root, bypassing the store.
            if( _root == null) {
            // try it from direct:
               Logger.Log( "Serializer", Logger.VERBOSE, "rootadmin cert still not in root storage, using ca.cer!");
               byte[] lBuff = null;
               using ( FileStream lFS = File.OpenRead( "ca.cer")) {
                  lBuff = new byte[lFS.Length];
                  lFS.Read( lBuff, 0, lBuff.Length);
               }
               _root = new X509Certificate( lBuff);
            }
         } else {
            Logger.Log( "Serializer", Logger.FINE, "ca.cer (rootadmin) found in root storage ;)");
         }

      }

      /// <summary> splits up the XML in single chatmessages and return them accordingly</summary>
      public static chatmessage[] parse( byte[] pTheMsg) {
         chatmessage lCM = null;

         // An empty signtype attribute cannot be read as the SignType enum, so it is removed.
         // pTheMsg is replaced too, so later signature checks read the edited bytes. SignedText
         // ignores attributes, so the signed text is unchanged.
         String lStr = FUtf8Enc.GetString( pTheMsg);
         Logger.Log( "CMDeSerializer", Logger.SUPERFINE, "XMLString is:" + lStr);
         String lToConvert = lStr.Replace( "signtype=\"\"", "");
         pTheMsg = FUtf8Enc.GetBytes( lToConvert);

         try {
            lCM = ( chatmessage) FSerializer.Deserialize( new MemoryStream( pTheMsg));
         } catch( Exception e) {
            Logger.Log( "CMDeSerializer", Logger.VERBOSE, "Deserialize error:" + e);
            Logger.Log( "CMDeSerializer", Logger.VERBOSE, "XMLString was:" + FUtf8Enc.GetString( pTheMsg));
            throw new EXMLParsingException( "Desirializing failed:" + e);
         }

         if( null == lCM) {
            Logger.Log( "CMDeSerializer", Logger.VERBOSE, "Deserialize error");
            throw new EXMLParsingException( "Desirializing failed");
         }


      // set local type values
         if( lCM.Item is ANamedMessage)
            ((ANamedMessage)lCM.Item).CMType = lCM.Item.GetType();
         else if ( lCM.Item is AMulticastMessage)
            ((AMulticastMessage)lCM.Item).CMType = lCM.Item.GetType();
         else if ( lCM.Item is AUnicastMessage)
            ((AUnicastMessage)lCM.Item).CMType = lCM.Item.GetType();

         IUser lPossUser = null;
         IUser lReturnUser = null;
         X509Certificate lCertToUse = null;
         chatmessage[] lAdditionals = null;
         chatmessage[] lReleased = null;
         ArrayList lMsgList = new ArrayList();

         // Only these three message families carry a sender and signature.
         if( ( lCM.Item is ASignedMessage)
               || ( lCM.Item is AMulticastMessage)
               || ( lCM.Item is AUnicastMessage)) {
         // now we KNOW this message should be signed!SignType etc. sender and Cert exist
         // sender is the SOURCE not the receiver(nodeguardian hack)!!
            String lPossNick = "";
            if( lCM.Item is ASignedMessage)
               lPossNick = ((ASignedMessage)lCM.Item).sender;
            else if( lCM.Item is AMulticastMessage)
               lPossNick = ((AMulticastMessage)lCM.Item).sender;
            else if( lCM.Item is AUnicastMessage)
               lPossNick = ((AUnicastMessage)lCM.Item).sender;

            // buildCert throws for an unreadable or untrusted certificate, so parse throws too.
            // checkWaiting then releases the queued messages from the certificate's subject whose
            // signatures now verify.
            if( lCM.Item is CertificateMessage) {
               // the cert's owner is vouched for by the CA: dispatch the messages waiting for it
               lReleased = checkWaiting( lPossUser = buildCert( lCM));
               // When the certificate's own subject is the sender, this message is verified with
               // the certificate it carries.
               if( lPossUser.PNick == lPossNick) {
                  lCertToUse = lPossUser.PCert;
                  lReturnUser = lPossUser;
                  Logger.Log( "CMDeSerializer", Logger.FINE, "CertCM is self signed, adding", lCM);
               }
            }

            // An empty sender is tolerated only for MessageMessage. Every other kind throws.
            if(( null == lPossNick) || lPossNick.Equals( "")) {
            // RACE CONDITION:
            // what if Node doesn't know us and acceptguard tries to connect->excep->connectagain->msg arrives->no Nick set->Boom! Fix:
               if( !(lCM.Item is MessageMessage)) {
                  // this might lead to trubble (see fix above)
                  throw new EMessageValidationException( "Signed CM without sender\n" + lCM);
               }
            } else {
               // Unsigned messages are accepted with a log entry, except a ChannelMessage for a
               // closed channel, which is dropped.
               if( ( lCM.signature == null) || ( lCM.signature != null && lCM.signature.Length < 1)) {
               // CAREFULL:: we convert UNSIGNED closed CMs to dropping (sec precaution)
                  if( lCM.Item is ChannelMessage && ((ChannelMessage)lCM.Item).closed) {
                     throw new EMessageValidationException( "unsigned CH CM 4 closed channel dropped for security reasons\n" + lCM);
                  }
                  Logger.Log( "CMDeSerializer", Logger.VERBOSE, "got unsigned signed CM, its a _SHOULD_,consider signing", lCM);
               } else { //signed?
                  lReturnUser = CConMan.addToKnownUsers( lPossNick);

                  bool lbValid = false;
                  if( null == (lCertToUse = lReturnUser.PCert)) {
                     // A GetCertificateMessage from a sender with no known certificate is accepted
                     // unverified.
                     if( lCM.Item is GetCertificateMessage) {
                        lbValid = true;
                     } else if( !CConMan.FbOnlyNode) {
                     // for validation in a CERTMSGmessage we need the cert of the sender...
                        Logger.Log( "CMDeSerializer", Logger.VERBOSE, "Cert not found, adding to queue", lCM);
                        try {
                           CConMan.sendGetCertificateMsg( lReturnUser);
                           FQMessagesWaiting4Cert.Add( new WaitingQueueMsg( lCM, pTheMsg));
                           // Returns null unless this was a CertificateMessage, so callers must
                           // accept a null result. The message is delivered later by checkWaiting
                           // when the sender's certificate arrives.
                           return lReleased; //msg gets added when coming back from server.
                        } catch( Exception e) {
                           Logger.Log( "CMDeSerializer", Logger.FINE, "sendGCM failed, accepting anyway..", e);
                           // If the certificate request cannot be sent, this message and every
                           // queued message from the same sender are accepted without
                           // verification.
                           lAdditionals = returnWaiting( lReturnUser);
                           if( lAdditionals != null && lAdditionals.Length > 0)
                              lMsgList.AddRange( lAdditionals);
                           lbValid = true;
                        }
                     } else { //only Node && Cert == null
                        // In only-node mode no certificate is requested and the message is
                        // accepted unverified.
                        lbValid = true;
                     }
                  }

                  // The signature is checked against the received bytes, not against a
                  // re-serialization.
                  if( !lbValid && !ValidateSig( pTheMsg, lCM, lCertToUse)) {
                     throw new EMessageValidationException( "Validation failed:\n" + lCM);
                  }
               }
            }
         }

         // Released messages follow lCM, so the certificate message always comes first in the
         // result.
         if( lCM.Item is CertificateMessage)
            lAdditionals = lReleased;
         lMsgList.Add( lCM);
         if( lAdditionals != null && lAdditionals.Length > 0)
            lMsgList.AddRange( lAdditionals);

         return( chatmessage[]) lMsgList.ToArray( typeof( chatmessage));
      }


      /// <summary> simply do the serialization and sign things if needed</summary>
      public static byte[] build( chatmessage pMsg, bool pSign) {
         // ObscureMessage is never signed. For the others, sender is overwritten with the local
         // nick before signing.
         if( pSign && ( pMsg.Item is ASignedMessage
               || pMsg.Item is AMulticastMessage
               || pMsg.Item is AUnicastMessage)
               && !(pMsg.Item is ObscureMessage)) {
            if( CConMan.FbOnlyNode) {
               Logger.Log( "CMSerializer", Logger.VERBOSE, "tried to send new signed msg without local user", pMsg);
               throw new EXMLParsingException( "Trying to send new signed msg without local user");
            }
            if( pMsg.Item is ASignedMessage)
               ((ASignedMessage)pMsg.Item).sender = CConMan.PLocalNickName;
            else if( pMsg.Item is AMulticastMessage)
               ((AMulticastMessage)pMsg.Item).sender = CConMan.PLocalNickName;
            else if( pMsg.Item is AUnicastMessage)
               ((AUnicastMessage)pMsg.Item).sender = CConMan.PLocalNickName;

            // This first serialization only produces the text to sign. The second one below
            // carries the signature.
            StringWriter lNormWriter = new StringWriter();

            try {
               FSerializer.Serialize( lNormWriter, pMsg);
            } catch( Exception e) {
               Logger.Log( "CMSerializer", Logger.VERBOSE, "Serialize error", pMsg);
               throw new EXMLParsingException( "Parse Error:" + e);
            }

            // sadly, we have to get rid of the receivers tag here 
            // before being able to sign the XML (-->different members IDs on many sites)
            // just get rid of the tag and all inner tags...
            lock( Fmd5) // one hash at a time: threads sign and validate at once
               pMsg.signature = ((RSACryptoServiceProvider)CConMan.PLocalRSA).SignData( FUtf8Enc.GetBytes( SignedText( lNormWriter.ToString())), Fmd5);
            pMsg.signtype = SignType.MD5;
            pMsg.signtypeSpecified = true;
         } else {
            // Unsigned messages leave signtype out of the XML.
            pMsg.signtypeSpecified = false;
         }

         MemoryStream lMS = new MemoryStream();
         // new UTF8Encoding() writes no byte order mark.
         StreamWriter lStreamWriter = new StreamWriter( lMS, FUtf8Enc);

         try {
            FSerializer.Serialize( lStreamWriter, pMsg);
         } catch( Exception e) {
            // CAREFULL with the message in here can't build it yet due to recursion
            Logger.Log( "CMSerializer", Logger.VERBOSE, "Serialize error", pMsg);
            throw new EXMLParsingException( "Serialize Error:" + e);
         }

         Logger.Log( "CMSerializer", Logger.SUPERFINE, "Serialized to XMLString:" + FUtf8Enc.GetString( lMS.ToArray()));
         return lMS.ToArray();
      }

      /// <summary> Build us the users cert:)</summary>
      private static IUser buildCert( chatmessage cmsg) {
         Logger.Log( "X509Creator", Logger.SUPERFINE, "building x509Cert");

         // Cloned so later work on the certificate bytes leaves the message untouched.
         byte[] x509Raw = ( byte[]) ((CertificateMessage)cmsg.Item).certificate.data.Clone();
         X509Certificate x509 = null;

         x509 = CreateCert( x509Raw);

         if( null == x509) {
            Logger.Log( "X509Creator", Logger.VERBOSE, "Creation of x509Cert failed", cmsg);
            throw new ECertificateException( "Certificate could not be read->Msg:" + cmsg);
         }
         Logger.Log( "X509Creator", Logger.SUPERFINE, "x509Cert created, Subject:" + x509.SubjectName);
         Logger.Log( "X509Creator", Logger.SUPERFINE, "Isuer:" + x509.IssuerName);

         if( !isTrusted( x509)) {
            Logger.Log( "X509Creator", 1, "x509Cert not trusted", cmsg);
            throw new ECertificateException( "Certificate not trusted->Msg:" + cmsg);
         }
         Logger.Log( "X509Creator", Logger.SUPERFINE, "trust status ok");

      // Parse us our nick inside subj
         Match lMatch = Regex.Match( x509.SubjectName,
               "E=(\\S+)",
               RegexOptions.None);
         String lNick = lMatch.Groups[1].ToString();

         Logger.Log( "X509Creator", Logger.FINE, "build cert for user " + lNick);
         // save us as users cert
         IUser lUser = null;
         // Reuses or creates the user, replaces any earlier certificate and clears the
         // pending-request flag.
         if( null == (lUser = ((IUser)CConMan.PKnownUsers[lNick])))
            lUser = CConMan.addToKnownUsers( lNick);
         lUser.PCert = x509;
         lUser.PbGCMPending = false;

         Logger.Log( "X509Creator", Logger.FINE, "build cert and added to User " + lUser);

         return lUser;
      }

      /// <summary>
      /// Removes every queued message from pUser without checking signatures.
      /// </summary>
      private static chatmessage[] returnWaiting( IUser pUser) {
         if( FQMessagesWaiting4Cert.Count == 0)
            return null;

         ArrayList lToDoList = new ArrayList();
         ArrayList lDoneList = new ArrayList();
         foreach( WaitingQueueMsg lWQMsg in FQMessagesWaiting4Cert) {
            String lSender = "";
            if( lWQMsg.cm.Item is ASignedMessage)
               lSender = ((ASignedMessage)lWQMsg.cm.Item).sender;
            else if( lWQMsg.cm.Item is AMulticastMessage)
               lSender = ((AMulticastMessage)lWQMsg.cm.Item).sender;
            else if( lWQMsg.cm.Item is AUnicastMessage)
               lSender = ((AUnicastMessage)lWQMsg.cm.Item).sender;
            if( pUser.PNick.Equals( lSender)) {
               lToDoList.Add( lWQMsg.cm);
               lDoneList.Add( lWQMsg);
            }
         }

      // remove from waiting list
         foreach( WaitingQueueMsg lWQMsg in lDoneList) {
            FQMessagesWaiting4Cert.Remove( lWQMsg);
         }

         return( chatmessage[]) lToDoList.ToArray( typeof( chatmessage));
      }

      /// <summary>
      /// Releases only queued messages whose signature verifies with pUser's certificate. Failing
      /// ones stay queued.
      /// </summary>
      private static chatmessage[] checkWaiting( IUser pUser) {
         if( FQMessagesWaiting4Cert.Count == 0)
            return null;

         ArrayList lToDoList = new ArrayList();
         ArrayList lDoneList = new ArrayList();
         foreach( WaitingQueueMsg lWQMsg in FQMessagesWaiting4Cert) {
            String lSender = "";
            if( lWQMsg.cm.Item is ASignedMessage)
               lSender = ((ASignedMessage)lWQMsg.cm.Item).sender;
            else if( lWQMsg.cm.Item is AMulticastMessage)
               lSender = ((AMulticastMessage)lWQMsg.cm.Item).sender;
            else if( lWQMsg.cm.Item is AUnicastMessage)
               lSender = ((AUnicastMessage)lWQMsg.cm.Item).sender;
            if( pUser.PNick.Equals( lSender)) {
               if( ValidateSig( lWQMsg.bt, lWQMsg.cm, pUser.PCert)) {
                  lToDoList.Add( lWQMsg.cm);
                  lDoneList.Add( lWQMsg);
               }
            }
         }

      // remove from waiting list
         foreach( WaitingQueueMsg lWQMsg in lDoneList) {
            FQMessagesWaiting4Cert.Remove( lWQMsg);
         }

         return( chatmessage[]) lToDoList.ToArray( typeof( chatmessage));
      }

      /// <summary> create x509Cert from BASE64encoded byte[]</summary>
      private static X509Certificate CreateCert( byte[] pData) {
         string lResult = "";
         foreach ( byte b in pData) {
            lResult += b;
         }
         Logger.Log( "X509Parser", Logger.SUPERFINE, "trying to create x509Cert from raw:" + lResult);

         X509Certificate x509 = null;
         try {
            x509 = new X509Certificate( pData);
         } catch ( Exception ex) {
            Logger.Log( "X509Parser", 1, "creation of x509Cert failed", ex);
            x509 = null;
         }
         if( null != x509) {
            Logger.Log( "X509Parser", Logger.FINE, "Cert created, returning");
            return x509;
         }

         Logger.Log( "X509Parser", Logger.SUPERFINE, "trying to create x509Cert from string");
         String lMaybeBase64 = null;
         try {
            lMaybeBase64 = FUtf8Enc.GetString( pData);
         } catch( Exception) {
            lMaybeBase64 = null;
         }
         if( lMaybeBase64 != null) {
            if( lMaybeBase64.IndexOf( "BEGIN CERTIFICATE") > 0) {
               // The greedy group expects a single certificate in the text.
               Match lMatch = Regex.Match( lMaybeBase64, "-*BEGIN CERTIFICATE-*\n(.*)\n-*END CERTIFICATE-*", RegexOptions.Singleline);
               lMaybeBase64 = lMatch.Groups[1].ToString();
            }
            try {
               pData = Convert.FromBase64String( lMaybeBase64);
               x509 = new X509Certificate( pData);
            } catch ( Exception ex) {
               Logger.Log( "X509Parser", 1, "creation of x509Cert failed", ex);
               x509 = null;
            }
         }
         if( null == x509)
            Logger.Log( "X509Parser", Logger.VERBOSE, "Creation of x509Cert failed!");

         return x509;
      }

      /// <summary> the texts of the leaf elements but the receivers: what build signs and ValidateSig checks</summary>
      private static String SignedText( String pXML) {
         StringBuilder lBuildString = new StringBuilder();
         // Only leaf elements whose content is plain text match. Group 1 is the whole opening tag
         // including attributes, so only a bare <receiver> is skipped. For example,
         // "<a>x</a><receiver>y</receiver><b>z</b>" gives "xz".
         MatchCollection lMatches = Regex.Matches( pXML, "<([^/>]+)>([^<]+)</[^>]+>");
         foreach( Match match in lMatches) {
            if( !match.Groups[1].Value.Equals( "receiver"))
               lBuildString.Append( match.Groups[2]);
         }
         return lBuildString.ToString();
      }

      private static bool ValidateSig( byte[] pMsg, chatmessage pcm, X509Certificate pCert) {
      // just reconstruct original String
         bool lbSuccess;
         // VerifyData hashes the same leaf text that build signed, using MD5.
         lock( Fmd5) // one hash at a time: the links validate at once
            lbSuccess = ((RSACryptoServiceProvider)pCert.RSA).VerifyData( FUtf8Enc.GetBytes( SignedText( FUtf8Enc.GetString( pMsg))), Fmd5, pcm.signature);
         if( !lbSuccess)
            Logger.Log( "SigValidator", Logger.VERBOSE, "Validation failed", pcm);

         return lbSuccess;
      }

      private static bool isTrusted( X509Certificate pCert) {
         // With no root available, every certificate is trusted.
         if( _root == null)
            return true;
         // Only one level is checked: the issuer must equal the root subject and the signature
         // must verify with the root key.
         return (pCert.IssuerName == _root.SubjectName && pCert.VerifySignature( _root.RSA));
      }

      #endregion static methods

   }

}
