namespace P2Pc.net {

 using System;
using System.Xml.Serialization;
using Mono.Security.X509;
 using Mono.Security.Cryptography;
 using P2Pc.util;
 

    /// <summary>
    /// Representation of a User on the peers network.
    /// </summary>
    public class CUser : IUser, IAbstractNetInfo {
        /// <summary>
        /// An entry of the routing table of a user.
        /// </summary>
         private class RoutingTableEntry {
             public CNode FRouteOver = null;
             /// <summary>
             /// Unused slots hold int.MaxValue (2147483647) hops, so any real hop count wins in
             /// addRoute and the slot fails the 32-hop limit in RepairRouting.
             /// </summary>
             public uint FiHops = (uint)int.MaxValue;
         }

        public bool FbGCMPending;
        RoutingTableEntry[] FRouting;
        String FNick;
        X509Certificate FCert;
      /// <summary>
      /// Initializes a new instance of the CUser class.
      /// </summary>
      /// <param name="pNick">the nick of this user on the network</param>
     public CUser(String pNick)
      {
          FNick = pNick;
          // Three route slots, slot 0 being the one PBestRoute uses.
          FRouting = new RoutingTableEntry[3];
          for (int i = 0; i < 3; i++) {
              FRouting[i] = new RoutingTableEntry();
          }
      }

     /// <summary>
     /// sets the object up to be a local user
     /// </summary>
     /// <param name="pNick">the users nickname</param>
     /// <param name="local">true if this user is local</param>
     public CUser(String pNick, bool local)
         : this(pNick) {
         if (local) {
             FRouting[0].FiHops = 0;
             FRouting[0].FRouteOver = null;
         }
     }

      /// <summary>
      /// initializes a new instance of the CUser class with an initial route
      /// </summary>
      /// <param name="pNick">the nick of this user on the network</param>
      /// <param name="pRoute">the initial connection via witch this user is reachable</param>
      /// <param name="pHops">the initial hops needed to a send CM to this user via pRoute</param>
     public CUser(String pNick, CNode pRoute, uint pHops)
         : this(pNick){
              FRouting[0].FiHops = pHops;
              FRouting[0].FRouteOver = pRoute;           
      }

     public void addRoute(CNode pRouteOver, uint pHops) {
         // A null pRouteOver throws here, outside the try; an unlinked node is ignored.
         if (!pRouteOver.PbLinked)
             return;
         try {
             // A better or replacing route overwrites slot 0; the old best is dropped, not moved
             // to slot 1.
             if (pHops < FRouting[0].FiHops || !FRouting[0].FRouteOver.PbLinked) {
                 FRouting[0].FiHops = pHops;
                 FRouting[0].FRouteOver = pRouteOver;
                 Logger.Log("User:" + FNick, 4, "added route[1] over " + pRouteOver + "(" + pHops + ")");
                 return;
             }
             // A node already in slot 0 never also goes into slot 1 here, nor one in slot 0 or 1
             // into slot 2.
             if (pRouteOver != FRouting[0].FRouteOver && (pHops < FRouting[1].FiHops || !FRouting[1].FRouteOver.PbLinked)) {
                 FRouting[1].FiHops = pHops;
                 FRouting[1].FRouteOver = pRouteOver;
                 Logger.Log("User:" + FNick, 4, "added route[2] over " + pRouteOver + "(" + pHops + ")");
                 return;
             }
             if ((pRouteOver != FRouting[0].FRouteOver && pRouteOver != FRouting[1].FRouteOver)
                    && (pHops < FRouting[2].FiHops || !FRouting[2].FRouteOver.PbLinked)) {
                 FRouting[2].FiHops = pHops;
                 FRouting[2].FRouteOver = pRouteOver;
                 Logger.Log("User:" + FNick, 4, "added route[3] over " + pRouteOver + "(" + pHops + ")");
             }
         } catch(Exception) {
             Logger.Log("User:" + FNick, 2, "Error adding new route");
         }
     }

     public void RepairRouting() {
         // Walks from slot 2 down so each slot is repaired before it is moved up one place.
         for (int i = 2; i >= 0; i--) {
             // Keeps a slot that is empty or linked and within 32 hops; an empty slot still fails
             // the hop test, so it is refilled.
             if ((FRouting[i].FRouteOver == null || FRouting[i].FRouteOver.PbLinked) && FRouting[i].FiHops <= 32) {
                 continue;
             }
             // Moves the next slot up and clears it, so no entry object sits in two slots.
             FRouting[i] = (i == 2) ? new RoutingTableEntry() : FRouting[i + 1];
             if (i < 2)
                 FRouting[i + 1] = new RoutingTableEntry();
         }
         Logger.Log("User:" + FNick, 4, "repaired routing");
     }
     
      #region IPlugin
      /// <summary>
      /// decodes and prints data of CUser
      /// </summary>
      /// <returns>a human readable string of the Class' variables</returns>
      public override string ToString() {
          String FromStr = FRouting[0].FRouteOver != null ? FRouting[0].FRouteOver.PNodeName.ToString() : "";
          return "User{" + FNick + ",crt=" + (FCert != null) + "," + FromStr + ",hps="+FRouting[0].FiHops+"}";
      }
      #endregion

      #region IProperties

      /// <summary>
      /// returns a node that is linked using the least needed number of hops
      /// </summary>
      public CNode PBestRoute {
          get {
              // Zero hops marks the local user, as set by the local constructor.
              if (FRouting[0].FiHops == 0 && CConMan.PLocalNickName == FNick) {
                  return CConMan.PLocalNode;
              } else
                  if (FRouting[0].FRouteOver != null && FRouting[0].FRouteOver.PbLinked && FRouting[0].FiHops < 33)
                      return FRouting[0].FRouteOver;
                  else {
                      // Reading this property can reorder the routing table.
                      RepairRouting();
                      if (FRouting[0].FRouteOver != null && FRouting[0].FRouteOver.PbLinked && FRouting[0].FiHops < 33)
                          return FRouting[0].FRouteOver;
                      else
                          throw new ENetException("User " + FNick + " not reachable!");
                  }
          }
      }

      /// <summary>
      /// returns the number of hops that are needed to send a message to this user
      /// </summary>
      public uint PBestRouteHops {
          get {
              // Gives 2147483647 while no route is known.
              return FRouting[0].FiHops;
          }
      }

      /// <summary>
      /// Gets the name of the user.
      /// </summary>
      public String PNick {
          get { return FNick; }
      }

      /// <summary>
      /// gets if a request for this users certificate is pending
      /// </summary>
      public bool PbGCMPending {
          get { return FbGCMPending; }
          set { FbGCMPending = value; }
      }

      /// <summary>
      /// gets or sets the certificate of this user
      /// </summary>
      public X509Certificate PCert {
          get { return FCert; }
          set { FCert = value; }
      }

      /// <summary>
      /// constructs and returns an RSAManaged object only using this classes
      /// certificate
      /// </summary>
      public RSAManaged PRSAM {
          get {
              if(FCert == null) return null;
              RSAManaged msar = new RSAManaged();
              // Exports only the public key; each call builds a new RSAManaged.
              msar.ImportParameters(FCert.RSA.ExportParameters(false));
              return msar;
          }
      }
      #endregion
  }
}
