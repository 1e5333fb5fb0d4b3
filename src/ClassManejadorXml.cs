/*
 * Static helpers that read, patch and build ADESFA XML messages held as strings or files.
 * quitar_soap cuts the MensajeADESFA element out of a surrounding envelope, and
 * arreglar_mayor_menos turns escaped angle brackets back into markup, so that the text can be
 * parsed as XML. buscar_nodo, buscar_ruta_nodo and cambiar_un_nodo then read or rewrite single
 * values. getRecetas combines the two readers into a printable prescription summary. Several
 * helpers catch their own exceptions and return a marker such as "Error" or "error" instead of
 * throwing, so callers must compare results against it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace ClienteMiderio
{
    class ClassManejadorXml
    {
        static System.Diagnostics.Stopwatch watch;
        private ClassObservador cl_Observador;
        /// <summary>
        /// Both folder paths are built from ClassSession.path when an instance is created, so that
        /// value must already be set by then.
        /// </summary>
        string pathDirProg = ClassSession.path + @"\MIDERIO\Valida";
        string pathDirProg2 = ClassSession.path + @"\MIDERIO\Itc";

        public ClassManejadorXml(ClassObservador ob)
        {
        }
        #region coseas nuevas del 2.0

        /// <summary>
        /// Returns the text of the first Mensaje whose content starts with "http" inside
        /// RtaAdicional. It narrows the string in three cuts: first from after the opening
        /// RtaAdicional tag through its closing tag, then from "&lt;Mensaje&gt;http" up to that
        /// closing tag, then between that Mensaje's open and close tags. A missing tag makes an
        /// index -1 or a length negative, Substring throws, and "Error" is returned.
        /// </summary>
        public static string url(string respuesta){
            try
            {

                int TagInicio   = respuesta.IndexOf("<RtaAdicional>")  + "<RtaAdicional>".Length;
                int TagFin      = respuesta.IndexOf("</RtaAdicional>") + "</RtaAdicional>".Length;
                int TagLargo    = TagFin - TagInicio;
                string respuestaa    = respuesta.Substring(TagInicio, TagLargo);
                TagInicio   = respuestaa.IndexOf("<Mensaje>http");
                TagFin      = respuestaa.IndexOf("</RtaAdicional>");
                TagLargo    = TagFin - TagInicio;
                respuestaa    = respuestaa.Substring(TagInicio,TagLargo);
                TagInicio   = respuestaa.IndexOf("<Mensaje>") + "<Mensaje>".Length;
                TagFin      = respuestaa.IndexOf("</Mensaje>");
                TagLargo    = TagFin - TagInicio;
                return respuestaa.Substring(TagInicio, TagLargo);;

            }
            catch
            {
                return  "Error";
            }

        }
        /// <summary>
        /// Writes two files: a fixed error reply (message type 210, action 290020, general code
        /// 9999) with the given text as its only Mensaje line, and a backup holding the request, a
        /// separator, that generated reply, a second separator and the raw reply rta. Write
        /// failures are not caught here.
        /// </summary>
        public static void generar_xml_error(string pathRta, string pathBkp, string ida, string rta, string error)
        {

            string enca1 = "<?xml version =\"1.0\" encoding=\"UTF-8\"?>"
                          + "<MensajeADESFA>"
                          + "<EncabezadoMensaje>"
                          + "<TipoMsj>210</TipoMsj>"
                          + "<CodAccion>290020</CodAccion>"
                          + "<Rta>"
                          + "<CodRtaGeneral>9999</CodRtaGeneral>"
                          + "<Descripcion>Error</Descripcion>"
                          + "</Rta>"
                          + "</EncabezadoMensaje>";

            string enca2 = "<EncabezadoReceta>"
                        + "<RtaAdicional>"
                        + "<Linea>"
                        + "<Mensaje>" + error + "</Mensaje>"
                        + "</Linea>"
                        + "</RtaAdicional>"
                        + "</EncabezadoReceta>"
                        + "</MensajeADESFA>";
            File.WriteAllText(pathRta,  enca1 + enca2);
            File.WriteAllText(pathBkp,  ida + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine +               enca1 + enca2 + "-------------RESPUESTA 2------------" + rta);

        }
        /// <summary>
        /// Linear search of ClassSession.conveniosAut comparing the third entry of each list with
        /// idconvenio. Every list must have at least three entries or the indexer throws. An empty
        /// dictionary or no match gives false.
        /// </summary>
        public static bool comprobar_convenio(string idconvenio){
            foreach (KeyValuePair<int, List<string>> item in ClassSession.conveniosAut)
            {
                string convenio = item.Value[2].ToString();
                if (convenio == idconvenio)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Undoes one level of escaping so a message embedded as text becomes markup again. For
        /// example, "&amp;lt;Rta&amp;gt;" becomes "&lt;Rta&gt;". Only &amp;lt; and &amp;gt; are
        /// decoded and &amp;#13; is dropped; other entities are left as they are.
        /// </summary>
        public static string arreglar_mayor_menos(string respuesta)
        {
            try
            {

                string res = respuesta;
                res = res.Replace("&lt;", "<");
                res = res.Replace("&#13;", "");
                res = res.Replace("&gt;", ">");
                // Only a declaration written exactly this way, without an encoding, is removed, so
                // a later parse does not meet a second declaration in mid-text.
                res = res.Replace("<?xml version=\"1.0\"?>", "");
                res = res.Replace(System.Environment.NewLine, "");
                return res;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al agregar mayor y menor a xml. Error :" + e.Message);
                return "error";

            }

        
        }
        /// <summary>
        /// Keeps the text from "&lt;MensajeADESFA" up to, but not including, its closing tag, then
        /// prepends a UTF-8 declaration and re-appends the closing tag. For example, an envelope
        /// around "&lt;MensajeADESFA version=...&gt;...&lt;/MensajeADESFA&gt;" yields the
        /// declaration, a newline and just that element. If either tag is missing, Substring gets a
        /// negative start or length, throws, and "error" is returned.
        /// </summary>
        public static string quitar_soap(string respuesta)
        {
            try
            {
                int TagInicio   = respuesta.IndexOf("<MensajeADESFA");
                int TagFin      = respuesta.IndexOf("</MensajeADESFA>");
                int TagLargo    = TagFin - TagInicio;
                string respuestaa    = respuesta.Substring(TagInicio, TagLargo);
                string enca     = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"+ Environment.NewLine +  respuestaa + "</MensajeADESFA>";
                return enca;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al agregar envolturas a xml. Error :" + e.Message);
                return "error";

            }
        
        }

        #endregion
        #region viejos
        /// <summary>
        /// FileInfo.Delete does not throw for a file that does not exist; other failures, such as a
        /// locked file, are logged and swallowed.
        /// </summary>
        public static void borrar_xml(string FullPath)
        {
            FileInfo myFile = new FileInfo(FullPath);
            try
            {
                myFile.Delete();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Borrar XML: "+e.ToString());
            }
        
        }
        /// <summary>
        /// Removes the last occurrence of Find and inserts Replace at the same place. For example,
        /// Source "/a/b/a" with Find "/a" gives place 4 and a result of "/a/b". If Find does not
        /// occur, place is -1 and Remove throws.
        /// </summary>
        public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int place = Source.LastIndexOf(Find);
            string result = Source.Remove(place, Find.Length).Insert(place, Replace);
            return result;
        }

        /// <summary>
        /// Parses respuesta, sets the inner text of the first node matched by the XPath ruta, and
        /// serializes the whole document back to a string without indentation. No match leaves el1
        /// null, so the assignment throws and "error" is returned.
        /// </summary>
        public static string cambiar_un_nodo(string path, string respuesta, string ruta, string valor)
        {
            try
            {
                System.Xml.XmlDocument docs = new System.Xml.XmlDocument();
                // With the resolver set to null, no external DTDs or entities are fetched while
                // parsing.
                docs.XmlResolver = null;
                docs.LoadXml(respuesta);
                XmlNode el1 = docs.SelectSingleNode(ruta);
                el1.InnerText = valor;
                System.IO.StringWriter sw2 = new System.IO.StringWriter();
                System.Xml.XmlTextWriter xw2 = new System.Xml.XmlTextWriter(sw2);
                docs.WriteTo(xw2);
                string result = sw2.ToString();
                return result;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al cambiar_un_nodo xml. Error :" + e.Message);
                return "error";
            
            }
        }
        /// <summary>
        /// Lee por nodos anidados. Retorna texto unico, no lineas.
        /// </summary>
        /// <returns>String con el valor del tag</returns>
        public static string buscar_nodo(string path, string respuesta, string nodoPadre, string nodoHijo)
        {
            // Streams through the text and looks for the first element named nodoPadre. From there
            // it looks for the first later start element named nodoHijo, which need not be a
            // direct child. It returns the value of the node right after that start tag, which is
            // the text when the element holds plain text. If either element is absent, the reader
            // runs to the end and "" is returned.
            string nodoPadre_aux = nodoPadre;
            string retorno_aux = "";
            System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(respuesta));
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {

                    if (reader.Name == nodoPadre_aux)
                    {
                        nodoPadre_aux = nodoHijo;
                        while (reader.Read())
                        {

                            if (reader.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                if (reader.Name == nodoPadre_aux)
                                {
                                    reader.Read();
                                    retorno_aux += reader.Value;
                                    // Closing the reader makes the outer Read return false too, so
                                    // only the first match is taken.
                                    reader.Close();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return retorno_aux;
        }

        /// <summary>
        /// Appends a new text element under the first node matching "//" + referencia and returns
        /// the same document instance. No match makes Item(0) null, and AppendChild throws; nothing
        /// is caught here.
        /// </summary>
        private XmlDocument agregar_nodo(string referencia, string nodo, string valor, XmlDocument doc)
        {
            XmlElement nuevo = doc.CreateElement(nodo);
            nuevo.InnerText = valor;
            XmlNode nodoReferencia = doc.SelectNodes("//" + referencia).Item(0);
            nodoReferencia.AppendChild(nuevo);
            return doc;
        }
        /// <summary>
        /// Builds an absolute XPath-like path of element names to the first nodoHijo found after
        /// nodoPadre. Each non-empty start tag appends "/name" and each end tag removes the last
        /// "/name", so retiro always mirrors the open ancestry. Empty elements are skipped because
        /// they never produce an end tag that would remove them. For
        /// "&lt;aux&gt;&lt;Receta&gt;&lt;DetalleReceta&gt;" with aux and DetalleReceta, the result
        /// is "/aux/Receta/DetalleReceta".
        /// </summary>
        public static string buscar_ruta_nodo(string path, string respuesta, string nodoPadre, string nodoHijo)
        {
            string retiro = "";
            string nodoPadre_AuxAux = nodoPadre;
            System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(new System.IO.StringReader(respuesta));
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (reader.IsEmptyElement)
                    {
                    }
                    else
                    {
                        retiro += "/" + reader.Name;

                    }
                }
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == nodoPadre_AuxAux)
                {
                    nodoPadre_AuxAux = nodoHijo;
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {

                            if (reader.IsEmptyElement)
                            {
                                Console.Write(reader.Name + "-asd");
                            }
                            else
                            {
                                retiro += "/" + reader.Name;

                            }
                        }

                        // The matching element was already appended above if it is non-empty, so
                        // the returned path ends with it.
                        if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == nodoPadre_AuxAux)
                        {
                            reader.Close();
                            return retiro;
                        }
                        else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                        {
                            string aux = "/" + reader.Name;
                            // As in the outer loop, only the last occurrence is removed, so an
                            // ancestor whose name starts with or repeats this one stays.
                            retiro = ReplaceLastOccurrence(retiro, aux, "");

                        }

                    }

                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    string aux = "/" + reader.Name;
                    retiro = ReplaceLastOccurrence(retiro, aux, "");


                }
            }
            // Reached when nodoHijo never appears; in well-formed input every opened name has been
            // removed by then, so the result is "".
            reader.Close();

            return retiro;
        }

        public static string getRecetas(string Text){
            // The wrapper gives fragments with several top-level elements a single root, so they
            // parse and "aux" can serve as the starting parent for the searches.
            Text = "<aux>" + Text + "</aux>";
            
            string retorno="";
            retorno += "-Receta Numero: " + ClassManejadorXml.buscar_nodo("", Text, "aux", "NroReceta") + Environment.NewLine;
            retorno += "-Prescriptor Nro: " + ClassManejadorXml.buscar_nodo("", Text, "aux", "Prescriptor") + Environment.NewLine;
            // Fecha is taken from the first Fecha after Formulario and must be at least eight
            // characters long, or Substring throws uncaught. It is read as year, month and day:
            // "12345678" is printed as "78/56/1234".
            string fecha1 = ClassManejadorXml.buscar_nodo("", Text, "Formulario", "Fecha");
            retorno += "-Fecha Receta: " + fecha1.Substring(6, 2) + "/" + fecha1.Substring(4, 2) + "/" + fecha1.Substring(0,4)  + Environment.NewLine;
            retorno += "-Nro Formulario: " + ClassManejadorXml.buscar_nodo("", Text,"Formulario","Numero") + Environment.NewLine;
            string ruta_DetalleReceta = ClassManejadorXml.buscar_ruta_nodo("", Text, "aux", "DetalleReceta");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Text);
            // The built path selects every DetalleReceta with the same ancestry, so each item gets
            // a line of its own. An empty path means the prescription has no items to list.
            if (ruta_DetalleReceta != "")
            {
                XmlNodeList detalleReceta = doc.SelectNodes(ruta_DetalleReceta);
                foreach (XmlNode node in detalleReceta)
                {
                    // InnerText joins the text of all descendants of the item with no separators
                    // between them.
                    retorno += "-Items: " + node.InnerText + Environment.NewLine;
                }
            }
            retorno += Environment.NewLine;
            return retorno;
       
        }
        #endregion
    }
}
