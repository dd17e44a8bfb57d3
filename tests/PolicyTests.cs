using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sidekicks.Tests
{
    /// <summary>
    /// The StyleCop check-in policy as the stand-in shell's check-in window calls it, on a solution
    /// of one C# project made in a lowercase folder.
    /// </summary>
    public class PolicyTests
    {
        /// <summary>
        /// C# with a public class and no documentation, which passes with documentation rules off
        /// and fails with them on, as EvaluationUsesTheSettingsStoredWithThePolicy checks.
        /// </summary>
        private const string Undocumented = "namespace App\n{\n    public class Plain\n    {\n    }\n}\n";

        /// <summary>
        /// Each body sets this before calling Edit or AddPolicy. Because every body runs in an
        /// application domain of its own, the static value does not carry over from one body to the
        /// next.
        /// </summary>
        private static Session _session;

        /// <summary>
        /// Makes the solution and runs the body, with a shell of its own, in an application domain
        /// of its own.
        /// </summary>
        private static void Run(string body)
        {
            string folder = Harness.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "app/sub"));
            File.WriteAllText(Path.Combine(folder, "sol.sln"),
                "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"app\", \"app\\app.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\nEndProject\n");
            File.WriteAllText(Path.Combine(folder, "app/app.csproj"),
                "<Project><ItemGroup><Compile Include=\"plain.cs\" /><Compile Include=\"sub\\bad.cs\" /><Compile Include=\"notes.txt\" /></ItemGroup></Project>");
            File.WriteAllText(Path.Combine(folder, "app/plain.cs"), Undocumented);
            File.WriteAllText(Path.Combine(folder, "app/sub/bad.cs"), "namespace App { class bad { int x; } }\n");
            File.WriteAllText(Path.Combine(folder, "app/notes.txt"), "not c#");
            // outside.cs lies beside the solution rather than in the project, and yields the "not
            // found in current solution" result.
            File.WriteAllText(Path.Combine(folder, "outside.cs"), Undocumented);
            Harness.InBuild(null, folder, typeof(PolicyTests), body);
        }

        private static string Path_(string relative)
        {
            return Path.Combine(Session.Folder, relative);
        }

        /// <summary>
        /// Edits the policy in StyleCop's settings dialog: documentation rules turned on or off, or
        /// left as they are, then OK or Cancel.
        /// </summary>
        private static string Edit(string command, string button, bool? documentationRules = null)
        {
            // The settings dialog is recognized by holding at least one TreeView, not by its
            // title.
            _session.When(form => Session.Find<TreeView>(form).Length > 0, form =>
            {
                if (documentationRules.HasValue)
                {
                    // Documentation Rules is looked for two levels down, among each analyzer
                    // node's children; a null documentationRules leaves every rule as the dialog
                    // shows it.
                    TreeNode rules = Session.Find<TreeView>(form).SelectMany(tree => tree.Nodes.Cast<TreeNode>())
                        .SelectMany(analyzer => analyzer.Nodes.Cast<TreeNode>()).First(node => node.Text == "Documentation Rules");
                    rules.Checked = documentationRules.Value;
                }
                Session.Click(form, button);
            });
            return _session.Run(command);
        }

        private static string AddPolicy(string button, bool? documentationRules = null)
        {
            return Edit("policy add " + Harness.Bin("Branorio.TeamFoundation.StyleCop", "Branorio.TeamFoundation.StyleCop.dll"), button, documentationRules);
        }

        [Fact]
        public void EditKeepsTheSettingsOnOkAndLeavesThemOnCancel()
        {
            Run(nameof(EditKeepsTheSettingsOnOkAndLeavesThemOnCancelBody));
        }

        private static void EditKeepsTheSettingsOnOkAndLeavesThemOnCancelBody()
        {
            _session = new Session("12.0", null);
            // Cancel adds no policy, even with the rules changed.
            Assert.Contains("policy C# StyleCop not added", AddPolicy("Cancel", false));
            // StyleCop's defaults, accepted unchanged, make a policy; they hold documentation rules.
            Assert.Contains("policy 1: C# StyleCop", AddPolicy("OK"));
            _session.Run("solution " + Path_("sol.sln"));
            Assert.Contains("Source Analysis failed", _session.Run("checkin edit:" + Path_("app/plain.cs")));

            // Neither Cancel nor an unchanged OK alters policy 1, so the same check-in still fails
            // afterwards.
            Assert.Contains("policy 1 kept as it was", Edit("policy edit 1", "Cancel", false));
            Assert.Contains("policy 1 kept as it was", Edit("policy edit 1", "OK"));
            Assert.Contains("Source Analysis failed", _session.Run("checkin edit:" + Path_("app/plain.cs")));
        }

        [Fact]
        public void EvaluateAnalyzesTheAddedAndEditedCSharpFilesOfTheSolution()
        {
            Run(nameof(EvaluateAnalyzesTheAddedAndEditedCSharpFilesOfTheSolutionBody));
        }

        private static void EvaluateAnalyzesTheAddedAndEditedCSharpFilesOfTheSolutionBody()
        {
            _session = new Session("12.0", null);
            AddPolicy("OK", false);
            string noSolution = _session.Run("checkin edit:" + Path_("app/plain.cs"));
            // Without a solution the policy reports that it cannot be evaluated, whatever file is
            // checked in.
            Assert.Contains("1: C# StyleCop: Source Analysis policy cannot be evaluated with empty or no solution.", noSolution);

            _session.Run("solution " + Path_("sol.sln"));
            Assert.Contains("1: C# StyleCop: Source Analysis failed (double click for details)", _session.Run("checkin add:" + Path_("app/sub/bad.cs")));
            Assert.Contains("1: C# StyleCop: Some files were not found in current solution and cannot be analyzed (double click for details)",
                _session.Run("checkin edit:" + Path_("app/plain.cs") + " add:" + Path_("outside.cs")));
            // Deletes, folders and other files are skipped.
            Assert.Contains("0 policy failures", _session.Run("checkin delete:" + Path_("app/sub/bad.cs") + " edit:" + Path_("app/sub") + " edit:" + Path_("app/notes.txt")));

            // The same project in a solution folder is analyzed too.
            File.WriteAllText(Path_("nested.sln"), "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"libs\", \"libs\", \"{22222222-2222-2222-2222-222222222222}\"\nEndProject\n" +
                File.ReadAllText(Path_("sol.sln")) + "Global\n\tGlobalSection(NestedProjects) = preSolution\n\t\t{11111111-1111-1111-1111-111111111111} = {22222222-2222-2222-2222-222222222222}\n\tEndGlobalSection\nEndGlobal\n");
            _session.Run("solution " + Path_("nested.sln"));
            Assert.Contains("1: C# StyleCop: Source Analysis failed", _session.Run("checkin add:" + Path_("app/sub/bad.cs")));
        }

        [Fact]
        public void ActivateShowsTheViolationsPerProjectOrTheExternalFiles()
        {
            Run(nameof(ActivateShowsTheViolationsPerProjectOrTheExternalFilesBody));
        }

        private static void ActivateShowsTheViolationsPerProjectOrTheExternalFilesBody()
        {
            _session = new Session("12.0", null);
            AddPolicy("OK", false);
            _session.Run("solution " + Path_("sol.sln"));
            _session.Run("checkin add:" + Path_("app/sub/bad.cs"));
            string[] rows = null;
            bool pathFits = false;
            _session.When(form => form.Text == "Source Analysis violations", form =>
            {
                ListView list = Session.Find<ListView>(form)[0];
                // Measured without padding, the full path of bad.cs has to fit within the File
                // column's width.
                pathFits = list.Columns[1].Width >= TextRenderer.MeasureText(Path_("app/sub/bad.cs"), list.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                rows = list.Items.Cast<ListViewItem>()
                    .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToArray();
                Session.Click(form, "Close");
            });
            _session.Run("activate 1");
            Assert.Contains("app|" + Path_("app/sub/bad.cs") + "|1|SA1400|The class must have an access modifier.", rows);
            Assert.True(pathFits, "the File column shows the whole path");

            // After a check-in that includes an outside file, activating shows the list of files
            // not found instead of the violations.
            _session.Run("checkin add:" + Path_("outside.cs"));
            string[] files = null;
            _session.When(form => form.Text == "Files not found in the current solution", form =>
            {
                files = Session.Find<ListBox>(form)[0].Items.Cast<string>().ToArray();
                Session.Click(form, "Close");
            });
            _session.Run("activate 1");
            Assert.Equal(new[] { Path_("outside.cs") }, files);
        }

        [Fact]
        public void EvaluationUsesTheSettingsStoredWithThePolicy()
        {
            Run(nameof(EvaluationUsesTheSettingsStoredWithThePolicyBody));
        }

        private static void EvaluationUsesTheSettingsStoredWithThePolicyBody()
        {
            _session = new Session("12.0", null);
            AddPolicy("OK", false);
            _session.Run("solution " + Path_("sol.sln"));
            Assert.Contains("0 policy failures", _session.Run("checkin add:" + Path_("app/plain.cs")));
            // With documentation rules off, plain.cs passes; editing the policy with them on and
            // pressing OK stores the change in the policy, so the next check-in fails.
            Assert.Contains("policy 1 edited", Edit("policy edit 1", "OK", true));
            Assert.Contains("Source Analysis failed", _session.Run("checkin add:" + Path_("app/plain.cs")));
        }
    }
}
