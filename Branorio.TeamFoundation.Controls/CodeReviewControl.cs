/*
 * Shows a tree of changesets chosen for review, with one child node per changed file. Either
 * Initialize or LoadUsers must run before SelectChangesetsForReview, because that call builds the
 * history queries used by the dialog. The dialog fills a checkable list from those queries for the
 * chosen account. When it closes with OK, the checked changesets replace the tree's contents.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Branorio.TeamFoundation.Controllers;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Controls
{
    /// <summary>
    /// The changesets chosen for review, each with the files it changed.
    /// </summary>
    public class CodeReviewControl : BaseSidekickControl
    {
        private const string AllUsers = "(all users)";
        private readonly TreeView _changesets = new TreeView { Dock = DockStyle.Fill };
        private HistoryViewController _history;
        private List<TeamFoundationIdentity> _users = new List<TeamFoundationIdentity>();

        public CodeReviewControl()
        {
            Controls.Add(_changesets);
        }

        public override void Initialize(TfsController controller)
        {
            LoadUsers(controller);
        }

        /// <summary>
        /// Takes the users and, for the changeset queries, the connection of that controller.
        /// </summary>
        public override void LoadUsers(TfsController controller)
        {
            _history = new HistoryViewController(controller);
            // The list is copied, so the dialog offers the accounts as they stood at this call
            // until LoadUsers runs again.
            _users = controller.Users.UserList.ToList();
        }

        public void EnableCodeReview(bool enable)
        {
            _changesets.Enabled = enable;
        }

        /// <summary>
        /// Opens a dialog of the changesets under filterPath, newest first, of one loaded user or of
        /// all; the checked ones replace those the control lists. False, with the control left as
        /// it was, when the dialog is cancelled or nothing is checked.
        /// </summary>
        public bool SelectChangesetsForReview(string filterPath)
        {
            using (Form dialog = new Form { Text = "Select changesets for review - " + filterPath, Size = new Size(700, 450) })
            {
                ComboBox user = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                // Docking works from the last control added backwards: the buttons take the
                // bottom, the combo box takes the top, and the list fills the space between.
                dialog.Controls.AddRange(new Control[] { list, user, buttons });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                foreach (string column in new[] { "Changeset", "User", "Date", "Comment" })
                {
                    // The Comment column is 300 wide and the other three are 110.
                    list.Columns.Add(column, column == "Comment" ? 300 : 110);
                }
                // Index 0 is the all-users entry, and the handler below maps it to a null account.
                user.Items.Add(AllUsers);
                user.Items.AddRange(_users.Select(identity => identity.AccountName).ToArray());
                user.SelectedIndexChanged += (sender, e) =>
                {
                    list.Items.Clear();
                    // For example, index 0 gives null, and QueryChangesets then returns every
                    // user's changesets under filterPath. Any other index passes that account
                    // name.
                    string account = user.SelectedIndex == 0 ? null : (string)user.SelectedItem;
                    foreach (Changeset changeset in _history.QueryChangesets(filterPath, account))
                    {
                        list.Items.Add(new ListViewItem(Describe(changeset)) { Tag = changeset });
                    }
                };
                // Setting the index raises SelectedIndexChanged, so the list already holds all
                // users' changesets when the dialog opens.
                user.SelectedIndex = 0;

                List<Changeset> chosen = null;
                // The checked rows are read in FormClosing, while the list still exists. This runs
                // on every close, including Cancel.
                dialog.FormClosing += (sender, e) => chosen = list.CheckedItems.Cast<ListViewItem>().Select(item => (Changeset)item.Tag).ToList();
                // The || short-circuits, so a cancelled dialog returns before chosen is counted.
                if (dialog.ShowDialog() != DialogResult.OK || chosen.Count == 0)
                {
                    return false;
                }

                // The old nodes go only after a non-empty OK choice, so a cancel leaves the tree
                // as it was.
                _changesets.Nodes.Clear();
                foreach (Changeset changeset in chosen)
                {
                    // The node text joins the four Describe fields, for example "42 | account |
                    // date | comment".
                    TreeNode node = _changesets.Nodes.Add(string.Join(" | ", Describe(changeset)));
                    foreach (Change change in changeset.Changes)
                    {
                        // Each child shows the change type and server path, for example "Edit
                        // $/Project/a.cs".
                        node.Nodes.Add(change.ChangeType + " " + change.Item.ServerItem);
                    }
                    node.Expand();
                }
                return true;
            }
        }

        private static string[] Describe(Changeset changeset)
        {
            // The date is formatted with "g", the current culture's short date and short time.
            return new[] { changeset.ChangesetId.ToString(), changeset.Owner, changeset.CreationDate.ToString("g"), changeset.Comment };
        }
    }
}
