using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClienteMiderio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClienteMiderio.Tests
{
    /// <summary>
    /// Starts the program the way Program.Main does (the main window with its App.config
    /// settings) over a fresh data folder, signs in through its own fields and button, and hands
    /// it requests. Needs MariaDB with the stubs/ data and the validator stand-in running.
    /// </summary>
    class Programa : IDisposable
    {
        public const string Cuit = "30712345678", Pami = "12345";
        public readonly global::ClienteMiderio.ClienteMiderio Main;
        public readonly string Datos;
        public readonly List<string> Avisos = new List<string>();
        public string Valida { get { return Datos + @"\MIDERIO\Valida"; } }
        public string Impresos { get { return Path.Combine(Datos, "impresos"); } }

        public Programa()
        {
            ClassSession.conveniosAut.Clear();
            ClassSession.convenios.Clear();
            ClassSession.descr_codigos.Clear();
            ClassSession.cod_soap.Clear();
            ClassSession.path_ida.Clear();
            ClassSession.clave_pami_miderio = "";
            ClassSession.cuit = ClassSession.cod_pami = ClassSession.cod_farma = null;
            ClassSession.logueado = "N";
            Main = new global::ClienteMiderio.ClienteMiderio();
            Datos = Path.Combine(Path.GetTempPath(), "miderio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Datos);
            ClassSession.path = Datos;
            Environment.SetEnvironmentVariable("LP_CARPETA", Impresos);
            Main.Show();
        }

        /// <summary>
        /// Types the CUIT and PAMI code and presses the button. Each message box shown meanwhile
        /// is closed and its caption noted in Avisos.
        /// </summary>
        public void Ingresar(string cuit = Cuit, string pami = Pami)
        {
            System.Windows.Forms.Timer cerrar = new System.Windows.Forms.Timer() { Interval = 100 };
            cerrar.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Aviso").ToList())
                {
                    Avisos.Add(f.Text);
                    f.Close();
                }
            };
            cerrar.Start();
            Main.txt_cuit.Text = cuit;
            Main.txt_cod_pami.Text = pami;
            Main.btn_ingresar.PerformClick();
            cerrar.Stop();
        }

        /// <summary>
        /// Writes a sample request (tests/Pedidos) into a folder under Valida, IDA by default,
        /// with each pair of reemplazos replaced in its text.
        /// </summary>
        public string Dejar(string pedido, string nombre, string carpeta = "IDA", params string[] reemplazos)
        {
            string texto = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pedidos", pedido));
            for (int i = 0; i < reemplazos.Length; i += 2) texto = texto.Replace(reemplazos[i], reemplazos[i + 1]);
            string destino = Valida + "\\" + carpeta + "\\" + nombre;
            Directory.CreateDirectory(Path.GetDirectoryName(destino.Replace('\\', '/')));
            File.WriteAllText(destino, texto);
            return destino;
        }

        public string Rta(string nombre, string carpeta = "")
        {
            return File.ReadAllText(Valida + carpeta + @"\RTA\" + nombre + ".xml");
        }

        public string Bkp(string nombre)
        {
            return File.ReadAllText(Valida + @"\BKP\" + nombre + "bkp.xml");
        }

        public bool Existe(string ruta)
        {
            return File.Exists(Valida + "\\" + ruta);
        }

        /// <summary>Keeps the window's messages flowing until the condition holds.</summary>
        public static bool Esperar(Func<bool> condicion, int segundos = 20)
        {
            DateTime fin = DateTime.Now.AddSeconds(segundos);
            while (!condicion())
            {
                if (DateTime.Now > fin) return false;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }

        public string Observador { get { return Main.Frm_Observador.txt_observador.Text; } }

        public void Dispose()
        {
            Main.Close();
            Main.Dispose();
        }
    }
}

namespace ClienteMiderio.Tests
{
    /// <summary>Reads and sets rows of the program's database, for what a test needs to see.</summary>
    static class Bd
    {
        public static object Escalar(string sql, params object[] valores)
        {
            using (MySql.Data.MySqlClient.MySqlConnection c = new MySql.Data.MySqlClient.MySqlConnection(ClassManejadorBD.conectar()))
            {
                MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, c);
                for (int i = 0; i < valores.Length; i++) cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                c.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}
