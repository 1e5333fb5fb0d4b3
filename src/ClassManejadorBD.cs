/*
 * Static helpers that read and write the pharmacy client's MySQL tables and keep what they read in
 * the shared static ClassSession, logging through ClassLogs. Most methods create their own
 * connection from conectar(), run one parameterized statement with a 60-second timeout, and close
 * the connection on both the success and the catch path. login fills the session identity and then
 * calls cargar_cod_soap. rellenarDG later reads the cuit and cod_pami that login stored. Write
 * methods warn the user with a MessageBox on failure, while read methods return false, "error" or
 * leave session values untouched.
 */
using System;
using MySql.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using ClienteMiderio;
using System.Security.Cryptography;
using System.Data;

namespace ClienteMiderio
{
    class ClassManejadorBD
    {
        /// <summary>
        /// Every database method builds its connection from this string: the App.config setting
        /// when present, else the fixed server, where TLS is required by sslmode.
        /// </summary>
        public static string conectar()
        {
            return ClassSession.conexion ?? "Server=db-server.example;port=53306;Database=db_handlerfacaf;Uid=DB_USER;Pwd=DB_PASSWORD;sslmode=Required;";
        }
        public static string EncodePassword(string originalPassword)
        {
            //Declarations
            Byte[] encodedBytes;
            MD5 md5;
            md5 = MD5.Create();

            encodedBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(originalPassword));
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < encodedBytes.Length; i++)
            {
                // The "x2" format pads each byte to two lowercase hex digits, so byte 5 becomes
                // "05" and byte 171 becomes "ab"; the 16 MD5 bytes always yield a 32-character
                // string, which keeps stored hashes comparable.
                sb.Append(encodedBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns true when the stored count of miderio_farmacia rows matching both cuit and
        /// cod_pami is above zero; on success it also loads the soap codes into the session.
        /// </summary>
        public static bool login(string cuit, string codPami)
        {
            // count(*) without GROUP BY makes the query return one row even when nothing matches,
            // so HasRows is true and cantidad becomes 0 in that case; with several matches, name
            // and code come from one of them.
            string q = "SELECT count(*) as count,cod_farma,nom_farma from miderio_farmacia where cod_pami = @codPami and cuit = @cuit";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@codPami", codPami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.CommandTimeout = 60;
            try
            {
                c.Open();
                MySqlDataReader s = sp.ExecuteReader();
                if (s.HasRows)
                {
                    s.Read();
                    // The session fields are written before the count is checked, so a failed
                    // login still overwrites cuit, cod_pami, nombre and cod_farma with the
                    // attempted values.
                    ClassSession.cantidad = Convert.ToInt32(s["count"]);
                    ClassSession.nombre = s["nom_farma"].ToString();
                    ClassSession.cod_farma = s["cod_farma"].ToString();
                    ClassSession.cuit = cuit;
                    ClassSession.cod_pami = codPami;

                    c.Close();
                }
                // The decision reads ClassSession.cantidad, not a local, so if no row were read it
                // would fall back on whatever an earlier call left there.
                if (ClassSession.cantidad > 0)
                {
                    // The boolean from cargar_cod_soap is discarded: login still returns true when
                    // no soap codes were loaded or that lookup failed.
                    cargar_cod_soap(cuit, codPami);
                    ClassLogs.StgrabarActividadesGenerales("Logueo con exito con cuit" + cuit);
                    return true;

                }
                else
                {
                    ClassLogs.StgrabarError("Logueo fallido con cuit" + cuit);
                    return false;
                }

            }
            catch (Exception ex)
            {
                // The error is logged twice, first with the full exception text including the
                // stack trace, then with the message alone.
                ClassLogs.StgrabarError("Error al conectar db al login " + ex.ToString());
                ClassLogs.StgrabarError("Error al conectar db al login " + ex.Message);
                c.Close();
                return false;
            }
        }
        /// <summary>
        /// Adds one ClassSession.cod_soap entry per matching row, keyed by cod_farma with the
        /// integer cod_soap as value, and returns true only if at least one row was read.
        /// </summary>
        public static bool cargar_cod_soap(string cuit, string codPami)
        {


            string q = "SELECT cod_farma,cod_soap FROM db_handlerfacaf.miderio_farmacia where cod_pami = @codPami and cuit = @cuit";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@codPami", codPami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.CommandTimeout = 60;
            bool result = false;
            try
            {
                c.Open();
                MySqlDataReader r = sp.ExecuteReader();
                while (r.Read())
                {

                    // Convert.ToInt32 throws on a NULL cod_soap, which jumps to the catch and
                    // returns false; entries already added before that row stay in the session.
                    ClassSession.cod_soap.Add(r["cod_farma"].ToString(), Convert.ToInt32(r["cod_soap"]));
                    ClassLogs.StgrabarActividadesGenerales("Cargando codigos soap: CUIT:" + r["cod_farma"].ToString() + " Cod_soap: " + Convert.ToInt32(r["cod_soap"]));
                    result = true;
                }
                
                c.Close();
                return result;

            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Error al conectar db al login " + ex.ToString());
                ClassLogs.StgrabarError("Error al conectar db al login " + ex.Message);
                c.Close();
                return false;
            }
        }
        /// <summary>
        /// Records an installation as a new row in install; the date arrives as a string, and any
        /// failure shows a warning dialog and is logged instead of being thrown.
        /// </summary>
        public static void install(string cuit, string codpami, string ip, string fecha, string version, string token)
        {
            MySqlConnection c = new MySqlConnection(conectar());
            try
            {
                string q = "INSERT INTO install (cuit,cod_pami,ip,fecha, version,token)VALUES(@cuit,@codpami,@ip,@fecha,@version,@token)";
                MySqlCommand sp = new MySqlCommand(q, c);
                sp.Parameters.AddWithValue("@cuit", cuit);
                sp.Parameters.AddWithValue("@codpami", codpami);
                sp.Parameters.AddWithValue("@ip", ip);
                sp.Parameters.AddWithValue("@fecha", fecha);
                sp.Parameters.AddWithValue("@version", version);
                sp.Parameters.AddWithValue("@token", token);
                sp.CommandTimeout = 60;
                c.Open();
                sp.ExecuteNonQuery();
                c.Close();
                ClassLogs.StgrabarActividadesGenerales("Se instalo la aplicacion en la ip: " + ip);
            }
            catch (Exception ex)
            {
                c.Close();
                MessageBox.Show("Ocurrio un inconveniente al actualizar la base de datos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClassLogs.StgrabarError("Error al grabar instalacion: " + ex.Message);
            }
        }
        /// <summary>
        /// Looks up the software key that matches all three identifiers and stores it in
        /// ClassSession.clave_pami_miderio; it returns nothing, and errors are only logged.
        /// </summary>
        public static void buscar_clave_pami(string cod_farma, string cuit, string codpami)
        {
            string q = "SELECT clave_pami_miderio from miderio_farmacia_claves where cod_farma = @cod_farma and cod_pami = @codpami and cuit = @cuit";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@cod_farma", cod_farma);
            sp.Parameters.AddWithValue("@codpami", codpami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.CommandTimeout = 60;
            try
            {
                c.Open();
                MySqlDataReader s = sp.ExecuteReader();
                // With no matching row clave_pami_miderio keeps whatever value it had before, so
                // callers cannot tell a miss from an earlier hit.
                if (s.HasRows)
                {
                    s.Read();
                    ClassSession.clave_pami_miderio = s["clave_pami_miderio"].ToString();
                }
                c.Close();

            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Error al buscar clave_pami " + ex.ToString());
                ClassLogs.StgrabarError("Error al buscar clave_pami " + ex.Message);
                c.Close();

            }
        }
        /// <summary>
        /// Saves the software key for a pharmacy, always marking the handler column with the
        /// literal 'ClienteMiderio'.
        /// </summary>
        public static void grabar_clave_software(string cod_farma, string cuit, string codpami, string clave_pami_miderio)
        {
            MySqlConnection c = new MySqlConnection(conectar());
            try
            {
                // REPLACE INTO deletes any row that clashes on a primary or unique key and inserts
                // the new one, so saving again for the same key overwrites instead of failing.
                string q = "REPLACE INTO miderio_farmacia_claves (cod_farma,cuit,cod_pami,clave_pami_miderio,handler)VALUES(@cod_farma,@cuit,@codpami,@clave_pami_miderio,'ClienteMiderio')";
                MySqlCommand sp = new MySqlCommand(q, c);
                sp.Parameters.AddWithValue("@cod_farma", cod_farma);
                sp.Parameters.AddWithValue("@cuit", cuit);
                sp.Parameters.AddWithValue("@codpami", codpami);
                sp.Parameters.AddWithValue("@clave_pami_miderio", clave_pami_miderio);
                sp.CommandTimeout = 60;
                c.Open();
                sp.ExecuteNonQuery();
                c.Close();
                ClassLogs.StgrabarActividadesGenerales("Se grabp la clave de la farmacia: " + cod_farma);
            }
            catch (Exception ex)
            {
                c.Close();
                MessageBox.Show("Ocurrio un inconveniente al registrar la Clave de software", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClassLogs.StgrabarError("Error al grabar clave software: " + ex.Message);
            }
        }
        /// <summary>
        /// Refreshes fecha and version on the install rows that match cod_pami, cuit and token.
        /// </summary>
        public static void pulso(string cuit, string codpami, string fecha, string version, string token)
        {
            MySqlConnection c = new MySqlConnection(conectar());
            try
            {

                // The token is part of the WHERE clause, so a token that does not match changes no
                // rows, and since the affected-row count is discarded this goes unnoticed.
                string q = "UPDATE install SET fecha = @fecha , version = @version where cod_pami = @codpami and cuit = @cuit and token = @token";
                MySqlCommand sp = new MySqlCommand(q, c);
                sp.Parameters.AddWithValue("@fecha", fecha);
                sp.Parameters.AddWithValue("@version", version);
                sp.Parameters.AddWithValue("@codpami", codpami);
                sp.Parameters.AddWithValue("@cuit", cuit);
                sp.Parameters.AddWithValue("@token", token);
                sp.CommandTimeout = 60;
                c.Open();
                sp.ExecuteNonQuery();
                c.Close();
            }
            catch (Exception ex)
            {
                c.Close();
                MessageBox.Show("Ocurrio un inconveniente al actualizar la base de datos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClassLogs.StgrabarError("Error al grabar instalacion: " + ex.Message);
            }
        }
        /// <summary>
        /// Ensures the install rows for this cuit and cod_pami carry the given version, writing
        /// only when none already does.
        /// </summary>
        public static void comprobarVersion(string cuit, string codPami, string ip, string fecha, string version)
        {
            string q = "SELECT count(*) as count from install where cod_pami = @codPami and cuit = @cuit and version = @version;";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@codPami", codPami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.Parameters.AddWithValue("@version", version);
            sp.CommandTimeout = 60;
            // Declared outside the try so the catch can close it; it stays null when no update was
            // needed.
            MySqlConnection c1 = null;
            try
            {
                c.Open();
                // Example: rows stored with "1.2" and version "1.3" give count 0, so every row for
                // the pair is set to "1.3" whatever its token; a second call then finds count 1
                // and writes nothing.
                int count = Convert.ToInt32(sp.ExecuteScalar());
                c.Close();
                if (count == 0)
                {
                    string q1 = "UPDATE install SET version = @version where cod_pami = @codPami and cuit = @cuit ;";
                    c1 = new MySqlConnection(conectar());
                    MySqlCommand sp1 = new MySqlCommand(q1, c1);
                    sp1.Parameters.AddWithValue("@version", version);
                    sp1.Parameters.AddWithValue("@codPami", codPami);
                    sp1.Parameters.AddWithValue("@cuit", cuit);
                    sp1.CommandTimeout = 60;
                    c1.Open();
                    sp1.ExecuteNonQuery();
                    c1.Close();
                }
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Error al comprobar version " + ex.ToString());
                ClassLogs.StgrabarError("Error comprobar version " + ex.Message);
                c.Close();
                if (c1 != null) c1.Close();

            }
        }
        /// <summary>
        /// Returns the token stored for the pair, or "error" when the query fails.
        /// </summary>
        public static string comprobarToken(string cuit, string codPami)
        {
            string q = "SELECT token from install where cod_pami = @codPami and cuit = @cuit;";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@codPami", codPami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.CommandTimeout = 60;
            try
            {
                c.Open();
                // ExecuteScalar returns null when no row matches, so ToString throws and the catch
                // returns "error", the same value as a connection failure; a NULL token gives an
                // empty string, and with several rows the first one's token is returned.
                String token = sp.ExecuteScalar().ToString();// me devuelve un object
                c.Close();
                return token;
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Error al comprobar token " + ex.ToString());
                ClassLogs.StgrabarError("Error comprobar token " + ex.Message);
                c.Close();
                return "error";
            }
        }
        /// <summary>
        /// Appends one description line to cliente_log for the given cuit and cod_pami; failures
        /// show a warning and are logged.
        /// </summary>
        public static void grabar_log(string cuit, string codpami, string desc)
        {
            MySqlConnection c = new MySqlConnection(conectar());
            try
            {
                string q = "INSERT INTO cliente_log (cuit,cod_pami,descr) VALUES (@cuit,@codpami,@desc)";
                MySqlCommand sp = new MySqlCommand(q, c);
                sp.Parameters.AddWithValue("@cuit", cuit);
                sp.Parameters.AddWithValue("@codpami", codpami);
                sp.Parameters.AddWithValue("@desc", desc);
                sp.CommandTimeout = 60;
                c.Open();
                sp.ExecuteNonQuery();
                c.Close();
            }
            catch (Exception ex)
            {
                c.Close();
                MessageBox.Show("Ocurrio un inconveniente al actualizar la base de datos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClassLogs.StgrabarError("Error al grabar log: " + ex.Message);
            }
        }
        /// <summary>
        /// Fills the grid with the log rows of the pharmacy in session, newest first.
        /// </summary>
        public static void rellenarDG(DataGridView dg)
        {
            // id DESC breaks ties between entries with the same fecha, so rows written in the same
            // instant still show newest first.
            string q = "SELECT fecha, descr FROM cliente_log WHERE cuit = @cuit AND cod_pami = @codpami ORDER BY fecha DESC, id DESC";
            // The adapter is built from a connection string, so Fill opens and closes its own
            // connection; that is why no explicit Open or Close appears here.
            MySqlDataAdapter da = new MySqlDataAdapter(q, conectar());
            da.SelectCommand.Parameters.AddWithValue("@cuit", ClassSession.cuit);
            da.SelectCommand.Parameters.AddWithValue("@codpami", ClassSession.cod_pami);
            DataTable dt = new DataTable();
            try
            {
                // On failure the grid keeps its previous DataSource and the error is only logged.
                da.Fill(dt);
                dg.DataSource = dt;
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Error al cargar log de actividad " + ex.Message);
            }
        }
        // Cargar las variables son los convenios x cuit
        public static bool validadoresAut(string cuit, string codPami)
        {
            // Selects the validators linked to the pharmacies with this cuit and cod_pami, keeping
            // only those whose tipo_xml is NULL; the join on miderio_farmacia drops links whose
            // id_farmacia has no pharmacy row.
            string q = "select  ffv.id_farmacia, ffv.id_codigo, fv.id_validador,fv.id_art,fv.url_soap,fv.url_test, fv.descr from miderio_farmacia_validador ffv join miderio_validadores as fv on fv.id_validador = ffv.id_validador  JOIN miderio_farmacia AS ff ON ffv.id_farmacia = ff.cod_farma where fv.tipo_xml is null and ffv.id_farmacia in (select cod_farma from miderio_farmacia where cod_pami = @codPami and cuit = @cuit ) order by ffv.id_farmacia";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.Parameters.AddWithValue("@codPami", codPami);
            sp.Parameters.AddWithValue("@cuit", cuit);
            sp.CommandTimeout = 60;
            // Keys restart at 1 on every call and follow query order, so three rows become keys 1,
            // 2 and 3 in conveniosAut.
            int contador = 1;
            try
            {
                c.Open();
                MySqlDataReader s = sp.ExecuteReader();
                while (s.Read())
                {
                    // For validator 444 the third list slot holds id_art instead of id_validador,
                    // so consumers must read slot 2 according to the validator; both branches
                    // otherwise build the same six-element list ending in url_test.
                    if (Convert.ToInt32(s["id_validador"]) == 444)
                    {
                        // Agrego codigo art (Con codigo art soy mas preciso por que puede haber o mas codigos art del mismo convenio)
                        List<string> list = new List<string>() { s["id_farmacia"].ToString(), s["id_codigo"].ToString(), s["id_art"].ToString(), s["url_soap"].ToString(), s["descr"].ToString(),s["url_test"].ToString()};
                        ClassSession.conveniosAut.Add(contador, list);


                    }
                    else
                    {
                        // Lo que trae segun validador
                        List<string> list = new List<string>() { s["id_farmacia"].ToString(), s["id_codigo"].ToString(), s["id_validador"].ToString(), s["url_soap"].ToString(), s["descr"].ToString(), s["url_test"].ToString() };
                        ClassSession.conveniosAut.Add(contador, list);
                    }
                    contador++;
                }
                ClassLogs.StgrabarActividadesGenerales("CARGAR VALIDADORES AUTORIZADOS");
                c.Close();
                return true;
            }
            catch (MySqlException ex)
            {

                ClassLogs.StgrabarError("Error al traer validadores" + ex.ToString());
                c.Close();
                return false;
            }
        }
        /// <summary>
        /// Loads the validators of one fixed pharmacy written into the query into the same
        /// conveniosAut as validadoresAut, without the tipo_xml filter.
        /// </summary>
        public static bool validadoresTest()
        {
            string q = "select  ffv.id_farmacia, ffv.id_codigo, fv.id_validador,fv.id_art,fv.url_soap, fv.descr from miderio_farmacia_validador ffv join miderio_validadores as fv on fv.id_validador = ffv.id_validador where ffv.id_farmacia in (select cod_farma from miderio_farmacia where cod_pami ='16681' and cuit = '39999999990' ) order by ffv.id_farmacia";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.CommandTimeout = 60;
            int contador = 1;
            try
            {
                c.Open();
                MySqlDataReader s = sp.ExecuteReader();
                while (s.Read())
                {
                    if(Convert.ToInt32(s["id_validador"]) == 444){
                        // Agrego codigo art (Con codigo art soy mas preciso por que puede haber o mas codigos art del mismo convenio)
                        List<string> list = new List<string>() { s["id_farmacia"].ToString(), s["id_codigo"].ToString(), s["id_art"].ToString(), s["url_soap"].ToString(), s["descr"].ToString() };
                        ClassSession.conveniosAut.Add(contador, list);


                    }else{
                        // Lo que trae segun validador
                        List<string> list = new List<string>() { s["id_farmacia"].ToString(), s["id_codigo"].ToString(), s["id_validador"].ToString(), s["url_soap"].ToString(), s["descr"].ToString() };
                        ClassSession.conveniosAut.Add(contador, list);
                    }                   
                    contador++;
                }
                ClassLogs.StgrabarActividadesGenerales("CARGAR VALIDADORES AUTORIZADOS");
                c.Close();
                return true;
            }
            catch (MySqlException ex)
            {

                ClassLogs.StgrabarError("Error al traer validadores" + ex.ToString());
                c.Close();
                return false;
            }
        }
        // metodo que trae todos los convenios para todas las farmacas
        public static bool validadores()
        {
            string q = "select id_validador,id_art,tipo_xml,descr,descr_codigo from miderio_validadores where tipo_xml is null ";
            MySqlConnection c = new MySqlConnection(conectar());
            MySqlCommand sp = new MySqlCommand(q, c);
            sp.CommandTimeout = 60;
            try
            {
                c.Open();
                MySqlDataReader s = sp.ExecuteReader();
                while (s.Read())
                {
                    if(s["tipo_xml"] == "3.1"){

                    }else{
                        // Validator 444 is keyed by its id_art, all others by id_validador, so a
                        // 444 row whose id_art equals another row's id_validador lands on the same
                        // key in both dictionaries.
                        if(Convert.ToInt32(s["id_validador"]) == 444){

                            ClassSession.convenios.Add(Convert.ToInt32(s["id_art"]), s["descr"].ToString());
                            ClassSession.descr_codigos.Add(Convert.ToInt32(s["id_art"]), s["descr_codigo"].ToString());
                        }else{
                            ClassSession.convenios.Add(Convert.ToInt32(s["id_validador"]), s["descr"].ToString());
                            ClassSession.descr_codigos.Add(Convert.ToInt32(s["id_validador"]), s["descr_codigo"].ToString());
                        }
                        
                    }            
                }

                // Reaching this point means every row was read; only MySqlException goes to the
                // catch, so other errors propagate.
                c.Close();
                return true;
            }
            catch (MySqlException ex)
            {

                ClassLogs.StgrabarError("Error al traer validadores" + ex.ToString());
                c.Close();
                return false;
            }

        }
        

    }
}
