using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using StyleCop;

namespace Branorio.TeamFoundation.StyleCop
{
    /// <summary>
    /// The violations that failed the check-in, per project: file, line, rule and message.
    /// </summary>
    public class DetailsForm : Form
    {
        public DetailsForm(Dictionary<string, List<ViolationEventArgs>> violations)
        {
            Text = "Source Analysis violations";
            Size = new Size(900, 450);
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            foreach (string column in new[] { "Project", "File", "Line", "Rule", "Message" })
            {
                list.Columns.Add(column, column == "Message" ? 400 : 120);
            }
            foreach (KeyValuePair<string, List<ViolationEventArgs>> project in violations)
            {
                foreach (ViolationEventArgs violation in project.Value)
                {
                    string file = violation.SourceCode != null ? violation.SourceCode.Path : violation.Element != null ? violation.Element.Document.SourceCode.Path : "N/A";
                    list.Items.Add(new ListViewItem(new[] { project.Key, file, violation.LineNumber.ToString(), violation.Violation.Rule.CheckId, violation.Message }));
                }
            }
            // The File column takes the width of its longest path.
            list.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
            AddCloseButton(this, list);
        }

        /// <summary>
        /// The list above a Close button that ends the dialog.
        /// </summary>
        internal static void AddCloseButton(Form form, Control list)
        {
            Button close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            form.Controls.Add(list);
            form.Controls.Add(close);
            form.CancelButton = close;
        }
    }

    /// <summary>
    /// The C# files of the check-in that no project of the solution holds.
    /// </summary>
    public class ExternalFilesForm : Form
    {
        public ExternalFilesForm(List<string> files)
        {
            Text = "Files not found in the current solution";
            Size = new Size(600, 300);
            ListBox list = new ListBox { Dock = DockStyle.Fill };
            list.Items.AddRange(files.ToArray());
            DetailsForm.AddCloseButton(this, list);
        }
    }
}
