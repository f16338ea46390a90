// Stand-in for the TFS client API (Microsoft.TeamFoundation.Client): a plain dialog that lists the
// collections in the stand-in server's data folder.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// Only NoProject is defined in this stub, unlike the real enum, which also has SingleProject
    /// and MultiProject for choosing team projects.
    /// </summary>
    public enum TeamProjectPickerMode
    {
        NoProject,
    }

    public class TeamProjectPicker
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike the real picker, where the mode decides
        /// whether projects can be chosen and the flag can lock the collection.
        /// </summary>
        public TeamProjectPicker(TeamProjectPickerMode mode, bool disableCollectionChange)
        {
        }

        /// <summary>The chosen collection; null after Cancel.</summary>
        public TfsTeamProjectCollection SelectedTeamProjectCollection { get; private set; }

        public DialogResult ShowDialog()
        {
            SelectedTeamProjectCollection = null;
            string[] names;
            try
            {
                names = CollectionFiles.Names().ToArray();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is DirectoryNotFoundException)
            {
                // No data folder: the reason is shown and the picker answers Cancel, as a real picker would.
                MessageBox.Show(ex.Message, "Connect to Team Project Collection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return DialogResult.Cancel;
            }
            using (Form form = new Form())
            {
                form.Text = "Connect to Team Project Collection";
                form.ClientSize = new System.Drawing.Size(360, 240);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                list.Items.AddRange(names);
                Button connect = new Button { Text = "Connect", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                buttons.Controls.AddRange(new Control[] { cancel, connect });
                list.DoubleClick += (s, e) => { if (list.SelectedItem != null) form.DialogResult = DialogResult.OK; };
                form.Controls.Add(list);
                form.Controls.Add(buttons);
                form.AcceptButton = connect;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK || list.SelectedItem == null)
                    return DialogResult.Cancel;
                SelectedTeamProjectCollection = new TfsTeamProjectCollection(TfsTeamProjectCollection.GetFullyQualifiedUriForName((string)list.SelectedItem));
                return DialogResult.OK;
            }
        }
    }
}
