/*
 * Checks that RegisterPackage.exe, run under mono with its registry pointed at a scratch folder,
 * runs devenv with /setup once for each Visual Studio version listed there. Each fake version gets
 * a devenv shell script that logs its own path and arguments, plus a registry value naming its
 * folder. Output and log are compared against text built in the input's version order.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Sidekicks.Tests
{
    /// <summary>
    /// RegisterPackage.exe run as typed at a prompt, on a registry folder and devenv scripts of the test's own.
    /// </summary>
    public class RegisterPackageTests
    {
        [Theory]
        [InlineData("9.0 8.0")]
        [InlineData("8.0")]
        [InlineData("")]
        public void RunsDevenvSetupOnceForEachInstalledVersion(string versions)
        {
            // "9.0 8.0" gives {"9.0", "8.0"}, and "" gives an empty array, so no keys are made and
            // nothing should run.
            string[] installed = versions.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string root = Harness.NewFolder();
            string log = Path.Combine(root, "calls.log");
            foreach (string version in installed)
            {
                string installDir = Path.Combine(root, "vs" + version);
                Directory.CreateDirectory(installDir);
                string devenv = Path.Combine(installDir, "devenv");
                // The script appends "$0 $*", so a call with /setup logs the script path followed
                // by " /setup".
                File.WriteAllText(devenv, "#!/bin/sh\necho \"$0 $*\" >> " + log + "\n");
                Process.Start("chmod", "+x " + devenv).WaitForExit();
                string key = Path.Combine(root, "registry/LocalMachine/software/microsoft/visualstudio", version);
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values><value name=\"InstallDir\" type=\"string\">" + installDir + "/</value></values>");
            }

            var start = new ProcessStartInfo("mono", Harness.Bin("RegisterPackage", "RegisterPackage.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Mono reads its emulated registry from this folder, so the program sees only the keys
            // written above.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            string expected = "";
            string calls = "";
            foreach (string version in installed)
            {
                string devenv = Path.Combine(root, "vs" + version, "devenv");
                expected += "Registering the package using " + devenv + "\nPackage registered successfully\n";
                calls += devenv + " /setup\n";
            }
            Assert.Equal(expected, output);
            // With no versions the script never runs and the log file is never created, so a
            // missing file counts as an empty log.
            Assert.Equal(calls, File.Exists(log) ? File.ReadAllText(log) : "");
        }
    }
}
