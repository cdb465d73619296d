/*
 * Runs as a Windows service that launches a configured command when the service starts and another
 * when it stops, both read from a key=value file named after the service. Main takes the service
 * name from its first argument, which the installer puts there by appending " -s<name>" to the
 * service's registry ImagePath. readConfig fills a shared Hashtable that getParam reads, and
 * OnStart and OnStop each reread it before launching. The installer takes serviceName, and
 * optionally interactWithDesktop, from install-time parameters; it throws if serviceName is
 * missing or blank, and on uninstall it removes the Parameters subkey.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Collections;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace velrito.winclient.ServiceWrapper
{

	public class ServiceWrapperClass : ServiceBase
	{

		private bool running;

		private Hashtable config = new Hashtable();

		public ServiceWrapperClass (string serviceName)
		{
			ServiceName=serviceName;
		}

		protected override void OnStart (string[] args)
		{
			log("Starting service "+ServiceName+" in "+Directory.GetCurrentDirectory());
			readConfig();
			log(" Starting batch: "+getParam("StartCommand")+" "+getParam("StartParam"));	
			try {
				Process.Start(getParam("StartCommand"),getParam("StartParam"));	
			} catch (Exception e) {
				log(e.Message);
				// Rethrows after logging so the start fails as a whole and running stays unset.
				throw e;
			}

			running=true;
		}

		protected override void OnStop ()
		{		
			log("Stopping service "+ServiceName+" in "+Directory.GetCurrentDirectory());
			readConfig();

			log(" Starting batch: "+getParam("StopCommand")+" "+getParam("StopParam"));
			// The stop process is started but not waited for, so OnStop returns while it may still
			// be running.
			ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo(getParam("StopCommand"),getParam("StopParam"));


			processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			processStartInfo.CreateNoWindow = true;
			processStartInfo.RedirectStandardOutput = true;
			processStartInfo.RedirectStandardError = true;

			// Shell execution must be off for the output and error redirection set above to be
			// allowed.
			processStartInfo.UseShellExecute = false;

			running=false;
			Process.Start(processStartInfo);
		}

		public void readConfig() {
			log("Reading config from directory "+Directory.GetCurrentDirectory());
			StreamReader sr = null;

			// path of the started exe file
			String actPathWithParam=Environment.CommandLine;
			// Skips the first character and keeps everything up to and including the last
			// backslash. For example, "\"C:\dir\svc.exe\" -sX" gives "C:\dir\".
			String actPath=actPathWithParam.Substring(1, actPathWithParam.LastIndexOf("\\"));
			log("ActPath: "+actPath);

			try {
				sr=new StreamReader(actPath+"\\servicewrapper_"+ServiceName+".conf");
			} catch (Exception) {
				// Ignore and use the next path
			}			
			if (sr==null) {
				try {
					sr=new StreamReader(".\\servicewrapper_"+ServiceName+".conf");
				} catch (Exception) {
				   // Ignore and use the next path
				}
			}			
			if (sr==null) {
				String allUsersProfil=Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
				try {
					sr=new StreamReader(allUsersProfil+"\\velrito-servicewrapper\\servicewrapper_"+ServiceName+".conf");
				} catch (Exception) {
				   // Ignore in the end and use the next path (directly following this block)
				}				 
			}
			// This last location has no try, so if the file is missing here too, the exception
			// leaves readConfig and the start or stop fails before any command is launched.
			if (sr==null) {
				sr=new StreamReader("c:\\velrito-servicewrapper\\servicewrapper_"+ServiceName+".conf");
			}

			while(true) {
				String line=sr.ReadLine();
				if (line==null) {
					break;
				} else {
					try {
						// Splits on the first '=' only, so a value may contain '='; a line
						// without '=' throws on parts[1] and is skipped.
						String[] parts=line.Split(new char[] {'='}, 2);
						log("Param: "+parts[0]+" = "+parts[1]);
						config[parts[0]]=parts[1];
					} catch (Exception) {
						// Ignore all lines that are not strictly keys and values
					}
				}
			}
			
			// Later lines overwrite earlier values for a repeated key, and keys from earlier reads
			// stay in the table.
			sr.Close();
		}

		public String getParam(String name) {
			// Returns null for a key that was never read; in the log strings a null value appears
			// as empty.
			return (string) config[name];
		}
		
		/// <summary>
		/// Swallows any write failure so that logging never interrupts starting or stopping.
		/// </summary>
		public void log(String msg) {
			try {
				Console.WriteLine(msg);
			} catch (Exception) {
			}
		}
		
		[STAThread]
		static void Main (string[] args)
		{
			// Strips the two-character "-s" prefix the installer added, so "-sMySvc" gives
			// "MySvc". With no arguments, args[0] throws.
			ServiceBase.Run(new ServiceWrapperClass(args[0].Substring(2)));

		}

	}

	[RunInstaller(true)]
	public class ServiceWrapperInstaller:Installer
	{

		private ServiceInstaller serviceInstaller;

		private ServiceProcessInstaller processInstaller;

		private String interactWithDesktop = "false";

		public ServiceWrapperInstaller ()
		{

			processInstaller=new ServiceProcessInstaller ();
			serviceInstaller=new ServiceInstaller ();
			
			//defaults
			processInstaller.Account=ServiceAccount.LocalSystem;
			// This placeholder is replaced in OnBeforeInstall, which throws instead of installing
			// under this name.
			serviceInstaller.ServiceName="Dummy_NoName";
			serviceInstaller.StartType = ServiceStartMode .Automatic;
			
			//add both installers in this installer
			Installers.Add (serviceInstaller);
			Installers.Add (processInstaller);
		}

		protected override void OnBeforeInstall (System.Collections.IDictionary savedState)
		{
			base.OnBeforeInstall(savedState);

			interactWithDesktop = Context.Parameters["interactWithDesktop"];

			String servicename=Context.Parameters["serviceName"];

			if((servicename != null) && (servicename.Trim().Length>0))
			{
				serviceInstaller.ServiceName=servicename;
				serviceInstaller.DisplayName=servicename;
				serviceInstaller.Description="This is a multiple service wrapper for " + servicename;
			}
			else
			{
			throw new Exception("The \"serviceName\" attribute is null or an empty string!");
			}
		}
	
		public override void Install (System.Collections.IDictionary stateSaver)
		{
			base.Install(stateSaver);
			
			RegistryKey sysKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + serviceInstaller.ServiceName, true);
			string imagePath = (string)sysKey.GetValue("ImagePath");

			// For example, "C:\dir\svc.exe" becomes "C:\dir\svc.exe -sMySvc", which Main turns
			// back into "MySvc".
			imagePath = imagePath + " -s" + serviceInstaller.ServiceName;
			sysKey.SetValue("ImagePath", imagePath);
			sysKey.CreateSubKey("Parameters");
			
			// Allows the service to interact with the desktop
			if (interactWithDesktop!=null && interactWithDesktop.Equals("true")) {
				if (sysKey.GetValue("Type")==null) {
					sysKey.CreateSubKey("Type");
				}
				// ORs in 0x100, the Windows interactive-process service-type flag, and keeps the
				// existing type bits.
				sysKey.SetValue("Type", (int)sysKey.GetValue("Type")|0x100);
			}

			sysKey.Close();
		}
		
		protected override void OnBeforeUninstall (System.Collections.IDictionary savedState)
		{
			base.OnBeforeUninstall(savedState);

			String servicename=Context.Parameters["serviceName"];
		
			if((servicename!=null)&&(servicename.Trim().Length>0))
			{
			// Only the name is needed so that base.Uninstall removes the right service.
			serviceInstaller.ServiceName=servicename;
			}
			else
			{
			throw new Exception("The \"serviceName\" attribute is null or an empty string!");
			}
		}
		
		public override void Uninstall (System.Collections.IDictionary savedState)
		{
			base.Uninstall(savedState);

			RegistryKey sysKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + serviceInstaller.ServiceName, true);
			// base.Uninstall may already have removed the service's key, and Parameters with it.
			if (sysKey!=null) {
				sysKey.DeleteSubKeyTree("Parameters");
				sysKey.Close();
			}
		}
	}
}
