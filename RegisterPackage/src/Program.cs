/*
 * Runs a setup pass for each Visual Studio install found in the registry, checking version 9.0
 * first and then 8.0. For each key with a non-empty InstallDir value, it starts devenv from that
 * folder with "/setup" and waits for it to finish. An exception from either lookup or launch skips
 * any remaining step and makes the exit code 1.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;

namespace RegisterPackage
{
	class Program
	{	
		static int Main(string[] args)
		{
			// One try block covers both versions, so a failure while handling 9.0 means 8.0 is
			// never attempted.
			try
			{
				string installDir = string.Empty;
				string processName = string.Empty;

				// Let's see if we have 2008 installed
				RegistryKey vsInstall = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\9.0");
				if (vsInstall != null)
					installDir = vsInstall.GetValue("InstallDir", string.Empty) as string;
				if (!string.IsNullOrEmpty(installDir))
				{
					processName = Path.Combine(installDir, "devenv");
					RegisterPackage(processName);
					// Clearing the path matters when the 8.0 key is absent: without it, the 9.0
					// folder would pass the next check and be registered a second time.
					installDir = null;
				}

				// Let's see if we have 2005 installed
				vsInstall = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\8.0");
				if (vsInstall != null)
					installDir = vsInstall.GetValue("InstallDir", string.Empty) as string;
				if (!string.IsNullOrEmpty(installDir))
				{
					processName = Path.Combine(installDir, "devenv");
					RegisterPackage(processName);
					installDir = null;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to register package:" + e.Message);
				return 1;
			}
			// Returns 0 also after a timeout; only the printed text shows that failure.
			return 0;
		}

		static void RegisterPackage(string processPath)
		{
			Process process = new Process();
			process.StartInfo = new ProcessStartInfo(processPath, "/setup");
			process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
			process.Start();
			Console.WriteLine("Registering the package using " + processPath);
			// 300000 ms is five minutes. After a timeout the process is left running.
			if (process.WaitForExit(300000))
				Console.WriteLine("Package registered successfully");
			else
				Console.WriteLine("Failed to register package: timeout");
		}
	}
}
