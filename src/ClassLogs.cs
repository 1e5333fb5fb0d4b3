using System;
using System.IO;

namespace ClienteMiderio
{
    /// <summary>
    /// Appends dated lines to the error and activity log files under the data folder
    /// (path\MIDERIO\Logs). The watcher threads write here too, so each append is locked.
    /// </summary>
    class ClassLogs
    {
        private static readonly object bloqueo = new object();

        public static void StgrabarError(string texto)
        {
            grabar("Errores.log", texto);
        }

        public static void StgrabarActividadesGenerales(string texto)
        {
            grabar("Actividades.log", texto);
        }

        // Activity that the pharmacy sees in its log window: the file and table cliente_log.
        public static void StClienteLog(string texto)
        {
            StgrabarActividadesGenerales(texto);
            ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, texto);
        }

        private static void grabar(string archivo, string texto)
        {
            string carpeta = ClassSession.path + @"\MIDERIO\Logs";
            lock (bloqueo)
            {
                Directory.CreateDirectory(carpeta);
                File.AppendAllText(carpeta + "\\" + archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
            }
        }
    }
}
