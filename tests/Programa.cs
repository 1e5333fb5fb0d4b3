using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ClienteMiderio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClienteMiderio.Tests
{
    /// <summary>
    /// Starts the program the way Program.Main does (the main window with its settings) over a
    /// fresh data folder, and hands requests to it.
    /// </summary>
    class Programa : IDisposable
    {
        public readonly global::ClienteMiderio.ClienteMiderio Main;
        public readonly string Datos;
        public string Valida { get { return Datos + @"\MIDERIO\Valida"; } }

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
            Main.Show();
        }

        /// <summary>Writes the request into a folder under Valida (IDA by default).</summary>
        public string Dejar(string pedido, string nombre, string carpeta = "IDA")
        {
            string destino = Valida + "\\" + carpeta + "\\" + nombre;
            Directory.CreateDirectory(Path.GetDirectoryName(destino.Replace('\\', '/')));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pedidos", pedido), destino);
            return destino;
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
