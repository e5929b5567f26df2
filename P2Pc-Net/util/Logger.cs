/*
 * Provides static, process-wide logging. Every Log overload passes its arguments to the
 * five-argument version. That version writes a timestamped line to a synchronized writer, the
 * console by default, when the message level is at or below the current threshold, and sends the
 * same line to an optional registered callback. The threshold starts at ERROR, which is 1.
 */
using System;
using P2Pc.io;

namespace P2Pc.util
{
	public delegate void DLogger(string message);

	/// <summary>
	/// central facitlity for logging. all services should log to this facitlity
	/// to ease debugging.
	/// </summary>
	public class Logger
	{
		private static System.IO.TextWriter FStream = System.IO.TextWriter.Synchronized(System.Console.Out);
		private static DLogger logmethod         = null;  

		public static System.IO.TextWriter PStream{
			set{
				// A null writer keeps the current one, but the notice is still logged.
				if( value != null )
					FStream = System.IO.TextWriter.Synchronized(value);
				Log("Logger", 0, "Logging initialized for this stream");
			}
		}

		public static DLogger PLogger{
			set{
			    System.Console.WriteLine("logger registered.");
				logmethod = value;
				Log("Logger", 0, "Logger registered");
			}
		}
		
		/// <summary>
		/// These map onto ELevels ordinals, INFO 0 through INSANE 5, so NOTICE is 0, NON_CRITICAL
		/// 2, VERBOSE 3, FINE 4 and SUPERFINE 5.
		/// </summary>
		public const int NOTICE       = (int)ELevels.INFO;
		public const int NON_CRITICAL = (int)ELevels.WARNING;
		public const int VERBOSE      = (int)ELevels.DEBUG;
		public const int FINE         = (int)ELevels.VERBOSE;
		public const int SUPERFINE    = (int)ELevels.INSANE;

		private static int FLevel = (int)ELevels.ERROR;
		public static int PLevel{
			get{ return FLevel; }
			// Only 1 to 5 are accepted; 0 or anything above 5 leaves the level unchanged.
			set{ if( value >0 && value < 6 ){ 
					FLevel = value;
					Log("Logger", 0, "LogLevel set to "+ value+" (" + Enum.Format(typeof(ELevels), value, "G")+")" );
				}
			}
		}
				
		public static void Log(string pSource, int pLevel, string pStr2Log, chatmessage pcm, Exception e){
			// Lower numbers pass more easily: at level 1, a level-0 or level-1 message is written
			// and a level-3 message is dropped.
			if(pLevel <= FLevel)
			{
				// Exception text is appended only when the threshold is above DEBUG, which means
				// level 4 or 5.
				FStream.WriteLine(
					log_start(pLevel) + 
					" [" +pSource + "] "
					+ pStr2Log
					+(pcm != null? " \""+ pcm.ToString() +"\"":"")
					+( FLevel > (int)ELevels.DEBUG && e != null?":\""+e.ToString()+"\"":"")
					);
				FStream.Flush();
				if (logmethod!=null)
					logmethod(
					log_start(pLevel) + 
					" [" +pSource + "] "
					+ pStr2Log
					+(pcm != null? " \""+ pcm.ToString() +"\"":"")
					+( FLevel > (int)ELevels.DEBUG && e != null?":\""+e.ToString()+"\"":"")
					+"\n"
					);
			}
		}
		
		public static void Log(string pSource, int pLevel, string pStr2Log){
			Log(pSource, pLevel, pStr2Log, null, null);
		}
        public static void Log(string pSource, int pLevel, string pStr2Log, chatmessage cm){
			Log(pSource, pLevel, pStr2Log, cm, null);
		}
        public static void Log(string pSource, int pLevel, string pStr2Log, Exception e){
			Log(pSource, pLevel, pStr2Log, null, e);
		}
		

        private static string log_start(int lev){
			return System.DateTime.Now.ToString("G", null) + " " +
				Enum.Format(typeof(ELevels), lev, "G");
		}
		
		private enum ELevels{
			INFO,ERROR,WARNING,DEBUG,VERBOSE,INSANE
		}
	}
}
