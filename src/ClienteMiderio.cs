/*
 * Reads the app settings into ClassSession when the window is built, then runs sign-in from the
 * Ingresar button. Sign-in checks the credentials through ClassManejadorBD, fills the session,
 * registers the install, starts a once-a-minute heartbeat, builds the Valida folder tree and
 * finally creates a ClassObservador on this form. pnl_main shows one child window at a time. The
 * single Frm_Observador lasts for the whole run and is only hidden, while a log window is made on
 * each click and disposed when another replaces it. Settings and session values are shared through
 * ClassSession's static fields.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ClienteMiderio
{
    /// <summary>
    /// Main window: the pharmacy signs in with its CUIT and PAMI code; on success the agreements
    /// are loaded, the install is registered, the folders are made and the observer starts
    /// watching IDA. Child windows (observer, activity log) show in the panel.
    /// </summary>
    public partial class ClienteMiderio : Form
    {
        /// <summary>
        /// Created with the form, so it exists before sign-in and is the only observer window;
        /// mostrar_en_panel hides it but never disposes it.
        /// </summary>
        private Frm_Observador frm_Observador = new Frm_Observador();
        internal Frm_Observador Frm_Observador
        {
            get { return frm_Observador; }
        }

        public ClienteMiderio()
        {
            InitializeComponent();
            ClassSession.path = ConfigurationManager.AppSettings["path"];
            // AppSettings gives null for a missing key, so ?? keeps ClassSession's own default for
            // adesfa; the other settings become null when absent, and test counts only when it is
            // exactly "S".
            ClassSession.adesfa = ConfigurationManager.AppSettings["adesfa"] ?? ClassSession.adesfa;
            ClassSession.imprimir = ConfigurationManager.AppSettings["imprimir"];
            ClassSession.esTest = ConfigurationManager.AppSettings["test"] == "S";
            ClassSession.conexion = ConfigurationManager.AppSettings["conexion"];
            ClassSession.url_dispensa = ConfigurationManager.AppSettings["url_dispensa"];
        }

        private void btn_ingresar_Click(object sender, EventArgs e)
        {
            string cuit = txt_cuit.Text.Trim();
            string codPami = txt_cod_pami.Text.Trim();
            if (cuit == "" || codPami == "")
            {
                MessageBox.Show("Ingrese CUIT y Codigo PAMI.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!ClassManejadorBD.login(cuit, codPami))
            {
                MessageBox.Show("CUIT o Codigo PAMI incorrectos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // From here the order matters: crear_directorios reads ClassSession.conveniosAut, so
            // it runs after validadoresAut, and the watcher starts last, once the folders exist
            // and the observer window is in the panel.
            ClassSession.logueado = "S";
            ClassManejadorBD.validadores();
            ClassManejadorBD.validadoresAut(cuit, codPami);
            ClassManejadorBD.buscar_clave_pami(ClassSession.cod_farma, cuit, codPami);
            txt_clave_pami.Text = ClassSession.clave_pami_miderio;
            registrar_instalacion(cuit, codPami);
            crear_directorios();

            // Disabling the panel also disables its text boxes and Ingresar; the session buttons
            // only become usable now.
            pnl_ingreso.Enabled = false;
            pnl_sesion.Enabled = true;
            Text = "Cliente de Validación - " + ClassSession.nombre;
            mostrar_en_panel(frm_Observador);
            frm_Observador.escribir("Farmacia: " + ClassSession.nombre + Environment.NewLine + "ESPERANDO NUEVO ARCHIVO...." + Environment.NewLine);
            new ClassObservador(this);
        }

        // Registers this install once (token), keeps its version current and starts the heartbeat.
        private void registrar_instalacion(string cuit, string codPami)
        {
            string fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Takes the host's first IPv4 address, skipping IPv6 ones, or an empty string when it
            // has none.
            string ip = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).FirstOrDefault() ?? "";
            ClassSession.token = ClassManejadorBD.comprobarToken(cuit, codPami);
            // When the answer is "error", a new token of 32 hex digits (Guid format "N", without
            // hyphens) is made and the install is recorded with it; otherwise the returned token
            // is kept.
            if (ClassSession.token == "error")
            {
                ClassSession.token = Guid.NewGuid().ToString("N");
                ClassManejadorBD.install(cuit, codPami, ip, fecha, Application.ProductVersion, ClassSession.token);
            }
            ClassSession.instalado = "S";
            ClassManejadorBD.comprobarVersion(cuit, codPami, ip, fecha, Application.ProductVersion);
            // tmr_pulso is a Windows Forms timer with a 60000 ms interval, so from here the
            // heartbeat runs once a minute on the UI thread.
            tmr_pulso.Start();
        }

        private void tmr_pulso_Tick(object sender, EventArgs e)
        {
            ClassManejadorBD.pulso(ClassSession.cuit, ClassSession.cod_pami, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Application.ProductVersion, ClassSession.token);
        }

        // IDA, RTA, BKP and OPF under Valida; with adesfa "S" also under each agreement's folder,
        // whose IDA the observer then watches.
        private void crear_directorios()
        {
            string valida = ClassSession.path + @"\MIDERIO\Valida";
            List<string> carpetas = new List<string>() { valida };
            if (ClassSession.adesfa == "S")
            {
                // Example: agreements whose index-4 entries are A, A and B give the folders
                // Valida, Valida\A and Valida\B, and each of Valida\A\IDA and Valida\B\IDA is
                // added to path_ida once. Every list needs an element at index 4, and Valida's own
                // IDA is not added here.
                foreach (List<string> convenio in ClassSession.conveniosAut.Values)
                {
                    string carpeta = valida + "\\" + convenio[4];
                    if (!carpetas.Contains(carpeta))
                    {
                        carpetas.Add(carpeta);
                        ClassSession.path_ida.Add(carpeta + "\\IDA");
                    }
                }
            }
            foreach (string carpeta in carpetas)
            {
                foreach (string sub in new string[] { "IDA", "RTA", "BKP", "OPF" })
                {
                    // CreateDirectory also makes missing parents and does nothing for a folder
                    // that already exists, so a second sign-in makes no duplicates.
                    Directory.CreateDirectory(carpeta + "\\" + sub);
                }
            }
        }

        // Shows the form alone in the panel; a log window that was there is closed.
        private void mostrar_en_panel(Form frm)
        {
            // The controls are copied to a list first, because Dispose removes a control from
            // pnl_main.Controls while the loop runs.
            foreach (Control anterior in pnl_main.Controls.Cast<Control>().ToList())
            {
                if (anterior == frm_Observador) anterior.Hide();
                else if (anterior != frm) anterior.Dispose();
            }
            if (!pnl_main.Controls.Contains(frm))
            {
                // A Form must stop being top-level before it can be added as a child control;
                // borderless and docked, it then fills the panel.
                frm.TopLevel = false;
                frm.FormBorderStyle = FormBorderStyle.None;
                frm.Dock = DockStyle.Fill;
                pnl_main.Controls.Add(frm);
            }
            frm.Show();
        }

        private void btn_log_Click(object sender, EventArgs e)
        {
            // Each click builds a new log window, and mostrar_en_panel disposes the previous one.
            mostrar_en_panel(new LogActividad(pnl_main));
        }

        private void btn_observador_Click(object sender, EventArgs e)
        {
            mostrar_en_panel(frm_Observador);
        }

        private void btn_grabar_clave_Click(object sender, EventArgs e)
        {
            // The trimmed text goes to the database first and then to the session; an empty box is
            // saved as an empty key.
            ClassManejadorBD.grabar_clave_software(ClassSession.cod_farma, ClassSession.cuit, ClassSession.cod_pami, txt_clave_pami.Text.Trim());
            ClassSession.clave_pami_miderio = txt_clave_pami.Text.Trim();
        }
    }
}
