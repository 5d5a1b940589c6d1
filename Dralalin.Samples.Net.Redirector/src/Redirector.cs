using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

using Dralalin.Samples.Net;
using Dralalin.Samples.Net.Common;

namespace Dralalin.Samples.Net.Redirector
{
	class TcpHack
	{
		public static Socket GetSocket(TcpClient client)
		{
			PropertyInfo pinfo;
			// Reads the "Client" property, public or not, by reflection to reach the underlying Socket
			// and its RemoteEndPoint.
			pinfo = client.GetType().GetProperty("Client", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			return (Socket) pinfo.GetValue(client, null);
		}
	}

	/** Class incapsulates work with socket streams for sending in one direction.
	*/
	class TcpUnaryLink
	{
		// fields
		private NetworkStream	m_stmIn;
		private NetworkStream	m_stmOut;
		private string			m_sHeader;

		// ctors
		public TcpUnaryLink(TcpClient tcpIn, TcpClient tcpOut)
		{
			// get streams
			m_stmIn = tcpIn.GetStream();
			m_stmOut = tcpOut.GetStream();
			m_sHeader = TcpHack.GetSocket(tcpIn).RemoteEndPoint + " -> " + TcpHack.GetSocket(tcpOut).RemoteEndPoint;

			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
			thread.Start();
		}

		// threads
		public void ThreadProc()
		{
			int nSize = 4096;
			byte[] abBuffer = new byte[nSize];
			int nRead = 0;

			try
			{
				// Read returns 0 when the peer shuts down its side, which ends the relay loop. Any
				// exception also ends it and is swallowed.
				while( (nRead = m_stmIn.Read(abBuffer, 0, nSize)) > 0 )
				{
					Trace.WriteLine("send " + nRead + " raw bytes:", m_sHeader);
					// Only the first nRead bytes are valid; the rest of the buffer may hold data
					// from an earlier read.
					Logger.Log(abBuffer, 0, nRead);
					m_stmOut.Write(abBuffer, 0, nRead);
				}
			}
			catch (Exception) { }
			finally
			{
				// Closing both streams ends the opposite link too, because its own Read or Write
				// then fails and it falls through to its own cleanup.
				try
				{
					m_stmIn.Close();
					m_stmOut.Close();
				}
				finally { Trace.WriteLine("close connection", m_sHeader); }
			}
		}
	}

	/** Class creates two TcpUnaryLink. One from TCP to local and another from local to TCP.
	*/
	class TcpLinkFactory
	{
		// fields
		private string			m_sHost;
		private int				m_nPort;
		private TcpClient		m_tcpIn;

		// ctors
		private TcpLinkFactory(string sHost, int nPort, TcpClient tcpIn)
		{
			// remote host properties
			m_sHost = sHost;
			m_nPort = nPort;

			// save incomming socket
			m_tcpIn = tcpIn;
		}

		// threads
		private void ThreadProc()
		{
			// Read first: once the first link ends, it has closed this socket, and its endpoint can
			// no longer be read.
			string sClient = TcpHack.GetSocket(m_tcpIn).RemoteEndPoint.ToString();
			try
			{
				// open out socket
				TcpClient tcpOut = new TcpClient(m_sHost, m_nPort);

				// create in-connection links
				new TcpUnaryLink(m_tcpIn, tcpOut);
				// Two links, one per direction, each on its own thread. Together they form a full
				// duplex relay.
				new TcpUnaryLink(tcpOut, m_tcpIn);
			}
			catch (Exception) 
			{
				// Connect failure drops the accepted client, so no links are created for it. A client
				// that hangs up before the second link is made lands here too.
				Trace.WriteLine("failed connect to " + m_sHost + ":" + m_nPort + ", connection closed", 
					sClient);
				m_tcpIn.Close(); 
			}
		}

		// factory
		public static void Create(string sHost, int nPort, TcpClient tcpIn)
		{
			TcpLinkFactory linkFactory = new TcpLinkFactory(sHost, nPort, tcpIn);
			// The outbound connect runs on its own thread, so a slow remote host does not hold up
			// OnAccept.
			System.Threading.Thread thread = new System.Threading.Thread(
				new System.Threading.ThreadStart(linkFactory.ThreadProc));
			thread.Start();
		}
	}

	class RedirectorListener : TcpListenerThread
	{
		public RedirectorListener() : base(Redirector.LocalHost, Redirector.LocalPort) {}

		// handler
		override public bool OnAccept(TcpClient tcp)
		{
			Trace.WriteLine("Accept incoming connection: " + TcpHack.GetSocket(tcp).RemoteEndPoint);
			TcpLinkFactory.Create(Redirector.RemoteHost, Redirector.RemotePort, tcp);
			return true;
		}
	}

	class Redirector : AppConfig
	{
		private static int s_nLocalPort = -1;
		public static int LocalPort 
		{
			// A value of -1 marks "not yet set". A port given on the command line (>= 0) skips the
			// configuration lookup.
			get { if (s_nLocalPort >= 0) return s_nLocalPort; return s_nLocalPort = AppConfig.getInt("LocalPort", 7000); }
		}
		private static string s_sLocalHost = null;
		public static string LocalHost 
		{
			// Null marks "not yet set". A host set by -lhost is kept and configuration is
			// not read.
			get { if (s_sLocalHost != null) return s_sLocalHost; return s_sLocalHost = AppConfig.getStr("LocalHost", "localhost"); }
		}

		private static int s_nRemotePort = -1;
		public static int RemotePort 
		{
			get { if (s_nRemotePort >= 0) return s_nRemotePort; return s_nRemotePort = AppConfig.getInt("RemotePort", 5000); }
		}
		private static string s_sRemoteHost = null;
		public static string RemoteHost 
		{
			get { if (s_sRemoteHost != null) return s_sRemoteHost; return s_sRemoteHost = AppConfig.getStr("RemoteHost", "localhost"); }
		}

		private void Run()
		{
			Trace.WriteLine("----------------------------------------");
			Trace.WriteLine("Starting redirector...");
			Trace.WriteLine(" listening  on \"" + LocalHost + "\", port " + LocalPort);
			Trace.WriteLine(" forwarding to \"" + RemoteHost + "\", port " + RemotePort);

			// start redirection
			RedirectorListener server = new RedirectorListener();
			server.Start();
		}

		public static void Main(string[] args)
		{
			// parse command line parameters
			if (args.Length >= 1)
			{
				if (args[0] == "?" || args[0] == "--help" || args[0] == "-h")
				{
					Console.WriteLine("TCP redirector utility.");
					Console.WriteLine("Copyright 2002 (c) by Jordan Example, All right reserved.");
					Console.WriteLine("");
					Console.WriteLine("Usage: redirector.exe [options, ...] ");
					Console.WriteLine("Command line options:");
					Console.WriteLine("  -h, ?, --help     : this help");
					Console.WriteLine("  -host    <addr>   : specifies remote host address");
					Console.WriteLine("  -port    <port>   : specifies remote host port");
					Console.WriteLine("  -lhost   <port>   : specifies local host address");
					Console.WriteLine("  -lport   <port>   : specifies local port");
					Console.WriteLine("  -logfile <file>   : specifies log file name");
					Console.WriteLine("");
					return;
				}

				// Options are read as name/value pairs; an unknown name steps back one position so
				// its next token is read as a name. A trailing name with no value is ignored.
				for (int i=0, j=1; j < args.Length; i+=2, j+=2)
				{
					string sName = args[i];
					string sValue = args[j];
					
					switch (sName.ToLower())
					{
						case "-host": s_sRemoteHost = sValue; break;
						// int.Parse throws on a non-numeric port, which stops startup.
						case "-port": s_nRemotePort = int.Parse(sValue); break;
						case "-lhost": s_sLocalHost = sValue; break;
						case "-lport": s_nLocalPort = int.Parse(sValue); break;
						case "-logfile": Logger.LogFile = sValue; break;
						// Unrecognized name-value param, back up a step so we're in-sync
						default: --i; --j; break;
					}
				}
			}

			// init logger
			Logger.Init();

			// start server
			Redirector server = new Redirector();
			server.Run();
		}
	}
}
