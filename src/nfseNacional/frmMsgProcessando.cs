/*
 * A fixed-size dialog centered on the screen, holding one label that fills it, with no control
 * box, so its title bar offers no close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nfseNacional
{
    /// <summary>
    /// Janela mostrada enquanto o e-mail é enviado.
    /// </summary>
    public class frmMsgProcessando : Form
    {
        public frmMsgProcessando()
        {
            Controls.Add(new Label { Text = "Enviando e-mail, aguarde...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Text = "Envio de emails";
            ClientSize = new Size(300, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
