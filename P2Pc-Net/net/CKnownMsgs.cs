/*
 * Keeps one shared, synchronized table that maps flood message IDs to the time each was first
 * added. Callers test an ID with isKnown and record it with AddMID, and deleteOld drops IDs at
 * least one minute old. Null or empty IDs are never stored and never reported as known.
 */
using System;
using System.Collections;
using P2Pc.util;

namespace P2Pc.net
{
	/// <summary>
	/// database for known messages, used in floods.
	/// </summary>
	public class CKnownMsgs
	{
		static private Hashtable FTable;

		public static int PCount{ get{ return FTable.Count; }}
        static CKnownMsgs()
        {

			FTable = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable(23));
        }
		
		public static bool isKnown(string pMid){
			if(pMid == null || pMid == "")
				return false;
			return FTable.Contains(pMid);
		}
		
		public static void AddMID(string pMid){
			if(pMid != null && pMid != ""){
				try{
					FTable.Add(pMid,DateTime.Now);
				}catch(Exception){
					Logger.Log("KnownMIDs",4,"Already added MID="+pMid);
				}
			}
		}
		
		public static void deleteOld(){
			try{
				// Enumerating a clone lets entries be removed from the live table without breaking
				// the loop.
				Hashtable FTable2 = (Hashtable) FTable.Clone();
				foreach(Object MID in FTable2.Keys)
				{
					TimeSpan ts = DateTime.Now - (DateTime) FTable2[MID];
					if ( ts.TotalMinutes >= 1 )
					{
						FTable.Remove( MID );
						Logger.Log("KnownMIDs",5, "removed MID...");
					}
				}
				
			}catch(Exception e){
				Logger.Log("KnownMIDs",2,"Error removing known MID:",e);
			}
		}
	}
}
