using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
	/// <summary>
	/// NetBiosBridge with the stand-ins of stubs/. The stop command waits for every other bridge
	/// on the machine, so these tests never run beside each other.
	/// </summary>
	[Collection("NetBiosBridge")]
	public class NetBiosBridgeTests
	{
		static readonly Type bridge = Assembly.Load("NetBiosBridge").GetType("velrito.core.netbios.NetBiosBridge");

		/// <summary>
		/// Runs the bridge's Main in this process on a thread of its own, as the program starts it.
		/// </summary>
		static Thread StartMain(params string[] args){
			Thread thread = new Thread(() => bridge.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {args}));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return thread;
		}

		/// <summary>
		/// Waits until the window that the bridge opened shows the expected text, closes it and
		/// returns its text.
		/// </summary>
		static string CloseWindow(string expected){
			string text = "";
			Programs.Until(() => {
				try {
					foreach(Form form in Application.OpenForms){
						if(form.IsHandleCreated && form.Visible){
							text = (string) form.Invoke(new Func<string>(() => form.Controls[0].Text));
							if(text.Contains(expected)){
								form.Invoke(new MethodInvoker(form.Close));
							}
						}
					}
				} catch (InvalidOperationException){
					// the forms changed while they were listed
				}
				return text.Contains(expected);
			});
			return text;
		}

		[Fact]
		public void MissingKeyOpensTheUsageDialog(){
			Thread main = StartMain("command=start", "netbiosname=X");
			string text = CloseWindow("Wrong paramaters, usage:");
			Assert.Contains("command=[start|stop|findName|showlanas]", text);
			Assert.True(main.Join(10000));
		}

		[Fact]
		public void ShowlanasListsTheLanas(){
			Environment.SetEnvironmentVariable("NETBIOS_LANAS", "0,3");
			try {
				Thread main = StartMain("command=showlanas");
				string text = CloseWindow("Lana-Number #2: 3");
				Assert.Contains("Lana-Number #1: 0", text);
				Assert.True(main.Join(10000));
			} finally {
				Environment.SetEnvironmentVariable("NETBIOS_LANAS", null);
			}
		}

		static int FreePort(){
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Waits for the name's file that the Netapi32 stand-in writes and returns the port in it.
		/// </summary>
		static int NamePort(string file){
			int port = 0;
			if(!Programs.Until(() => File.Exists(file) && int.TryParse(File.ReadAllText(file), out port))){
				throw new TimeoutException(file);
			}
			return port;
		}

		static int Bridge(string args, string folder){
			int exitCode;
			Programs.Run("NetBiosBridge.exe", args, folder, out exitCode, "NETBIOS_NAMES_DIR", Path.Combine(folder, "names"));
			return exitCode;
		}

		static Process StartBridge(string args, string folder, params string[] env){
			string[] all = new string[env.Length+2];
			env.CopyTo(all, 0);
			all[env.Length] = "NETBIOS_NAMES_DIR";
			all[env.Length+1] = Path.Combine(folder, "names");
			return Programs.Start("NetBiosBridge.exe", args, folder, all);
		}

		[Fact]
		public void CallerBytesComeBackThroughTheBridgeAndTheCifsServer(){
			string folder = Programs.NewFolder();
			int port = FreePort();
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Programs.Dir, "cifs-server"), port.ToString());
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using(Process cifs = Process.Start(info))
			using(Process started = StartBridge("command=start netbiosname=relay server=127.0.0.1 port="+port, folder)){
				try {
					using(TcpClient caller = Caller(NamePort(Path.Combine(folder, "names", "RELAY.0")))){
						byte[] sent = System.Text.Encoding.ASCII.GetBytes("hello bridge");
						caller.GetStream().Write(sent, 0, sent.Length);
						Assert.Equal(sent, Receive(caller.GetStream(), sent.Length));
					}
					Assert.Equal("caller: 127.0.0.1", cifs.StandardOutput.ReadLine().Trim());
					Assert.Equal("frame: 12 bytes", cifs.StandardOutput.ReadLine());
				} finally {
					Bridge("command=stop netbiosname=relay", folder);
					Assert.True(started.WaitForExit(10000));
					cifs.Kill();
				}
			}
		}

		static TcpClient Caller(int port){
			TcpClient caller = new TcpClient("127.0.0.1", port);
			caller.ReceiveTimeout = 10000;
			return caller;
		}

		/// <summary>
		/// Reads up to length bytes; fewer when the stream ends first.
		/// </summary>
		static byte[] Receive(Stream stream, int length){
			byte[] received = new byte[length];
			int got = 0, count;
			while(got<length && (count = stream.Read(received, got, length-got))>0){
				got += count;
			}
			Array.Resize(ref received, got);
			return received;
		}

		/// <summary>
		/// As the CIFS server: takes the bridge's next connection and handshake, and answers a
		/// header of the given frame type.
		/// </summary>
		static NetworkStream Answer(TcpListener server, byte frameType){
			NetworkStream stream = server.AcceptTcpClient().GetStream();
			Receive(stream, Receive(stream, 4)[3]);
			stream.Write(new byte[] {frameType, 0, 0, 0}, 0, 4);
			return stream;
		}

		[Fact]
		public void SplitServerHeaderIsRelayedAndAFailingServerHangsUpTheCaller(){
			string folder = Programs.NewFolder();
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			using(Process started = StartBridge("command=start netbiosname=fails server=127.0.0.1 port="+((IPEndPoint) server.LocalEndpoint).Port, folder)){
				try {
					int port = NamePort(Path.Combine(folder, "names", "FAILS.0"));
					using(TcpClient caller = Caller(port)){
						NetworkStream stream = Answer(server, 0);
						// a frame whose header comes in two segments
						stream.Write(new byte[] {0, 0}, 0, 2);
						Thread.Sleep(200);
						stream.Write(new byte[] {0, 2, 7, 8}, 0, 4);
						Assert.Equal(new byte[] {7, 8}, Receive(caller.GetStream(), 2));
						// the server closes the connection
						stream.Close();
						Assert.Empty(Receive(caller.GetStream(), 1));
					}
					// the server rejects the handshake
					using(TcpClient caller = Caller(port)){
						Answer(server, 1);
						Assert.Empty(Receive(caller.GetStream(), 1));
					}
					// the server can't be reached
					server.Stop();
					using(TcpClient caller = Caller(port)){
						Assert.Empty(Receive(caller.GetStream(), 1));
					}
				} finally {
					server.Stop();
					Bridge("command=stop netbiosname=fails", folder);
					Assert.True(started.WaitForExit(10000));
				}
			}
		}

		[Fact]
		public void HeldNameIsFoundRefusedToASecondStartAndFreedByStop(){
			string folder = Programs.NewFolder();
			using(Process started = StartBridge("command=start netbiosname=held server=127.0.0.1 port=1", folder)){
				try {
					NamePort(Path.Combine(folder, "names", "HELD.0"));
					Assert.Equal(1, Bridge("command=findName netbiosname=held", folder));
					Assert.Equal(0, Bridge("command=findName netbiosname=other", folder));

					using(Process second = StartBridge("command=start netbiosname=held server=127.0.0.1 port=1", folder)){
						bool ended = second.WaitForExit(10000);
						if(!ended){
							second.Kill();
						}
						Assert.True(ended);
						string output = second.StandardOutput.ReadToEnd();
						Assert.Contains("AddName \"HELD\" on lana 0: 13", output);
						Assert.DoesNotContain("Listening on lana", output);
					}

					Bridge("command=stop netbiosname=held", folder);
					Assert.True(started.WaitForExit(10000));
					Assert.Equal(0, Bridge("command=findName netbiosname=held", folder));
				} finally {
					if(!started.HasExited){
						started.Kill();
					}
				}
			}
		}

		[Fact]
		public void LanaOptionAddsTheNameOnThatLanaAlone(){
			string folder = Programs.NewFolder();
			using(Process started = StartBridge("command=start netbiosname=one server=127.0.0.1 port=1 lana=3", folder, "NETBIOS_LANAS", "0,3")){
				try {
					NamePort(Path.Combine(folder, "names", "ONE.3"));
					Assert.Equal(new[] {"ONE.3"}, Array.ConvertAll(Directory.GetFiles(Path.Combine(folder, "names")), Path.GetFileName));
				} finally {
					Bridge("command=stop netbiosname=one", folder);
					Assert.True(started.WaitForExit(10000));
				}
			}
		}

		[Fact]
		public void DebugWindowHoldsTheLog(){
			string folder = Programs.NewFolder();
			Environment.SetEnvironmentVariable("NETBIOS_NAMES_DIR", Path.Combine(folder, "names"));
			string current = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(folder);
			try {
				Thread main = StartMain("command=start", "netbiosname=debug", "server=127.0.0.1", "port=1", "debug=true");
				string text = CloseWindow("Listening on lana: 0");
				Assert.Contains("AddName \"DEBUG\" on lana 0: 0", text);
				Assert.True(main.Join(10000));

				// The bridge goes on logging after its window closed, and stops.
				Bridge("command=stop netbiosname=debug", folder);
				Assert.True(Programs.Until(() => (long) bridge.GetField("listeners").GetValue(null)==0));
			} finally {
				// as in a new process, the next Main has no window yet
				bridge.GetField("outputForm").SetValue(null, null);
				Directory.SetCurrentDirectory(current);
				Environment.SetEnvironmentVariable("NETBIOS_NAMES_DIR", null);
			}
		}
	}
}
