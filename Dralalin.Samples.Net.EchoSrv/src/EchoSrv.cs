/*
 * Runs a TCP echo server: each accepted connection gets its own thread, which writes back every
 * chunk it reads until the peer closes the stream or an error occurs, and then closes the client.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using Dralalin.Samples.Net.Common;

namespace Dralalin.Samples.Net.EchoSrv 
{
	/// <summary>
	/// Echo Thread Class
	/// </summary>
	class EchoThread
	{
		private TcpClient m_tcp;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="tcp">client TCP connection</param>
		public EchoThread(TcpClient tcp)
		{
			m_tcp = tcp;

            // The thread starts inside the constructor, so OnAccept returns without waiting for
            // the client to finish.
            Thread t = new Thread(ThreadProc);
			t.Start();
		}

		private void ThreadProc() 
		{
			try 
			{
				NetworkStream ns = m_tcp.GetStream();
				
				byte[] abBuffer = new byte[4*1024];
				int nBytes = 0;
				// Read returns 0 once the peer closes its side, which ends the loop; only the
				// nBytes actually read are written back.
				while((nBytes = ns.Read(abBuffer, 0, 4*1024)) > 0)
				{
					ns.Write(abBuffer, 0, nBytes);
				}
			} 
			catch (Exception) 
			{
			}
			finally
			{
				// The finally block closes the client both after a normal end and after an
				// exception the catch has swallowed.
				m_tcp.Close();
			}
		}
	}

	/// <summary>
	/// Echo Server Class
	/// </summary>
	class EchoSrv : TcpListenerThread
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="nPort"></param>
		private EchoSrv(int nPort) : base(nPort)
		{
		}

        public static void Main() 
        {
            Logger.Init();

			EchoSrv server = new EchoSrv( AppConfig.getInt("Port", 5000) );
			server.Start();
		}

		public override bool OnAccept(TcpClient tcp) 
		{
			new EchoThread(tcp);

			return true;
		}
	}
}
