using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// Runs the built programs with mono, as a user does, in a temporary folder of the test.
	/// </summary>
	static class Programs
	{
		public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

		public static string NewFolder(){
			string folder = Path.Combine(Path.GetTempPath(), "tests-"+Guid.NewGuid());
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Polls every 100 ms, for up to 10 s, until done; tells whether it got done.
		/// </summary>
		public static bool Until(Func<bool> done){
			for(int i=0;i<100;i++){
				if(done()){
					return true;
				}
				Thread.Sleep(100);
			}
			return done();
		}

		/// <summary>
		/// Starts the program; env holds pairs of names and values of settings for it.
		/// </summary>
		public static Process Start(string program, string args, string folder, params string[] env){
			ProcessStartInfo info = new ProcessStartInfo("mono", "\""+Path.Combine(Dir, program)+"\" "+args);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			for(int i=0;i<env.Length;i+=2){
				info.EnvironmentVariables[env[i]] = env[i+1];
			}
			return Process.Start(info);
		}

		/// <summary>
		/// Runs the program to its end and returns what it printed.
		/// </summary>
		public static string Run(string program, string args, string folder, out int exitCode, params string[] env){
			using(Process process = Start(program, args, folder, env)){
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}
	}
}
