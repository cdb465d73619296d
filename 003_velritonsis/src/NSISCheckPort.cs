using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace velrito.nsis
{
	//check if port is blocked; return 1 if port is blocked otherwise 0
	//params:
	// IP to check the port
	// port to check
	// optional list of ports already in use - separated by semicolon per one port.

	internal static class NSISCheckPort
	{
		[STAThread]
		private static void Main(string[] args)
		{
			string ip = null;
			string port = null;

			if (args.Length > 1)
			{
				ip = args[0];
				port = args[1];
			}


			ArrayList searchPorts = new ArrayList();

			//parse the third argument with port(s)
			if ((args.Length > 2) && (args[2] != null))
			{
				string portList = args[2];
				// "80; 443;;" yields "80" and "443"; blank entries are dropped so they never
				// match.
				string[] ports = portList.Split(new char[] {';'});
				if (ports != null)
				{
					int len = ports.Length;
					for (int i=0; i<len; i++)
					{
						if (ports[i] != null)
						{
							string x = ports[i].Trim();
							if (x.Length > 0)
							{
								searchPorts.Add(x);
							}
						}
					}
				}
			}


			bool bBlocked = false;

			//if port is found in the list of our port, than it is blocked, otherwise try to bind
			if (searchPorts.Contains(port.Trim()))
			{
				bBlocked = true;
			}
			else
			{
				Socket s = null;
				try
				{
					// ProtocolType.IP with a stream socket; any failure here, in parsing or in
					// Bind, lands in the catch and counts as blocked.
					s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
					IPAddress ipAddress = IPAddress.Parse(ip);
					IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, Int32.Parse(port));
					s.Bind(ipEndPoint);
					s.Close();
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					//there is an exception - therefore port is blocked
					bBlocked = true;
				}
				finally
				{
					try
					{
						// Closing again after the earlier Close is harmless, and any exception
						// here, including a null socket, is swallowed.
						s.Close();
					}
					catch (Exception)
					{
					}
				}
			}

			//treat status 0 as false and 1 as true; return 0 if port was bound otherwise 1
			if (bBlocked == false)
			{
				Console.WriteLine("Not Bound");
				Environment.ExitCode = 0;
			}
			else
			{
				Console.WriteLine("Bound");
				Environment.ExitCode = 1;
			}

		}
	}
}
