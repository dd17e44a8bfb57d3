/*
 * Lets the user pick a source control item by searching one folder for a name pattern. The caller
 * sets InitialServerItem, IsInitialFolder and ShowDeleted, then calls Initialize before showing
 * the form. Initialize supplies the controller that Search needs and fixes the "Look in" label.
 * Search fills the list with matching paths and their deletion ids. OK or a double click copies
 * the selected path into SelectedServerItem and closes the form with DialogResult.OK.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Branorio.TeamFoundation.Controllers;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Controls.Forms
{
    /// <summary>
    /// Searches a folder of source control, at any depth, for items whose names match a pattern
    /// with * and ?; OK returns the selected item.
    /// </summary>
    public class FormSearchItem : Form
    {
        private readonly TextBox _pattern = new TextBox { Dock = DockStyle.Fill };
        private readonly Label _folder = new Label { Dock = DockStyle.Top, Height = 22 };
        private readonly ListView _results = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        private HistoryViewController _controller;

        public FormSearchItem()
        {
            Text = "Search source control";
            Size = new Size(600, 400);
            Button search = new Button { Text = "Search", Dock = DockStyle.Right };
            // OK has no DialogResult of its own, so the form stays open until Accept finds a
            // selected row.
            Button ok = new Button { Text = "OK" };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Panel query = new Panel { Dock = DockStyle.Top, Height = 26 };
            query.Controls.AddRange(new Control[] { _pattern, search });
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            // The last control added docks first: the buttons go to the bottom, the label to the
            // top, the query row just below it, and the results fill the rest.
            Controls.AddRange(new Control[] { _results, query, _folder, buttons });
            _results.Columns.Add("Item", 420);
            _results.Columns.Add("Deletion", 80);
            // Pressing Enter runs a search instead of accepting.
            AcceptButton = search;
            CancelButton = cancel;
            search.Click += (sender, e) => Search();
            ok.Click += (sender, e) => Accept();
            _results.DoubleClick += (sender, e) => Accept();
        }

        public string InitialServerItem { get; set; }

        public bool IsInitialFolder { get; set; }

        public bool ShowDeleted { get; set; }

        public string SelectedServerItem { get; private set; }

        /// <summary>
        /// The folder searched: the initial item, or its parent when it is a file; $/ when empty.
        /// </summary>
        private string SearchFolder
        {
            get
            {
                if (string.IsNullOrEmpty(InitialServerItem))
                {
                    return "$/";
                }
                return IsInitialFolder ? InitialServerItem : InitialServerItem.Substring(0, InitialServerItem.LastIndexOf('/'));
            }
        }

        public void Initialize(HistoryViewController controller)
        {
            _controller = controller;
            // The label shows SearchFolder as it is at this call, so the initial item must already
            // be set.
            _folder.Text = "Look in: " + SearchFolder;
        }

        private void Search()
        {
            // A blank pattern leaves the previous results in place.
            if (_pattern.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Please enter a name pattern to search for.", Text);
                return;
            }
            _results.Items.Clear();
            foreach (Item item in _controller.SearchItems(SearchFolder, _pattern.Text.Trim(), ShowDeleted))
            {
                // A DeletionId of 0 marks an item that is not deleted, so its Deletion cell stays
                // empty.
                _results.Items.Add(new ListViewItem(new[] { item.ServerItem, item.DeletionId == 0 ? string.Empty : item.DeletionId.ToString() }));
            }
        }

        private void Accept()
        {
            if (_results.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Please select an item.", Text);
                return;
            }
            // An item's Text is its first column, the server path.
            SelectedServerItem = _results.SelectedItems[0].Text;
            // Setting DialogResult closes a modal form and returns this value from ShowDialog.
            DialogResult = DialogResult.OK;
        }
    }
}
