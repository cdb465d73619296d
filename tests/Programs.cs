using System;
using System.Diagnostics;
using System.IO;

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
