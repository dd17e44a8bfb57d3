using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Xunit;

namespace Sidekicks.Tests
{
    /// <summary>
    /// What differs between the builds of the package that the job tests run against.
    /// </summary>
    [Serializable]
    public class Build
    {
        public string Part;
        public string Hive;
        public string ConfigurationName;
        public string ProductId;

        /// <summary>
        /// The 2005 build shows the history of a pending add, and clears History when it is off screen.
        /// </summary>
        public bool IsVisualStudio2005;
    }

    /// <summary>
    /// Folders, server folders and configuration files the tests make, and the application domain
    /// that each run of a package build gets, so that its statics start anew.
    /// </summary>
    public static class Harness
    {
        /// <summary>
        /// The checkout's root, found from this assembly's bin folder.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), "../.."));

        public static readonly Dictionary<string, Build> Builds = new Dictionary<string, Build>
        {
            { "VisualStudio2013", new Build { Part = "Branorio.TeamFoundation.Sidekicks.VisualStudio2013", Hive = "12.0", ConfigurationName = "Vs2013", ProductId = "3.0" } },
            { "VisualStudio2013.LaterBuild", new Build { Part = "Branorio.TeamFoundation.Sidekicks.VisualStudio2013.LaterBuild", Hive = "12.0", ConfigurationName = "Vs2013", ProductId = "3.0" } },
            { "VisualStudio2005", new Build { Part = "Branorio.TeamFoundation.Sidekicks.VisualStudio2005", Hive = "8.0", ConfigurationName = "VisualStudio2005", ProductId = "2.2", IsVisualStudio2005 = true } }
        };

        public static IEnumerable<object[]> BuildIds
        {
            get { return Builds.Keys.Select(id => new object[] { id }); }
        }

        public static string Bin(string part, string file)
        {
            return Path.Combine(Root, part, "bin", file);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sidekicks-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        #region Server folder and configuration

        /// <summary>
        /// A server folder, with no options saved in the registry (Mono keeps HKCU under
        /// ~/.mono/registry): $/Proj/src with a.cs (changeset 1, jdoe) and b.cs (changeset 2, this
        /// user), a deleted old.cs, the Nightly build type, and this user's workspace "Mine"
        /// mapping $/Proj with a pending add of $/Proj/src/new.cs.
        /// </summary>
        public static string NewServer()
        {
            foreach (Build build in Builds.Values)
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\VisualStudio\" + build.Hive + @"\DialogPage", false);
            }
            string folder = NewFolder();
            string srv = Path.Combine(folder, "srv");
            Directory.CreateDirectory(Path.Combine(srv, "Proj/src"));
            Directory.CreateDirectory(Path.Combine(srv, "Proj/TeamBuildTypes/Nightly"));
            File.WriteAllText(Path.Combine(srv, "Proj/src/a.cs"), "class A { }\n");
            File.WriteAllText(Path.Combine(srv, "Proj/src/b.cs"), "class B { }\n");
            File.WriteAllText(Path.Combine(srv, "Proj/TeamBuildTypes/Nightly/TFSBuild.proj"), "<Project />\n");
            Records(folder,
                "user\t" + Environment.UserName + "\tRoot User",
                "user\tjdoe\tJohn Doe",
                "changeset\t1\tjdoe\t2026-12-01T10:00:00\tInitial",
                "change\t1\tAdd\t$/Proj/src/a.cs",
                "change\t1\tAdd\t$/Proj/TeamBuildTypes/Nightly/TFSBuild.proj",
                "changeset\t2\t" + Environment.UserName + "\t2026-12-02T10:00:00\tAdd b",
                "change\t2\tAdd\t$/Proj/src/b.cs",
                "deleted\t2\t$/Proj/src/old.cs",
                "build\tProj\tNightly\t$/Proj/TeamBuildTypes/Nightly/TFSBuild.proj",
                "workspace\tMine\t" + Environment.UserName + "\t" + Environment.MachineName + "\tmine",
                "mapping\tMine\t$/Proj\t" + Path.Combine(folder, "work"),
                "pending\tMine\t" + Environment.UserName + "\tAdd\tNone\t$/Proj/src/new.cs");
            return folder;
        }

        public static void Records(string folder, params string[] lines)
        {
            File.AppendAllText(Path.Combine(folder, "srv/records.tsv"), string.Join("\n", lines) + "\n");
        }

        public static string ServerUrl(string folder, string server = "srv")
        {
            return new Uri(Path.Combine(folder, server) + "/").AbsoluteUri;
        }

        public static string ConfigurationFile(string folder, Build build)
        {
            return Path.Combine(folder, "xdg/Branorio/TF Sidekicks", build.ConfigurationName, "Branorio.TeamFoundation.Sidekicks.config");
        }

        /// <summary>
        /// The build's configuration file; sidekicks null leaves the sidekicks section out.
        /// </summary>
        public static void Configure(string folder, string buildId, string retrieveUsers, params string[] sidekicks)
        {
            string file = ConfigurationFile(folder, Builds[buildId]);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string section = retrieveUsers == null ? string.Empty :
                "<sidekicks retrieveUsers=\"" + retrieveUsers + "\">" + string.Join(string.Empty, sidekicks) + "</sidekicks>";
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
                "<section name=\"sidekicks\" type=\"Branorio.TeamFoundation.Configuration.SidekicksSection, Branorio.TeamFoundation.Configuration\" />" +
                "</configSections>" + section + "</configuration>");
        }

        /// <summary>
        /// A sidekick entry for the code review control of the build's own folder.
        /// </summary>
        public static string Sidekick(string buildId, string name, string assembly = null, string attributes = "", string settings = "")
        {
            assembly = assembly ?? Bin(Builds[buildId].Part, "Branorio.TeamFoundation.Controls.dll");
            return "<sidekick name=\"" + name + "\" assembly=\"" + assembly + "\" type=\"Branorio.TeamFoundation.Controls.CodeReviewControl\" " +
                attributes + "><settings>" + settings + "</settings></sidekick>";
        }

        #endregion

        #region Application domains

        /// <summary>
        /// Runs a static method of the test class in an application domain of its own, with
        /// XDG_CONFIG_HOME (where the configuration files are) in the folder; buildId null loads
        /// no package.
        /// </summary>
        public static void InBuild(string buildId, string folder, Type test, string body)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "xdg"));
            AppDomain domain = AppDomain.CreateDomain(buildId + " " + body, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("build", buildId == null ? null : Builds[buildId]);
                domain.SetData("folder", folder);
                domain.SetData("body", test.FullName + "." + body);
                domain.DoCallBack(RunBody);
                string failure = (string)domain.GetData("failure");
                Assert.True(failure == null, failure);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void RunBody()
        {
            string body = (string)AppDomain.CurrentDomain.GetData("body");
            int dot = body.LastIndexOf('.');
            try
            {
                Type.GetType(body.Substring(0, dot)).GetMethod(body.Substring(dot + 1), BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                AppDomain.CurrentDomain.SetData("failure", e.InnerException.ToString());
            }
        }

        #endregion
    }

    /// <summary>
    /// The stand-in shell, as devenv.exe runs it, with the package build of this application
    /// domain loaded, and the trace.
    /// </summary>
    public class Session
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly StringWriter _trace = new StringWriter();
        private readonly List<KeyValuePair<Func<Form, bool>, Action<Form>>> _steps = new List<KeyValuePair<Func<Form, bool>, Action<Form>>>();
        private readonly System.Threading.Timer _timer;
        private Exception _failure;
        private int _unmatched;

        public Session()
            : this(Build.Hive, Harness.Bin(Build.Part, "Branorio.TeamFoundation.Sidekicks.VisualStudio.dll"))
        {
        }

        public Session(string hive, string package)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(_trace));
            Shell = new DevEnv(hive, _output);
            if (package != null)
            {
                Shell.Load(package);
            }
            _timer = new System.Threading.Timer(state => NextStep(), null, 100, 100);
        }

        public static Build Build
        {
            get { return (Build)AppDomain.CurrentDomain.GetData("build"); }
        }

        public static string Folder
        {
            get { return (string)AppDomain.CurrentDomain.GetData("folder"); }
        }

        public DevEnv Shell { get; private set; }

        public string TraceText
        {
            get { return _trace.ToString(); }
        }

        /// <summary>
        /// Carries out a command and returns what the shell wrote.
        /// </summary>
        public string Run(string command)
        {
            int start = _output.ToString().Length;
            Shell.Execute(command);
            Pump();
            if (_failure != null)
            {
                throw new InvalidOperationException("A step on a window failed", _failure);
            }
            return _output.ToString().Substring(start);
        }

        public string Connect(string server = "srv")
        {
            return Run("connect " + Harness.ServerUrl(Folder, server) + " Proj");
        }

        public static void Pump()
        {
            DateTime until = DateTime.Now.AddMilliseconds(300);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Once a window that matches shows up, acts on it as its user would, one step after the
        /// other.
        /// </summary>
        public void When(Func<Form, bool> match, Action<Form> act)
        {
            lock (_steps)
            {
                _steps.Add(new KeyValuePair<Func<Form, bool>, Action<Form>>(match, act));
            }
        }

        /// <summary>
        /// Looks, from a thread of its own, at the window on top; the step's action runs on the
        /// window's thread.
        /// </summary>
        private void NextStep()
        {
            lock (_steps)
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.IsHandleCreated);
                bool matched = _steps.Count > 0 && top != null && (bool)top.Invoke(_steps[0].Key, top);
                _unmatched = matched || top == null || !top.Modal ? 0 : _unmatched + 1;
                if (_unmatched > 100)
                {
                    // A dialog that no step expects is closed after ten seconds, and the run fails.
                    _failure = new TimeoutException("No step expected the window " + top.Text);
                    top.BeginInvoke(new MethodInvoker(top.Close));
                }
                if (matched)
                {
                    Action<Form> act = _steps[0].Value;
                    top.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            act(top);
                        }
                        catch (Exception e)
                        {
                            _failure = e;
                            top.Close();
                        }
                    }));
                    _steps.RemoveAt(0);
                }
            }
        }

        public static T[] Find<T>(Control root) where T : Control
        {
            return root.Controls.Cast<Control>().SelectMany(child => Find<T>(child).Concat(child is T ? new[] { (T)child } : new T[0])).ToArray();
        }

        public static void Click(Form form, string button)
        {
            Find<Button>(form).First(b => b.Text == button).PerformClick();
        }
    }
}
