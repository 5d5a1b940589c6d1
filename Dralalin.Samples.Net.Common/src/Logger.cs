using System;
using System.IO;
using System.Diagnostics;

namespace Dralalin.Samples.Net.Common {
	/// <summary>
	/// Basic Logging class
	/// </summary>
	/// <remarks>
	/// This class provides very basic logging capabilities through the Trace mechanism. <br/>
	/// Logging data is written both to the console and to a log file <br/>
	/// Log file can be configured in the config file (App.config) via LogFileName setting. <br/>
	/// Default log file is called session.log
	/// </remarks>
	public class Logger {
		private   static bool      s_fInitialized = false;
		private	  static string    s_sLogFile      = null;
		private   static Stream    s_stmLog      = null;

		/// <summary>
		/// Internal init, performed on first log call if log file has not been configured.
		/// </summary>
		private static void InternalInit() {
			if (!s_fInitialized) {
				Trace.AutoFlush = true;
				// Clearing removes the default listener, leaving only the console and the log file
				// as outputs.
				Trace.Listeners.Clear();
				Trace.Listeners.Add(new TextWriterTraceListener(System.Console.Out));
				if (s_stmLog==null) {
					// A name assigned through LogFile before the first log call wins over the
					// LogFileName setting; assigning it afterwards has no effect because the
					// stream is already open.
					if (s_sLogFile==null) {
						s_sLogFile = Common.AppConfig.getStr("LogFileName","session.log");
					}
					// Append keeps earlier sessions; the file is created if absent.
					s_stmLog = new FileStream(s_sLogFile, FileMode.Append);
					Trace.Listeners.Add(new TextWriterTraceListener(s_stmLog));
				}
				// Set once the file is open, so a failing FileStream is tried again on the next call.
				s_fInitialized = true;
			}
		} //InternalInit()
		
		/// <summary>
		/// Log file name.
		/// </summary>
		/// <remarks>
		/// If not configured it will be picked up from App.config via LogFileName setting,
		/// or will default to session.log
		/// </remarks>
		public static string LogFile {
			get { return s_sLogFile; }
			set { s_sLogFile = value; }
		}

		/// <summary>
		/// Initializes logging
		/// </summary>
		/// <remarks>
		/// If not initialized, <b>InternalInit</b> is called before each log call.
		/// </remarks>
		/// <see cref="InternalInit()"/>
		public static void Init() {
			InternalInit();
		}

		/// <summary>
		/// Performs logging into the log file and console.
		/// </summary>
		/// <param name="s">A string to be written</param>
		public static void Log(string s) {
			// The lock serializes whole lines so text from concurrent threads is not interleaved.
			lock(typeof(Logger)) {
				InternalInit();
				string sData = DateTime.Now+" "+s;
				System.Console.WriteLine(sData);
				// UTF-8, as the Trace listener writes its lines to the same file.
				Log(System.Text.Encoding.UTF8.GetBytes(sData));
			}
		} //Log(string)

		/// <summary>
		/// Logs the exception (stacktrace included)
		/// </summary>
		/// <param name="e">The Exception</param>
		public static void Log(Exception e) {
			Log(e.ToString());
		} //Log(Exception)

		/// <summary>
		/// Writes binary data to the log. Data is written as bytes, with no conversion at all.
		/// </summary>
		/// <remarks>
		/// Binary data can be written to the console as well, but performance
		/// drops significantly.
		/// </remarks>
		/// <param name="abData">Byte array to write to the log.</param>
		public static void Log(byte[] abData) {
			Log(abData,0,abData.Length);
		} //Log(byte[])

		/// <summary>
		/// Writes binary data to the log. Data is written as bytes, with no conversion at all.
		/// </summary>
		/// <remarks>
		/// Binary data can be written to the console as well, but performance
		/// drops significantly.
		/// </remarks>
		/// <param name="abData">Byte array to write to the log.</param>
		/// <param name="nStart">Byte index to start writing from. First index in array is 0.</param>
		/// <param name="nLen">How many bytes to write to the log.</param>
		public static void Log(byte[] abData,int nStart,int nLen) {
			// Like Log(string), this path takes the lock; unlike it, it writes no timestamp, and
			// nothing goes to the console.
			lock(typeof(Logger)) {
				InternalInit();
				s_stmLog.Write(abData,nStart,nLen);
				s_stmLog.WriteByte((byte)'\n');
				s_stmLog.Flush();
			}
		} //Log(byte[],int,int)
	}
}
