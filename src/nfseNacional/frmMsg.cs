using System.Drawing;
using System.Windows.Forms;

namespace nfseNacional
{
    /// <summary>
    /// Janela que mostra um texto longo (o relatório da validação) numa caixa só de leitura.
    /// </summary>
    public class frmMsg : Form
    {
        public TextBox txtMsg;

        public frmMsg()
        {
            txtMsg = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill
            };
            Controls.Add(txtMsg);
            ClientSize = new Size(600, 300);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
