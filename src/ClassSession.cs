/*
 * Holds program-wide static state shared by every part of the client: lookup tables, session
 * flags, path settings and configuration values.
 */
using System.Collections.Generic;


namespace ClienteMiderio
{
    class ClassSession
    {
        /// <summary>
        /// Keyed by string, unlike the other lookup tables here, which are keyed by int.
        /// </summary>
        public  static Dictionary<string, int> cod_soap = new Dictionary<string, int>();
        public static Dictionary<int, string> convenios = new Dictionary<int, string>();
        public static Dictionary<int, List<string>> conveniosAut = new Dictionary<int, List<string>>();
        public static Dictionary<int, string> descr_codigos = new Dictionary<int, string>();
        /// <summary>
        /// Only tamaño_papel ("0") and adesfa ("N") start with a value; the other strings stay null
        /// until assigned.
        /// </summary>
        public static string cuit, cod_pami, cod_farma, nombre, imprimir, tamaño_papel=("0"), adesfa=("N"), path;
        public static int cantidad;
        public static List<string> path_ida = new List<string>();
        /// <summary>
        /// These three path tables are keyed by int, while path_ida is a plain list.
        /// </summary>
        public static Dictionary<int, string> path_rta = new Dictionary<int, string>();
        public static Dictionary<int, string> path_bkp = new Dictionary<int, string>();
        public static Dictionary<int, string> path_opf = new Dictionary<int, string>();
        /// <summary>
        /// Flags are kept as "N"-style strings rather than bools.
        /// </summary>
        public static string logueado = "N";
        public static string instalado = "N";
        public static string token = "";
        public static string path_sistema = "C:/";
        public static string clave_pami_miderio = "";
        public static string clavecliente = "CLIENT_KEY_PLACEHOLDER";


        public static bool esTest = false;
        // From App.config at start; null when the setting is absent.
        public static string conexion, url_dispensa;

    }
}
