/*
 * Runs the small tools MoveUtil, NSISCheckPort, RunAS and TempFolder under mono in a temporary
 * folder, checking what each prints, its exit code and the files or folders it leaves. Each test
 * starts a separate process per call, so results come only from output and the file system.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class ToolTests
	{
		[Fact]
		public void MoveUtilMovesAFileAndAFolder(){
			string folder = Programs.NewFolder();
			File.WriteAllText(Path.Combine(folder, "a.txt"), "data");
			Directory.CreateDirectory(Path.Combine(folder, "dir"));
			int exitCode;

			// A successful move prints nothing.
			Assert.Equal("", Programs.Run("MoveUtil.exe", "a.txt b.txt", folder, out exitCode));
			Assert.Equal("data", File.ReadAllText(Path.Combine(folder, "b.txt")));
			Assert.False(File.Exists(Path.Combine(folder, "a.txt")));

			Programs.Run("MoveUtil.exe", "dir moved", folder, out exitCode);
			Assert.True(Directory.Exists(Path.Combine(folder, "moved")));
			Assert.False(Directory.Exists(Path.Combine(folder, "dir")));
		}

		[Fact]
		public void MoveUtilWithOneArgumentPrintsAnError(){
			string folder = Programs.NewFolder();
			File.WriteAllText(Path.Combine(folder, "a.txt"), "data");
			int exitCode;
			// With only one argument nothing is moved, so a.txt stays.
			Assert.StartsWith("Error: ", Programs.Run("MoveUtil.exe", "a.txt", folder, out exitCode));
			Assert.True(File.Exists(Path.Combine(folder, "a.txt")));
		}

		[Fact]
		public void NSISCheckPortTellsFreeListedAndHeldPorts(){
			string folder = Programs.NewFolder();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try {
				string held = ((IPEndPoint) listener.LocalEndpoint).Port.ToString();
				int exitCode;

				// the bind's error message comes first
				Assert.EndsWith("\nBound", Programs.Run("NSISCheckPort.exe", "127.0.0.1 "+held, folder, out exitCode).Trim());
				// Exit code 1 goes with "Bound", 0 with "Not Bound".
				Assert.Equal(1, exitCode);

				listener.Stop();
				Assert.Equal("Not Bound", Programs.Run("NSISCheckPort.exe", "127.0.0.1 "+held, folder, out exitCode).Trim());
				Assert.Equal(0, exitCode);

				// The port is free now, but it is named in the third argument's list, whose
				// entries are separated by ';' with spaces and empty entries, so it is still
				// reported as Bound.
				Assert.Equal("Bound", Programs.Run("NSISCheckPort.exe", "127.0.0.1 "+held+" \" 80; "+held+";;\"", folder, out exitCode).Trim());
				Assert.Equal(1, exitCode);
			} finally {
				listener.Stop();
			}
		}

		[Fact]
		public void RunASRunsTheProgramWithItsArgumentsAndWaits(){
			string folder = Programs.NewFolder();
			int exitCode;
			// The arguments are program, user, password and the program's parameters; the escaped
			// quotes hand sh one -c script. The sleep makes out.txt appear only late, so reading
			// it right after Run shows that RunAS waited.
			Programs.Run("RunAS.exe", "/bin/sh nobody secret \"-c \\\"sleep 1; echo ran > out.txt\\\"\"", folder, out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Equal("ran\n", File.ReadAllText(Path.Combine(folder, "out.txt")));
		}

		[Fact]
		public void TempFolderMakesANewFolderUnderVelrito(){
			string folder = Programs.NewFolder();
			int exitCode;
			string path = Programs.Run("TempFolder.exe", "build", folder, out exitCode).Trim();
			Assert.True(Directory.Exists(path));
			Assert.Equal(Path.Combine(Path.GetTempPath(), "velrito"), Path.GetDirectoryName(path));
			Assert.StartsWith("build-", Path.GetFileName(path));
			// A second run with the same prefix must make another folder.
			Assert.NotEqual(path, Programs.Run("TempFolder.exe", "build", folder, out exitCode).Trim());
		}
	}
}
