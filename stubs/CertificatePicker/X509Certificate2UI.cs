// Stand-in for the Windows certificate picker (X509Certificate2UI.SelectFromCollection), which
// throws NotImplementedException under Mono. Compiled into softoken_signing only when not building
// on Windows, where the framework's own picker is used.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Lists the certificates in a modal dialog and returns the chosen one, or an empty collection
    /// on Cancel. The selectionFlag argument is ignored, so MultiSelection still yields at most one
    /// certificate, unlike the Windows picker, which lets several be chosen.
    /// </summary>
    public static class X509Certificate2UI
    {
        /// <summary>A modal dialog listing the certificates; returns the chosen one, or none on Cancel.</summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            list.Columns.Add("Subject", 200);
            list.Columns.Add("Issuer", 200);
            list.Columns.Add("Valid to", 90);
            foreach (X509Certificate2 certificate in certificates)
                list.Items.Add(new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToShortDateString() }) { Tag = certificate });
            if (list.Items.Count > 0)
                list.Items[0].Selected = true;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            var dialog = new Form { Text = title, Width = 520, Height = 300, AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterScreen };
            dialog.Controls.Add(list);
            dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 25 });
            dialog.Controls.Add(buttons);

            var chosen = new X509Certificate2Collection();
            if (dialog.ShowDialog() == DialogResult.OK && list.SelectedItems.Count > 0)
                chosen.Add((X509Certificate2)list.SelectedItems[0].Tag);
            return chosen;
        }
    }
}
