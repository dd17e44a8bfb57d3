/*
 * Tests the package's jobs once for each build id from Harness.BuildIds. Each public theory makes
 * a fresh server folder with Harness.NewServer and writes a configuration with Harness.Configure.
 * It then gives the name of a private static body to Run, which passes it with this type to
 * Harness.InBuild. The bodies drive a Session through text commands such as "commands", "options",
 * "run 0x…" and "windows", and assert on the text those return and on the session's trace. Dialogs
 * are answered by handlers registered with When before the command that opens them. Several
 * theories run more than one body, rewriting the configuration in between so each body starts from
 * its own setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sidekicks.Tests
{
    /// <summary>
    /// The package's jobs, each through MainPackage as the stand-in shell sites and drives it, for
    /// every build of the package; each run of a build is an application domain of its own.
    /// </summary>
    public class PackageJobTests
    {
        /// <summary>
        /// The body is named by a string together with this type rather than passed as a delegate;
        /// callers use nameof so a renamed body keeps the two in step.
        /// </summary>
        private static void Run(string build, string folder, string body)
        {
            Harness.InBuild(build, folder, typeof(PackageJobTests), body);
        }

        /// <summary>
        /// Matches by prefix rather than by equality. That way a dialog whose title carries a
        /// suffix, such as the code review dialog's " - $/" with the path after it, still matches
        /// "Select changesets for review".
        /// </summary>
        private static bool Titled(Form form, string title)
        {
            return form.Text.StartsWith(title);
        }

        #region Load

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void LoadRegistersFixedCommandsAndEachLoadableSidekick(string build)
        {
            string folder = Harness.NewServer();
            // Four sidekicks are configured: Review and Second should load and get menu commands,
            // Broken points at an assembly path that does not exist, and Unlisted carries
            // addToVSMenu="false".
            Harness.Configure(folder, build, "Background",
                Harness.Sidekick(build, "Review"),
                Harness.Sidekick(build, "Broken", "/missing/Controls.dll"),
                Harness.Sidekick(build, "Unlisted", null, "addToVSMenu=\"false\""),
                Harness.Sidekick(build, "Second"));
            Run(build, folder, nameof(LoadBody));
            // A null users option and no sidekicks give the second run a configuration without a
            // sidekicks section.
            Harness.Configure(folder, build, null);
            Run(build, folder, nameof(LoadWithoutSidekicksBody));
        }

        private static void LoadBody()
        {
            Session session = new Session();
            string commands = session.Run("commands");
            // Nine commands is the seven that the run without sidekicks shows, plus one each for
            // Review and Second; Broken, which fails to load, and Unlisted, kept off the menu, add
            // none.
            Assert.Contains("9 commands", commands);
            // Review takes 0x10E and Second 0x10F, with nothing numbered for Broken or Unlisted
            // between them; before any connection both are visible but disabled.
            Assert.Contains("0x10E visible disabled Review", commands);
            Assert.Contains("0x10F visible disabled Second", commands);
            // A sidekick that fails to load is reported in the trace, and the load goes on to the
            // next one.
            Assert.Contains("Error while loading Broken", session.TraceText);
            // The registry key is missing: the options are Load's defaults and the configuration's users option.
            string options = session.Run("options");
            Assert.Contains("RetrieveUsersOption=Background", options);
            Assert.Contains("EnableDynamicHistoryFiles=True", options);
            Assert.Contains("EnableDynamicHistoryFolders=False", options);
        }

        private static void LoadWithoutSidekicksBody()
        {
            Session session = new Session();
            Assert.Contains("7 commands", session.Run("commands"));
            // Without a sidekicks section the section reads as empty: Load's defaults and UserGroup.
            string options = session.Run("options");
            Assert.Contains("EnableDynamicHistoryFiles=True", options);
            Assert.Contains("RetrieveUsersOption=UserGroup", options);
        }

        #endregion

        #region Connect and disconnect

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void ConnectShowsCommandsAsOptionsAndContextSayAndRetrievesUsers(string build)
        {
            string folder = Harness.NewServer();
            // The same sidekick is configured three times, each time with a different users
            // option, and each configuration is followed by the body that checks how that option
            // affects Connect.
            Harness.Configure(folder, build, "Background", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(ConnectInBackgroundBody));
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(ConnectWithoutUsersBody));
            Harness.Configure(folder, build, "Foreground", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(ConnectBody));
        }

        private static void ConnectBody()
        {
            Session session = new Session();
            // Search and code review are switched on and build-type editing off before connecting,
            // so 0x100 and 0x102 should show and 0x103 should stay hidden.
            session.Run("options EnableSearch=True EnableCodeReview=True EnableEditBuildType=False");
            session.Connect();
            // With Foreground the users list is in the trace as soon as Connect returns, without
            // the Session.Pump call that the Background body makes before the same check.
            Assert.Contains("Users list loaded", session.TraceText);
            string commands = session.Run("commands");
            Assert.Contains("0x100 visible enabled", commands);
            Assert.Contains("0x102 visible enabled", commands);
            Assert.Contains("0x103 hidden", commands);
            // 0x10D is the command that CodeReviewSidekickBody shows opening the Code Review
            // Sidekick window.
            Assert.Contains("0x10D visible enabled", commands);
            Assert.Contains("0x10E visible enabled Review", commands);

            // With the context off, the option-driven commands 0x100 and 0x102 become hidden but
            // stay enabled, while 0x10D stays visible.
            session.Run("context off");
            commands = session.Run("commands");
            Assert.Contains("0x100 hidden enabled", commands);
            Assert.Contains("0x102 hidden enabled", commands);
            Assert.Contains("0x10D visible enabled", commands);

            // After disconnect the two sidekick-window commands are both hidden and disabled.
            session.Run("disconnect");
            commands = session.Run("commands");
            Assert.Contains("0x10D hidden disabled", commands);
            Assert.Contains("0x10E hidden disabled", commands);
        }

        private static void ConnectInBackgroundBody()
        {
            Session session = new Session();
            session.Connect();
            // With the Background option the trace is read only after Session.Pump.
            Session.Pump();
            Assert.Contains("Users list loaded", session.TraceText);
        }

        private static void ConnectWithoutUsersBody()
        {
            Session session = new Session();
            session.Connect();
            Session.Pump();
            // With UserGroup not even the "Retrieving users" line appears, so no retrieval is
            // started.
            Assert.DoesNotContain("Retrieving users", session.TraceText);
        }

        #endregion

        #region Search

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void SearchStartsInTheSelectedFolderAndNavigatesToTheChosenItem(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            // Makes a second server, srv2, holding only a Proj folder, for the final connect in
            // SearchBody.
            Directory.CreateDirectory(Path.Combine(folder, "srv2/Proj"));
            Run(build, folder, nameof(SearchBody));
        }

        private static void SearchBody()
        {
            Session session = new Session();
            session.Run("options EnableSearch=True");
            session.Connect();
            session.Run("deleted on");
            // A file is selected, yet the dialog's Look in reads its folder, $/Proj/src, not the
            // file's path.
            session.Run("explore $/Proj/src/a.cs");
            string look = null;
            string[] found = null;
            // Handlers are registered in the order the forms should appear: first the dialog with
            // an empty pattern, then the message box it raises, then the same dialog a second
            // time.
            session.When(form => Titled(form, "Search source control"), form =>
            {
                look = Session.Find<Label>(form).First(label => label.Text.StartsWith("Look in")).Text;
                Session.Click(form, "Search");
            });
            // An empty pattern is refused with a message, and nothing is searched.
            session.When(form => form.GetType().Name.Contains("MessageBox"), form => form.Close());
            session.When(form => Titled(form, "Search source control"), form =>
            {
                Assert.Empty(Session.Find<ListView>(form)[0].Items);
                Session.Find<TextBox>(form)[0].Text = "*.cs";
                Session.Click(form, "Search");
                ListView results = Session.Find<ListView>(form)[0];
                found = results.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                // Given the order asserted on found, item 1 is b.cs, the item the explorer is
                // expected to navigate to after OK.
                results.Items[1].Selected = true;
                Session.Click(form, "OK");
            });
            // This one command opens the dialog and triggers every handler registered above; look
            // and found are set only inside those handlers, so the asserts come after it.
            string output = session.Run("run 0x100");

            Assert.Equal("Look in: $/Proj/src", look);
            Assert.Equal(new[] { "$/Proj/src/a.cs", "$/Proj/src/b.cs", "$/Proj/src/old.cs" }, found);
            Assert.Contains("explorer navigated to $/Proj/src/b.cs", output);

            // On a server where this user has no workspace the dialog does not open.
            session.Connect("srv2");
            // No handler is registered here: the command is still reported as run, and 0x100 then
            // shows disabled on this server.
            Assert.Contains("ran 0x100", session.Run("run 0x100"));
            Assert.Contains("0x100 visible disabled", session.Run("commands"));
        }

        #endregion

        #region Code review

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void CodeReviewShowsTheCheckedChangesetsAndTheirFiles(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(CodeReviewBody));
        }

        private static void CodeReviewBody()
        {
            Session session = new Session();
            session.Run("options EnableCodeReview=True");
            session.Connect();
            // With nothing selected the dialog lists the changesets under the root; cancelled, the
            // window is not shown.
            int all = 0;
            // The full title is matched, so this also checks that the path shown with nothing
            // selected is $/.
            session.When(form => Titled(form, "Select changesets for review - $/"), form =>
            {
                all = Session.Find<ListView>(form)[0].Items.Count;
                Session.Click(form, "Cancel");
            });
            session.Run("run 0x102");
            Assert.Equal(2, all);
            // After Cancel the Code Review Sidekick window is still listed, but as hidden.
            Assert.Contains("Code Review Sidekick [hidden]", session.Run("windows"));

            session.Run("explore $/Proj/src");

            string[] listed = null;
            // This prefix match accepts the dialog whatever path now follows the title.
            session.When(form => Titled(form, "Select changesets for review"), form =>
            {
                ListView list = Session.Find<ListView>(form)[0];
                listed = list.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                // Items are listed newest first, 2 then 1, so checking item 1 picks changeset 1.
                list.Items[1].Checked = true;
                Session.Click(form, "OK");
            });
            session.Run("run 0x102");
            string windows = session.Run("windows");

            Assert.Equal(new[] { "2", "1" }, listed);
            Assert.Contains("Code Review Sidekick [shown]", windows);
            // The window shows changeset 1 with its owner, then each of its changes indented below
            // it; no "Add b" line may appear.
            Assert.Contains("  1 | jdoe | ", windows);
            Assert.Contains("    Add $/Proj/src/a.cs", windows);
            Assert.Contains("    Add $/Proj/TeamBuildTypes/Nightly/TFSBuild.proj", windows);
            Assert.DoesNotContain("Add b", windows);
        }

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void ANewConnectionsUsersAndChangesetsReachTheOpenCodeReviewWindow(string build)
        {
            string folder = Harness.NewServer();
            Directory.CreateDirectory(Path.Combine(folder, "srv2/Proj/src"));
            // srv2's records give it one user, asmith, and one changeset, 7, which adds c.cs under
            // $/Proj/src; the body expects exactly these after switching servers.
            File.WriteAllText(Path.Combine(folder, "srv2/records.tsv"), "user\tasmith\tAnn Smith\nchangeset\t7\tasmith\t2026-12-03T10:00:00\tOther\nchange\t7\tAdd\t$/Proj/src/c.cs\n");
            Run(build, folder, nameof(NewConnectionBody));
        }

        private static void NewConnectionBody()
        {
            Session session = new Session();
            session.Run("options EnableCodeReview=True RetrieveUsersOption=UserGroup");
            session.Connect();
            // The code review window is opened while on the first server, so the new connection's
            // users and changesets must reach a window that already exists.
            session.Run("run 0x10D");
            // Switching to Foreground before the new connection makes the srv2 connect retrieve
            // users.
            session.Run("options RetrieveUsersOption=Foreground");
            session.Run("disconnect");
            session.Connect("srv2");
            session.Run("explore $/Proj/src");
            string[] users = null;
            string[] listed = null;
            session.When(form => Titled(form, "Select changesets for review"), form =>
            {
                users = Session.Find<ComboBox>(form)[0].Items.Cast<string>().ToArray();
                listed = Session.Find<ListView>(form)[0].Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                Session.Click(form, "Cancel");
            });
            session.Run("run 0x102");
            // "(all users)" heads the list, followed by srv2's only user.
            Assert.Equal(new[] { "(all users)", "asmith" }, users);
            Assert.Equal(new[] { "7" }, listed);

            // Switched straight back to the first server, with no disconnect between.
            session.Connect();
            session.When(form => Titled(form, "Select changesets for review"), form =>
            {
                listed = Session.Find<ListView>(form)[0].Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                Session.Click(form, "Cancel");
            });
            session.Run("run 0x102");
            // The first server's changesets are listed again, so srv2's data did not outlast the
            // switch.
            Assert.Equal(new[] { "2", "1" }, listed);
        }

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void CodeReviewSidekickCommandOpensItsWindow(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(CodeReviewSidekickBody));
        }

        private static void CodeReviewSidekickBody()
        {
            Session session = new Session();
            session.Connect();
            // 0x10D runs with the default options; no options command comes before it.
            Assert.Contains("ran 0x10D", session.Run("run 0x10D"));
            Assert.Contains("Code Review Sidekick [shown]", session.Run("windows"));
        }

        #endregion

        #region Build types

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void BuildTypeIsCheckedOutEditedCheckedInAndUndone(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            // Adds a process template to the server, a records line for its add, and a build
            // definition Gated that uses it; only the builds other than 2005 use these, at the end
            // of the body.
            Directory.CreateDirectory(Path.Combine(folder, "srv/Proj/BuildProcessTemplates"));
            File.WriteAllText(Path.Combine(folder, "srv/Proj/BuildProcessTemplates/Default.xaml"), "<Activity />\n");
            Harness.Records(folder, "change\t1\tAdd\t$/Proj/BuildProcessTemplates/Default.xaml", "build\tProj\tGated\t$/Proj/BuildProcessTemplates/Default.xaml");
            Run(build, folder, nameof(BuildTypeBody));
        }

        /// <summary>
        /// Reduces the four build-type commands, 0x103 to 0x106, to "on" only when visible and
        /// enabled and "off" otherwise; for example, "on off off off" means that only 0x103 is
        /// available.
        /// </summary>
        private static string States(Session session)
        {
            string commands = session.Run("commands");
            return string.Join(" ", new[] { "0x103", "0x104", "0x105", "0x106" }.Select(id => commands.Contains(id + " visible enabled") ? "on" : "off"));
        }

        private static void BuildTypeBody()
        {
            // The file's copy on the server side, read later to check that a check-in wrote the
            // edited text back.
            string server = Path.Combine(Session.Folder, "srv/Proj/TeamBuildTypes/Nightly/TFSBuild.proj");
            Session session = new Session();
            session.Run("options EnableEditBuildType=True");
            session.Connect();
            // Selecting the Nightly team build node leaves only 0x103 enabled.
            session.Run("teamnode Nightly");
            Assert.Equal("on off off off", States(session));

            string output = session.Run("run 0x103");
            // The local path is taken from the line of 0x103's output that starts with "opened ";
            // it lies under /Proj/Nightly and holds the server's content.
            string local = output.Split('\n').First(line => line.StartsWith("opened ")).Substring("opened ".Length).Trim();
            Assert.EndsWith("/Proj/Nightly/TFSBuild.proj", local);
            Assert.Equal("<Project />\n", File.ReadAllText(local));
            // Once the file is checked out, 0x103 turns off and the other three turn on, and 0x106
            // reopens the same local file.
            Assert.Equal("off on on on", States(session));
            Assert.Contains("opened " + local, session.Run("run 0x106"));

            File.WriteAllText(local, "<Project>edited</Project>");
            // 0x104 checks the edit in: the server file takes the local text, changeset 3 is
            // recorded, and only 0x103 is on again.
            session.Run("run 0x104");
            Assert.Equal("<Project>edited</Project>", File.ReadAllText(server));
            Assert.Contains("changeset\t3\t", File.ReadAllText(Path.Combine(Session.Folder, "srv/records.tsv")));
            Assert.Equal("on off off off", States(session));

            session.Run("run 0x103");
            File.WriteAllText(local, "<Project>lost</Project>");
            // 0x105 undoes a second checkout, restoring the checked-in text over the local change.
            session.Run("run 0x105");
            Assert.Equal("<Project>edited</Project>", File.ReadAllText(local));

            // Checked out in another workspace: none of the commands is enabled once reconnected.
            Harness.Records(Session.Folder, "pending\tOther\tasmith\tEdit\tCheckOut\t$/Proj/TeamBuildTypes/Nightly/TFSBuild.proj");
            // The pending record is written straight to the server's records, and the body
            // reconnects before checking the states.
            session.Run("disconnect");
            session.Connect();
            Assert.Equal("off off off off", States(session));

            // The 2013 builds take the definition's process file, and open it under its own name.
            if (!Session.Build.IsVisualStudio2005)
            {
                session.Run("teamnode Gated");
                Assert.Contains("/Proj/Gated/Default.xaml", session.Run("run 0x103"));
            }
        }

        #endregion

        #region Dynamic history

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void HistoryFollowsTheSelectedFileOrFolderAsTheOptionsSay(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "UserGroup", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(HistoryBody));
        }

        private static void HistoryBody()
        {
            Session session = new Session();
            // Files follow the selection but folders do not, until the folder option is switched
            // on further down.
            session.Run("options EnableDynamicHistoryFiles=True EnableDynamicHistoryFolders=False");
            session.Connect();
            session.Run("history show");
            session.Run("explore $/Proj/src/a.cs");
            string history = session.Run("history");
            Assert.Contains("History of $/Proj/src/a.cs [shown]", history);
            Assert.Contains("  1 | jdoe | 2026-12-01T10:00:00 | Initial", history);

            session.Run("explore $/Proj/src");
            // With folder history off, selecting the folder keeps the file's history.
            Assert.Contains("History of $/Proj/src/a.cs", session.Run("history"));
            session.Run("options EnableDynamicHistoryFolders=True");
            session.Run("explore $/Proj/src");
            history = session.Run("history");
            Assert.Contains("History of $/Proj/src [shown]", history);
            // The folder's history includes changeset 2 as well.
            Assert.Contains("  2 | ", history);

            // Two selected items leave History as it was; so does a pending add, but in the 2005 build.
            session.Run("explore $/Proj/src/a.cs $/Proj/src/b.cs");
            Assert.Contains("History of $/Proj/src [", session.Run("history"));
            session.Run("explore $/Proj/src/new.cs");
            Assert.Contains(Session.Build.IsVisualStudio2005 ? "History of $/Proj/src/new.cs [" : "History of $/Proj/src [", session.Run("history"));

            // Off screen, History is not updated; the 2005 build clears it.
            session.Run("history hide");
            session.Run("explore $/Proj/src/b.cs");
            history = session.Run("history");
            Assert.DoesNotContain("b.cs", history);
            Assert.Contains(Session.Build.IsVisualStudio2005 ? "History of nothing" : "History of $/Proj/src", history);
        }

        #endregion

        #region Sidekicks, options, quit and about

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void SidekickCommandOpensItsControlInAWindowTitledWithItsName(string build)
        {
            string folder = Harness.NewServer();
            Harness.Configure(folder, build, "Foreground", Harness.Sidekick(build, "Review"));
            Run(build, folder, nameof(SidekickBody));
        }

        private static void SidekickBody()
        {
            Session session = new Session();
            session.Connect();
            session.Run("run 0x10E");
            Assert.Contains("Review [shown]", session.Run("windows"));
            // The sidekick's window is found by its exact title, which is the sidekick's
            // configured name.
            Form window = Application.OpenForms.Cast<Form>().First(form => form.Text == "Review");
            Control control = Session.Find<Control>(window).First(c => c.GetType().Name == "CodeReviewControl");
            // After a Foreground connect the control's Tag is expected to be true, and its private
            // _users collection, read by reflection, to hold two entries.
            Assert.Equal(true, control.Tag);
            var users = (System.Collections.ICollection)control.GetType().GetField("_users", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(control);
            Assert.Equal(2, users.Count);
        }

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void OptionsChangeVisibilityAndAreReadBackAtTheNextStart(string build)
        {
            // No configuration file: closing writes one, and the options still apply at the next start.
            string folder = Harness.NewServer();
            Run(build, folder, nameof(OptionsBody));
            // The first run's quit has to have written the configuration file, because the second
            // run reads its options from it.
            Assert.True(File.Exists(Harness.ConfigurationFile(folder, Harness.Builds[build])));
            Run(build, folder, nameof(OptionsNextStartBody));
        }

        private static void OptionsBody()
        {
            Session session = new Session();
            session.Run("options EnableSearch=False");
            session.Connect();
            Assert.Contains("0x100 hidden", session.Run("commands"));
            session.Run("options EnableSearch=True RetrieveUsersOption=Foreground");
            session.Run("context off");
            session.Run("context on");
            // The context is switched off and on before the check that 0x100 is visible again.
            Assert.Contains("0x100 visible", session.Run("commands"));
            // Search is turned off just before quit, so the next start must show 0x100 hidden
            // without any options command.
            session.Run("options EnableSearch=False");
            session.Run("quit");
            Assert.DoesNotContain("Error saving configuration", session.TraceText);
        }

        private static void OptionsNextStartBody()
        {
            Session session = new Session();
            session.Connect();
            Assert.Contains("0x100 hidden", session.Run("commands"));
            // Foreground, set before quit, is read back too, so users are loaded at this start.
            Assert.Contains("Users list loaded", session.TraceText);
        }

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void QuitSavesTheSidekickSettingsAndTheUsersOption(string build)
        {
            string folder = Harness.NewServer();
            // The sidekick carries a Reviewer setting, which after quit is expected in the saved
            // file under the lowercase key reviewer, next to the users option set in QuitBody.
            Harness.Configure(folder, build, "Background", Harness.Sidekick(build, "Review", null, "", "<add key=\"Reviewer\" value=\"jdoe\" />"));
            Run(build, folder, nameof(QuitBody));
            string saved = File.ReadAllText(Harness.ConfigurationFile(folder, Harness.Builds[build]));
            Assert.Contains("retrieveUsers=\"Foreground\"", saved);
            Assert.Contains("<add key=\"reviewer\" value=\"jdoe\" />", saved);
        }

        private static void QuitBody()
        {
            Session session = new Session();
            session.Run("options RetrieveUsersOption=Foreground");
            Assert.Contains("closed", session.Run("quit"));
        }

        [Theory]
        [MemberData(nameof(Harness.BuildIds), MemberType = typeof(Harness))]
        public void AboutShowsTheProductStrings(string build)
        {
            Run(build, Harness.NewServer(), nameof(AboutBody));
        }

        private static void AboutBody()
        {
            string about = new Session().Run("about");
            Assert.StartsWith("Team Foundation Sidekicks\n", about);
            // The text must start with the product name on its own line and end with the build's
            // product id line.
            Assert.EndsWith("\n" + Session.Build.ProductId + "\n", about);
        }

        #endregion
    }
}
