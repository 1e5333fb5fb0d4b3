using System;
using System.Windows.Forms;

namespace ClienteMiderio
{
    /// <summary>
    /// Shows, inside the main window's panel, every step the watcher and the handlers report.
    /// </summary>
    public partial class Frm_Observador : Form
    {
        public Frm_Observador()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends the text to the box. The watcher calls this from its own threads, so the text
        /// is handed to the thread that owns the window.
        /// </summary>
        public void escribir(string texto)
        {
            if (txt_observador.InvokeRequired)
            {
                txt_observador.Invoke(new Action<string>(escribir), texto);
                return;
            }
            txt_observador.AppendText(texto);
        }
    }
}
