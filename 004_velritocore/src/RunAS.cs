/*
 * Runs the program named in the first argument as the user and password given next, passes an
 * optional fourth argument as its command line, and waits for it to exit.
 */
using System.Diagnostics;
using System.Security;

namespace velrito.core
{
	class RunAS
	{
		static void Main(string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo(args[0]);
			// A missing fourth value leaves the arguments empty; fewer than three values throw
			// before any process starts.
			if (args.Length > 3)
			{
				start.Arguments = args[3];
			}
			SecureString ss = new SecureString();
			
			string password = args[2];
			foreach(char x in password)
			{
				ss.AppendChar(x);
			}
			start.UserName = args[1];
			start.Password = ss;
			// The shell must be off for the user name and password to be used.
			start.UseShellExecute = false;
			Process proc = Process.Start(start);
			proc.WaitForExit();
		}
	}
}
