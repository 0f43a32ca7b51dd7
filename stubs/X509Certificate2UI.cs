// Substituto do seletor de certificados do Windows (X509Certificate2UI.SelectFromCollection), que o
// Mono não tem. Compilado no programa só fora do Windows (condição em src/SyveRel.csproj), com o
// nome e o namespace do framework, para que TelaInicial o use sem mudança: uma janela simples que
// lista os certificados (titular, válido até) com OK e Cancelar.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var escolhidos = new X509Certificate2Collection();
            using (var janela = new Form { Text = title, Name = "SeletorCertificado", ClientSize = new Size(520, 260), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
            {
                var lblMensagem = new Label { Text = message, Location = new Point(10, 10), Size = new Size(500, 20) };
                var lista = new ListView { Name = "lstCertificados", View = View.Details, FullRowSelect = true, MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection, HideSelection = false, Location = new Point(10, 35), Size = new Size(500, 180) };
                lista.Columns.Add("Emitido para", 360);
                lista.Columns.Add("Válido até", 120);
                foreach (var certificado in certificates)
                    lista.Items.Add(new ListViewItem(new[] { certificado.Subject, certificado.NotAfter.ToString("dd/MM/yyyy") }) { Tag = certificado });
                if (lista.Items.Count > 0)
                    lista.Items[0].Selected = true;
                var btnOk = new Button { Text = "OK", Name = "btnOk", DialogResult = DialogResult.OK, Location = new Point(354, 225) };
                var btnCancelar = new Button { Text = "Cancelar", Name = "btnCancelar", DialogResult = DialogResult.Cancel, Location = new Point(435, 225) };
                janela.Controls.AddRange(new Control[] { lblMensagem, lista, btnOk, btnCancelar });
                janela.AcceptButton = btnOk;
                janela.CancelButton = btnCancelar;

                if (janela.ShowDialog() == DialogResult.OK)
                    foreach (ListViewItem item in lista.SelectedItems)
                        escolhidos.Add((X509Certificate2)item.Tag);
            }
            return escolhidos;
        }
    }
}
