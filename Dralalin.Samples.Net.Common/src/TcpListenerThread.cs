using System;
using System.Net.Sockets;
using System.Threading;

namespace Dralalin.Samples.Net.Common {
	/// <summary>
	/// Basic thread that handles accepting of TCP connections.
	/// </summary>
	public abstract class TcpListenerThread {
		private TcpListener m_listener;
		private Thread m_thread;

		/// <summary>
		/// Constructs a new thread with specified port parameter.
		/// </summary>
		/// <param name="nPort">TCP port on which thread will listen for new TCP connections.</param>
		public TcpListenerThread(int nPort) {
			// Binds on all local interfaces for the given port.
			m_listener = new TcpListener(nPort);
		} //TcpListenerThread(int)

		/// <summary>
		/// Constructs a new thread with specified ip address and port parameters.
		/// </summary>
		/// <remarks>
		/// Constructor to be used when the server has more network cards,
		/// or you want to use the specific IP address for any other reason.
		/// </remarks>
		/// <param name="sLocalHost">IP address of the local host (server) network card we want to
		/// bound the listener on.</param>
		/// <param name="nPort">The TCP port we want to bind the listener on.</param>
		public TcpListenerThread(string sLocalHost,int nPort) {
			// Only the first resolved address is used; a name with several addresses binds to
			// whichever the resolver lists first.
			System.Net.IPAddress localaddr = System.Net.Dns.Resolve(sLocalHost).AddressList[0];
			m_listener = new TcpListener(localaddr,nPort);
		} //TcpListenerThread(string,int)
		
		/// <summary>
		/// Abstract method that subclasses of this thread must implement
		/// </summary>
		/// <remarks>
		/// Executed when a new TCP connection is to be accepted. <br/>
		/// Implementing class should be handling reading from clients and sending data to the clients.
		/// </remarks>
		/// <param name="tcp">TCPClient object which encapsulates accepted TCP connection.</param>
		/// <returns>True if client should continue listening, false otherwise.</returns>
		abstract public bool OnAccept(TcpClient tcp);

		/// <summary>
		/// Method that should be called from implementing class in order to start listening for
		/// TCP connections.
		/// </summary>
		public void Start() {
			// Calling Start twice would create a second thread on the same listener, and the
			// second listener Start has no guard.
			m_thread = new Thread(new ThreadStart(ThreadProc));
			m_thread.Start();
		} //Start()

		/// <summary>
		/// The loop ends when OnAccept returns false or anything throws, including an exception
		/// from OnAccept itself; the exception is swallowed, and Stop is reached either way.
		/// </summary>
		private void ThreadProc() {
			// OnAccept runs on this listening thread, so no further connection is accepted until
			// it returns.
			m_listener.Start();
			try {
				while (OnAccept(m_listener.AcceptTcpClient()) == true /* Accept connections */);
			} catch (Exception) {}
			m_listener.Stop();
		} //ThreadProc()
	}
}
