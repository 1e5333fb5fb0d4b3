/*
 * Shows a form whose grid ClassManejadorBD.rellenarDG fills when the form loads; the panel passed
 * to the constructor is only kept in Pnl_Main.
 */
using System;
using System.Windows.Forms;

namespace ClienteMiderio
{
    public partial class LogActividad : Form
    {
        private System.Windows.Forms.Panel pnl_Main;

        internal System.Windows.Forms.Panel Pnl_Main
        {
            get { return pnl_Main; }
            set { pnl_Main = value; }
        }
        public LogActividad(Panel main)
        {
            this.Pnl_Main = main;
            InitializeComponent();
        }

        private void LogActividad_Load(object sender, EventArgs e)
        {
            ClassManejadorBD.rellenarDG(dg_log_Actividad);
        }
    }
}
