// Stand-in for the system certificate picker, X509Certificate2UI.SelectFromCollection, which
// throws NotImplementedException under Mono: a plain Windows Forms dialog with the same call.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// Lists the certificates by subject and validity, the first one selected. OK gives a
        /// collection of the selected certificate, Cancel an empty one.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            ListBox lista = new ListBox { Dock = DockStyle.Fill };
            foreach (X509Certificate2 certyfikat in certificates)
                lista.Items.Add(certyfikat.Subject + " (" + certyfikat.NotBefore.ToShortDateString() + " - " + certyfikat.NotAfter.ToShortDateString() + ")");
            if (lista.Items.Count > 0)
                lista.SelectedIndex = 0;

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            Button anuluj = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            Panel przyciski = new Panel { Height = 30, Dock = DockStyle.Bottom };
            przyciski.Controls.AddRange(new Control[] { ok, anuluj });

            X509Certificate2Collection wybrane = new X509Certificate2Collection();
            using (Form okno = new Form { Text = title, Width = 500, Height = 300, AcceptButton = ok, CancelButton = anuluj, StartPosition = FormStartPosition.CenterScreen })
            {
                okno.Controls.AddRange(new Control[] { lista, new Label { Text = message, Dock = DockStyle.Top }, przyciski });
                if (okno.ShowDialog() == DialogResult.OK && lista.SelectedIndex >= 0)
                    wybrane.Add(certificates[lista.SelectedIndex]);
            }
            return wybrane;
        }
    }
}
