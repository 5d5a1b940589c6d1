/*
 * Runs the built echo server and redirector as child processes and talks to them over loopback
 * TCP. Program starts each one through dotnet in a temporary directory and collects its console
 * output. Connect retries until the listener is up, and SendAndRead reads back as many bytes as it
 * sent. Disposing a Program kills its process tree and deletes its directory, so each using block
 * ends with no process left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The echo server's port is fixed by its config, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dralalin.Samples.Net.Tests {
	/// <summary>
	/// A built program run as a process in a temporary working directory, its console collected.
	/// </summary>
	class Program : IDisposable {
		private Process m_process;
		/// <summary>
		/// Locked on every access because OutputDataReceived fires on a thread-pool thread.
		/// </summary>
		private StringBuilder m_sbOut = new StringBuilder();
		public string Dir = Directory.CreateTempSubdirectory().FullName;

		public Program(string sFolder, string sName, params string[] asArgs) {
			// BaseDirectory is the test build output, such as Tests/bin/Debug/<framework>/, so
			// three levels up is the Tests folder.
			string sTests = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true };
			// The same relative output path is reused under the sibling project folder, so the
			// program's dll comes from the same configuration and framework as the tests.
			psi.ArgumentList.Add(Path.Combine(sTests, "..", sFolder, Path.GetRelativePath(sTests, AppContext.BaseDirectory), sName + ".dll"));
			foreach (string s in asArgs) psi.ArgumentList.Add(s);
			m_process = Process.Start(psi);
			// The handler is attached before BeginOutputReadLine, so no line is missed.
			m_process.OutputDataReceived += (o, e) => { lock (m_sbOut) m_sbOut.AppendLine(e.Data); };
			m_process.BeginOutputReadLine();
		}

		public string Output { get { lock (m_sbOut) return m_sbOut.ToString(); } }

		public bool Exited() {
			// Returns false if the process is still running after 10 s. The unbounded second wait
			// runs only after the first reports exit, letting the redirected output finish before
			// Output is read.
			return m_process.WaitForExit(10000) && m_process.WaitForExit(-1);
		}

		public void Dispose() {
			if (!m_process.HasExited) m_process.Kill(true);
			m_process.WaitForExit();
			// The process was waited for first, so it no longer holds the directory.
			Directory.Delete(Dir, true);
		}
	}

	public class ProgramTests {
		private const string EchoSrv = "Dralalin.Samples.Net.EchoSrv", Redirector = "Dralalin.Samples.Net.Redirector";

		public static bool WaitFor(Func<bool> f) {
			// Polls up to 100 times at 100 ms, about 10 s, then returns one final evaluation.
			for (int i = 0; i < 100 && !f(); i++) Thread.Sleep(100);
			return f();
		}

		public static byte[] ReadLog(string sPath) {
			// ReadWrite sharing lets this open a log that the running program still holds open for
			// writing.
			using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				MemoryStream ms = new MemoryStream();
				fs.CopyTo(ms);
				return ms.ToArray();
			}
		}

		// The programs start listening on a thread of their own, so the first tries may be refused.
		private static TcpClient Connect(int nPort) {
			for (int i = 0; ; i++) {
				try {
					TcpClient tcp = new TcpClient("127.0.0.1", nPort);
					// A reply that never comes then fails the test instead of hanging it.
					tcp.ReceiveTimeout = 10000;
					return tcp;
				} catch (SocketException) {
					// Allows 101 attempts, about 10 s, before the last refusal propagates.
					if (i == 100) throw;
					Thread.Sleep(100);
				}
			}
		}

		private static byte[] SendAndRead(TcpClient tcp, byte[] abData) {
			tcp.GetStream().Write(abData);
			MemoryStream ms = new MemoryStream();
			byte[] abBuffer = new byte[4096];
			int nRead;
			while (ms.Length < abData.Length && (nRead = tcp.GetStream().Read(abBuffer, 0, abBuffer.Length)) > 0) ms.Write(abBuffer, 0, nRead);
			return ms.ToArray();
		}

		[Fact]
		public void EchoServerSendsBackWhatEachOfTwoClientsSends() {
			byte[] abLong = new byte[10000];
			// A fixed seed keeps the data the same on each run.
			new Random(1).NextBytes(abLong);
			using (new Program(EchoSrv, "EchoSrv"))
			using (TcpClient tcpA = Connect(5000))
			using (TcpClient tcpB = Connect(5000)) {
				Assert.Equal(abLong, SendAndRead(tcpA, abLong));
				byte[] abShort = Encoding.ASCII.GetBytes("short");
				Assert.Equal(abShort, SendAndRead(tcpB, abShort));
				tcpB.Client.Shutdown(SocketShutdown.Send);
				// After the client half-closes, a zero-byte receive shows the server closed its
				// side too.
				Assert.Equal(0, tcpB.Client.Receive(new byte[1]));
			}
		}

		[Fact]
		public void RedirectorHelpPrintsUsageAndExits() {
			using (Program red = new Program(Redirector, "Redirector", "-h")) {
				Assert.True(red.Exited());
				Assert.Contains("Usage: redirector.exe [options, ...]", red.Output);
				Assert.False(File.Exists(Path.Combine(red.Dir, "session.log")));
			}
		}

		[Fact]
		public void RedirectorRelaysEachConnectionThroughTheRemoteHost() {
			using (new Program(EchoSrv, "EchoSrv"))
			using (Program red = new Program(Redirector, "Redirector", "-lport", "7101", "-unknown", "-port", "5000", "-logfile", "relay.log")) {
				// Ensures the echo server is accepting before the redirector relays to it.
				Connect(5000).Close();
				// Clients that send and hang up at once must not end the redirector.
				for (int i = 0; i < 20; i++) {
					using (TcpClient tcp = Connect(7101)) tcp.GetStream().Write(new byte[20]);
				}
				for (int i = 0; i < 2; i++) {
					byte[] abData = Encoding.ASCII.GetBytes("relay " + i);
					using (TcpClient tcp = Connect(7101)) {
						Assert.Equal(abData, SendAndRead(tcp, abData));
					}
				}
				Assert.Contains("Accept incoming connection: 127.0.0.1:", red.Output);
				Assert.Contains("relay 1\n", Encoding.ASCII.GetString(ReadLog(Path.Combine(red.Dir, "relay.log"))));
			}
		}

		[Fact]
		public void RedirectorClosesTheClientWhenTheRemoteHostRefusesAndGoesOn() {
			// Binding port 0 takes a free port and then releases it, so connections to it are
			// refused.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			using (Program red = new Program(Redirector, "Redirector", "-lport", "7102", "-port", nPort.ToString(), "-logfile", "fail.log")) {
				for (int i = 0; i < 3; i++) {
					using (TcpClient tcp = Connect(7102)) {
						// Zero bytes read means the redirector closed the client.
						Assert.Equal(0, tcp.GetStream().Read(new byte[1], 0, 1));
					}
				}
				string sFailed = "failed connect to localhost:" + nPort + ", connection closed";
				// Four pieces means the message appears exactly three times, once per client.
				// WaitFor allows for output that lags behind.
				Assert.True(WaitFor(() => red.Output.Split(sFailed).Length == 4), red.Output);
			}
		}
	}
}
