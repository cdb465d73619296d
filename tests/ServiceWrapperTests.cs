/*
 * Runs ServiceWrapper.exe under mono-service from a fresh temporary folder and checks the service
 * by the trace and lock files it leaves behind, while the installer tests call
 * ServiceWrapperInstaller's before-steps directly through reflection. StartService copies the exe
 * and, if given, the conf into the folder; WaitForTrace then polls a file until it holds the
 * expected text, so each check waits for the separate service process.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using velrito.winclient.ServiceWrapper;
using Xunit;

namespace Tests
{
	public class ServiceWrapperTests
	{
		/// <summary>
		/// Starts the service under mono-service as the README does, from a folder that holds the
		/// exe and, when conf is not null, servicewrapper_NAME.conf.
		/// </summary>
		static Process StartService(string folder, string name, string conf, string options){
			File.Copy(Path.Combine(Programs.Dir, "ServiceWrapper.exe"), Path.Combine(folder, "ServiceWrapper.exe"));
			if(conf!=null){
				File.WriteAllText(Path.Combine(folder, "servicewrapper_"+name+".conf"), conf);
			}
			ProcessStartInfo info = new ProcessStartInfo("mono-service", options+" -l:"+name+".lock '.\\ServiceWrapper.exe' -s"+name);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// MONO_IOMAP=all lets mono map the Windows-style '.\\ServiceWrapper.exe' path onto the
			// folder's file.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		static string WaitForTrace(string file, string expected){
			string text = "";
			// A missing file reads as "", so polling goes on until the file appears and holds the
			// text, or 10 s pass.
			Programs.Until(() => (text = File.Exists(file) ? File.ReadAllText(file) : "").Contains(expected));
			return text;
		}

		[Fact]
		public void ServiceRunsTheStartAndStopCommandsOfItsConf(){
			string folder = Programs.NewFolder();
			string trace = Path.Combine(folder, "trace.txt");
			// The conf's line without '=' must not stop the service from starting, and StartParam
			// goes through sh, so $word expands to "started".
			StartService(folder, "demo", "StartCommand=/bin/sh\nStartParam=-c \"word=started; echo $word >> trace.txt\"\nnot a key and value\nStopCommand=/bin/sh\nStopParam=-c \"echo stopped >> trace.txt\"\n", "").WaitForExit();
			Assert.Equal("started\n", WaitForTrace(trace, "started"));

			// Waiting for "\n" makes sure the pid line in the lock file named by -l is complete
			// before it is read.
			string pid = WaitForTrace(Path.Combine(folder, "demo.lock"), "\n").Trim();
			// SIGTERM makes mono-service stop the service, which must run StopCommand and append
			// "stopped" after "started".
			Process.Start("kill", "-TERM "+pid).WaitForExit();
			Assert.Equal("started\nstopped\n", WaitForTrace(trace, "stopped"));
		}

		[Fact]
		public void ServiceWithoutConfDoesNotStart(){
			string folder = Programs.NewFolder();
			// With --no-daemon the call stays in the foreground, so the exit code is the service's
			// own.
			using(Process service = StartService(folder, "noconf", null, "--no-daemon")){
				Assert.True(service.WaitForExit(30000));
				Assert.NotEqual(0, service.ExitCode);
			}
			// A service that never started leaves no lock file.
			Assert.Empty(Directory.GetFiles(folder, "*.lock"));
		}

		/// <summary>
		/// Runs the installer's step that Installer.Install (OnBeforeInstall) or Installer.Uninstall
		/// (OnBeforeUninstall) runs first, with the parameters that installutil hands on. Mono's
		/// Installer.Install and Uninstall do nothing, so the step is called here by itself.
		/// </summary>
		static ServiceWrapperInstaller Before(string step, string serviceName){
			ServiceWrapperInstaller installer = new ServiceWrapperInstaller();
			installer.Context = new InstallContext();
			if(serviceName!=null){
				installer.Context.Parameters["serviceName"] = serviceName;
			}
			try {
				// The Hashtable is the saved state that installutil passes to these steps.
				typeof(ServiceWrapperInstaller).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] {new Hashtable()});
			} catch (TargetInvocationException e){
				// Reflection wraps the step's exception, so it is unwrapped for the tests to see
				// its own message.
				throw e.InnerException;
			}
			return installer;
		}

		[Fact]
		public void InstallerRefusesAnEmptyServiceName(){
			foreach(string step in new[] {"OnBeforeInstall", "OnBeforeUninstall"}){
				// null leaves serviceName out of the parameters, and " " checks that a blank name
				// counts as empty.
				foreach(string serviceName in new[] {null, " "}){
					Exception e = Assert.ThrowsAny<Exception>(() => Before(step, serviceName));
					Assert.Equal("The \"serviceName\" attribute is null or an empty string!", e.Message);
				}
			}
		}

		[Fact]
		public void InstallerNamesTheServiceAfterServiceName(){
			ServiceInstaller service = (ServiceInstaller) Before("OnBeforeInstall", "demo").Installers[0];
			Assert.Equal("demo", service.ServiceName);
			Assert.Equal("demo", service.DisplayName);
			Assert.Equal("This is a multiple service wrapper for demo", service.Description);
			Assert.Equal("demo", ((ServiceInstaller) Before("OnBeforeUninstall", "demo").Installers[0]).ServiceName);
		}
	}
}
