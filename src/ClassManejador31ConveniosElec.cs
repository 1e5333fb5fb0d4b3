/*
 * Takes one prescription XML file through a chain of steps. It reads the file, checks its financer
 * code against the authorised agreements and its provider code against the session, marks it,
 * wraps it in a SOAP envelope and posts it to the agreement's validator. It then rewrites, shows,
 * stores and backs up the reply. Each step calls the next from inside its own try block, so the
 * steps must run in this order, and an exception that escapes a later handler lands in an earlier
 * step's catch. The steps share state through instance fields and through the static stopwatch
 * started by primer_paso_XmlValida. Most failure branches log the error, write to the observer
 * window, hand the request to generar_xml_error and delete the input file.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;

namespace ClienteMiderio
{
    class ClassManejador31ConveniosElec
    {

        /// <summary>
        /// Static, so it is shared by every instance. Each call to primer_paso_XmlValida restarts
        /// it, and every duration message reads it as ElapsedMilliseconds * 0.001, so 2350 ms is
        /// shown as 2.35 seconds.
        /// </summary>
        static Stopwatch watch;

        ClassObservador cl_Observador;

        /// <summary>
        /// Base folder for the RTA, BKP, OPF and IDA locations built in definir_directorios, either
        /// directly under it or under a per-agreement subfolder.
        /// </summary>
        string pathDirProg = ClassSession.path + "\\MIDERIO\\Valida";

        string pathDirProg2 = ClassSession.path + "\\MIDERIO\\Itc";
        string pathIda;
        string pathRta;
        string pathBkp;
        string pathOpf;

        /// <summary>
        /// Path of the input file. cuarto_paso_XmlValida overwrites this file with the marked
        /// request, and most ends of the flow delete it through borrar_xml.
        /// </summary>
        string _fullpath;
        string _nombreArchivo;
        string _urlValidador;
        string _idconvenio;
        string _nombreConvenio = "";
        /// <summary>
        /// Provider code as read from the file, before segundo_paso_XmlValida substitutes the
        /// internal code. tercer_paso_XmlValida compares it with the session, and
        /// segundo_paso_rtaValida writes it back into the reply.
        /// </summary>
        string _codigoPami;
        /// <summary>
        /// Request text. It changes step by step: the provider code is substituted, then the
        /// Bandera marker is added, then it is wrapped in the SOAP envelope. Error replies and the
        /// backup receive whatever state it has reached.
        /// </summary>
        string _xmlstring;
        string _xmlstringRta;
        /// <summary>
        /// Raw text returned by ClassHTTPpost.HttpPost. _xmlstringRta starts as a copy of it and is
        /// then reworked.
        /// </summary>
        string _xmlstringRtaOriginal;

        /// <summary>
        /// When true, primer_paso_rtaValida writes conv_con_letra into the reply's Financiador
        /// Codigo in place of the numeric id that was sent.
        /// </summary>
        bool viene_con_letra = false;
        string conv_con_letra = "";


        public ClassManejador31ConveniosElec(ClassObservador ob)
        {
            this.cl_Observador = ob;
        }

        //método para iniciar el envio
        public void primer_paso_XmlValida(string name, string fullpath)
        {
            // Both reads below run outside any try, so a missing file or a name shorter than four
            // characters throws straight to the caller.
            watch = Stopwatch.StartNew();
            _fullpath = fullpath;
            _xmlstring = File.ReadAllText(_fullpath);
            // Drops the last four characters, assumed to be the extension: "receta.xml" becomes
            // "receta". This base name is used for the RTA, BKP and OPF files.
            _nombreArchivo = name.Substring(0, name.Length - 4);

            segundo_paso_XmlValida();
        }

        public void segundo_paso_XmlValida()
        {
            try
            {
                // Read before any substitution, so _codigoPami keeps the provider code exactly as
                // it came in the file.
                _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                string b = ClassManejadorXml.buscar_nodo("", _xmlstring, "Financiador", "Codigo");
                // Convert.ToInt32 turns "007" into 7, so the id matches the integer keys in
                // conveniosAut and convenios. A non-numeric code throws, and the catch below
                // answers error 1003.
                _idconvenio = Convert.ToInt32(b).ToString();

                // Must run before any error reply, since generar_xml_error is handed pathRta and
                // pathBkp.
                definir_directorios(_idconvenio, _nombreArchivo);

                //buscamos en el diccionario correspondiente para comparar el convenio del archivo .xml con los convenios
                foreach (KeyValuePair<int, List<string>> i in ClassSession.conveniosAut)
                {
                    // Entries are matched on Value[2] as a string against the normalised id. There
                    // is no break, so if several entries match, the last one's name, URL and
                    // pharmacy code win.
                    if (i.Value[2].ToString() == _idconvenio)
                    {
                        // As used here, Value[1] is the internal pharmacy code, Value[3] the
                        // production URL, Value[4] the display name and Value[5] the test URL.
                        _nombreConvenio = i.Value[4].ToString();

                        //dependiendo de si estamos en modo test o real buscara la direccion.
                        if (ClassSession.esTest)
                        {
                            cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Modo Test" + System.Environment.NewLine);

                            _urlValidador = i.Value[5].ToString();

                            // An agreement with no test URL writes an error reply, deletes the
                            // input and ends the flow here.
                            if (_urlValidador == "")
                            {
                                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1014) Convenio sin test" + System.Environment.NewLine);
                                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", " - (Error:1014) Convenio sin test");
                                ClassManejadorXml.borrar_xml(_fullpath);

                                var t = watch.ElapsedMilliseconds * 0.001;
                                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
                                return;
                            }
                        }
                        else
                        {
                            _urlValidador = i.Value[3].ToString();
                        }

                        //cambiando codigo de itc por codigo de farmacia interna de la base de datos
                        string d, f;
                        // Swaps the Prestador Codigo in the request for the internal code in
                        // Value[1]. The original code stays in _codigoPami and is restored in the
                        // reply by segundo_paso_rtaValida.
                        d = i.Value[1].ToString();
                        f = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                        _xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, f, d);
                    }
                }

                // An empty name means no conveniosAut entry matched. The message is informational
                // only; authorisation is decided separately by comprobar_convenio below.
                if (_nombreConvenio == "")
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(System.Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio));
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(System.Environment.NewLine + "-Convenio : " + _nombreConvenio));
                }

                // Only a true result continues the chain. Otherwise error 1001 is written through
                // generar_xml_error, the input is deleted and the duration is shown.
                if (ClassManejadorXml.comprobar_convenio(_idconvenio) == true)
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Convenio Autorizado");

                    tercer_paso_XmlValida();
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1001) Convenio no Autorizado");
                    ClassManejadorXml.borrar_xml(_fullpath);

                    var t = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + ex.ToString());
                // Called again because the exception may come before the first call, for example
                // from Convert.ToInt32. Without this call, pathRta and pathBkp could be unset or
                // left over from an earlier file.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
            }
        }

        public void tercer_paso_XmlValida()
        {
            try
            {
                // Exact string comparison of the code read from the file with the session's
                // cod_pami. Any difference, including padding, leads to error 1002.
                if (_codigoPami == ClassSession.cod_pami)
                {

                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Codigo Pami Correcto.");
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Consulta de Receta Electrónica ");

                    cuarto_paso_XmlValida();
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + System.Environment.NewLine + "Codigo detectado: " + _codigoPami + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    ClassManejadorXml.borrar_xml(_fullpath);

                    var t = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // This handler only logs: no error reply is written and the input file is not
                // deleted.
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + ex.ToString());
            }
        }

        public void cuarto_paso_XmlValida()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Parses the request after the provider code substitution. Malformed XML throws
                // here and ends in the 1003 handler below.
                doc.LoadXml(_xmlstring);

                // The declaration is removed because the text is later placed inside the SOAP
                // body, and the envelope brings its own declaration.
                doc = quitar_declaracion(doc);

                // The check is on the literal text "<Terminal>", so only that exact opening tag
                // counts as present. Otherwise an empty Terminal is appended under the first
                // EncabezadoMensaje before the Bandera marker is added.
                if (_xmlstring.Contains("<Terminal>") == true)
                {
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc); // "Cliente";
                }
                else
                {
                    doc = agregar_nodo("EncabezadoMensaje", "Terminal", "", doc);
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc); // "Cliente";
                }

                // The serialised text carries no declaration, because it was removed above. It
                // replaces _xmlstring for the envelope step.
                StringWriter sw = new StringWriter();
                XmlTextWriter tx = new XmlTextWriter(sw);
                doc.WriteTo(tx);

                string str = sw.ToString();
                // Overwrites the input file with the marked request.
                doc.Save(_fullpath);
                _xmlstring = str;

                quinto_paso_XmlValida();
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + ex.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// The convenios dictionary is searched three times with the same key. For example, id "7"
        /// with convenios[7] = "CONV" and nombre "receta" gives ...\Valida\CONV\RTA\receta.xml,
        /// ...\Valida\CONV\BKP\recetabkp.xml and ...\Valida\CONV\OPF\receta.pdf. If no key matches,
        /// the paths keep their previous values.
        /// </summary>
        private void definir_directorios(string _idconvenio, string nombre)
        {
            // With adesfa set to "S" each authorised agreement gets its own subfolder named after
            // its entry in convenios; any other agreement uses the shared folders of the else
            // branch. pathIda is set only in the else branch.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {
                foreach (KeyValuePair<int, string> i in ClassSession.convenios)
                {
                    if (i.Key.ToString() == _idconvenio)
                    {
                        pathOpf = pathDirProg + "\\" + i.Value.ToString() + "\\OPF\\" + nombre + ".pdf";
                    }
                }

                foreach (KeyValuePair<int, string> i in ClassSession.convenios)
                {
                    if (i.Key.ToString() == _idconvenio)
                    {
                        pathRta = pathDirProg + "\\" + i.Value.ToString() + "\\RTA\\" + nombre + ".xml";
                    }
                }

                foreach (KeyValuePair<int, string> i in ClassSession.convenios)
                {
                    if (i.Key.ToString() == _idconvenio)
                    {
                        pathBkp = pathDirProg + "\\" + i.Value.ToString() + "\\BKP\\" + nombre + "bkp.xml";
                    }
                }
            }
            else
            {
                pathIda = string.Format("{0}\\IDA", pathDirProg);
                pathRta = string.Format(@"{0}\RTA\{1}.xml", pathDirProg, nombre);
                pathBkp = string.Format(@"{0}\BKP\{1}bkp.xml", pathDirProg, nombre);
                pathOpf = string.Format(@"{0}\OPF\{1}.pdf", pathDirProg, nombre);
            }
        }
        
        /// <summary>
        /// Works on the passed document itself and returns the same instance. Only top-level
        /// declaration nodes are looked at.
        /// </summary>
        private XmlDocument quitar_declaracion(XmlDocument doc)
        {
            foreach (XmlNode node in doc)
            {
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    doc.RemoveChild(node);
                }
            }
            return doc;
        }

        /// <summary>
        /// Appends an element named nodo with text valor under the first element named referencia.
        /// If there is none, Item(0) gives null and AppendChild throws, which lands in
        /// cuarto_paso_XmlValida's 1003 handler.
        /// </summary>
        private XmlDocument agregar_nodo(string referencia, string nodo, string valor, XmlDocument doc)
        {
            XmlElement newElement = doc.CreateElement(nodo);
            newElement.InnerText = valor;
            XmlNode rootNode = doc.SelectNodes("//" + referencia).Item(0);
            rootNode.AppendChild(newElement);

            return doc;
        }

        //este metodo envuelve el xml en el sobre soap y lo envia para su validación
        public void quinto_paso_XmlValida()
        {
            try
            {
                // The message is built as: UTF-8 declaration, Envelope with the soapenv, xsd and
                // xsi namespaces, Body, then the request inside a validar element, then the three
                // closing tags.
                string encoding = "<?xml version=" + '"' + "1.0" + '"' + " encoding=" + '"' + "UTF-8" + '"' + "?>" + Environment.NewLine;
                string envelope = "<soapenv:Envelope xmlns:soapenv=" + '"' + "http://schemas.xmlsoap.org/soap/envelope/" + '"' + Environment.NewLine + "xmlns:xsd=" + '"' + "http://www.w3.org/2001/XMLSchema" + '"' + Environment.NewLine + "xmlns:xsi="
                    + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + ">" + Environment.NewLine;
                string body = "<soapenv:Body>" + Environment.NewLine;

                string ini = encoding + envelope + body + "<validar>";
                string fin = "</validar></soapenv:Body></soapenv:Envelope>";

                string result = "";
                result += ini;
                result += _xmlstring;
                result += fin;
                // From here on _xmlstring holds the whole envelope. Later error replies and the
                // backup therefore store the enveloped request.
                _xmlstring = result;

                sexto_paso_XmlValida();
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + ex.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
            }
        }

        public void sexto_paso_XmlValida()
        {
            try
            {
                // Posts to the URL chosen in segundo_paso_XmlValida, which is the test URL in test
                // mode and the production URL otherwise.
                _xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();

                primer_paso_rtaValida();
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + ex.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                // This handler does not call borrar_xml, so the rewritten input file stays at
                // _fullpath. It also receives exceptions thrown by the non-try branch of
                // primer_paso_rtaValida.
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
            }
        }

        public void primer_paso_rtaValida()
        {
            //Comprueba si el envio falló directamente
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                ClassManejadorXml.borrar_xml(_fullpath);

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);

            }
            else
            {
                try
                {
                    // The raw reply is kept in _xmlstringRtaOriginal, and all reworking happens on
                    // this copy.
                    _xmlstringRta = _xmlstringRtaOriginal;

                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Envio Correcto." + System.Environment.NewLine);
                    // The reply passes through arreglar_mayor_menos and then quitar_soap before
                    // any node is looked up in it.
                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);

                    if (viene_con_letra == true)
                    {
                        string busqueda2 = "";
                        busqueda2 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                        _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", _xmlstringRta, busqueda2, conv_con_letra);
                    }

                    segundo_paso_rtaValida();
                }
                catch (Exception ex)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + ex.Message + System.Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    ClassManejadorXml.borrar_xml(_fullpath);

                    var t = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
                }
            }
        }

        public void segundo_paso_rtaValida()
        {
            try
            {
                string a1, a2, a3;
                // The three values are used as XPath expressions by SelectSingleNode. They are
                // computed from the text before it is parsed.
                a1 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Prestador", "Codigo");
                a2 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");
                a3 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Terminal", "Bandera");

                //definiendo el documento por la respuesta
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstringRta);

                //reemplazando codigo interno por codigo de itc-pami
                XmlNode nodoCodigo = doc.SelectSingleNode(a1);
                nodoCodigo.InnerText = _codigoPami;

                //borra la marca de la respuesta, y el nodo terminal si solo tenia la marca.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>") == true)
                {
                    XmlNode t1 = doc.SelectSingleNode(a2);
                    XmlNode t2 = doc.SelectSingleNode(a3);

                    t2.ParentNode.RemoveChild(t2);
                    if (!t1.HasChildNodes) t1.ParentNode.RemoveChild(t1);
                }

                StringWriter sw = new StringWriter();
                XmlTextWriter tx = new XmlTextWriter(sw);
                doc.WriteTo(tx);

                string str = sw.ToString();
                // The reworked reply is saved as the RTA file. _xmlstringRta then holds the same
                // content for the later steps.
                doc.Save(pathRta);
                _xmlstringRta = str;

                tercer_paso_rtaValida();
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + ex.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                ClassManejadorXml.borrar_xml(_fullpath);

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + t + " segundos." + System.Environment.NewLine);
            }
        }

        public void tercer_paso_rtaValida()
        {
            // IndexOf returns -1 when <CodAccion> is absent, so inicio becomes 10 and sub is
            // negative; such a reply gets an empty action and is still shown and backed up.
            int inicio = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int fin = _xmlstringRta.IndexOf("</CodAccion>");
            int sub = fin - inicio;
            string codAccion = sub < 0 ? "" : _xmlstringRta.Substring(inicio, sub);

            //si todo salio bien, guardar el pdf.
            try
            {
                // "<CodRtaGeneral>" is 15 characters long. With the opening tag at index 100 and
                // "</CodRtaGeneral>" at 116, inicio is 115 and sub is 1, giving "0". A missing tag
                // gives a negative length, and Substring throws into the catch below.
                int inicio2 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int fin2 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int sub2 = fin2 - inicio2;
                string codRtaGeneral = _xmlstringRta.Substring(inicio2, sub2);

                // A PDF is fetched only when the general code is "0" and the action code is
                // "290020". Any other reply goes straight to cuarto_paso_rtaValida.
                if (codRtaGeneral == "0")
                {
                    if (codAccion == "290020")
                    {
                        string urlpdf = ClassManejadorXml.url(_xmlstringRta);

                        var webClient = new WebClient();
                        webClient.Headers.Add("User-Agent: Other");
                        // The URL comes from ClassManejadorXml.url applied to the reply, and the
                        // file is written to pathOpf. Printing happens only when the session's
                        // imprimir is "S".
                        webClient.DownloadFile(urlpdf, pathOpf);

                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);
                        }
                    }
                }

                cuarto_paso_rtaValida();
            }
            catch (Exception ex)
            {
                // A failed download or print still leads on to showing and backing up the reply.
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarError("Error al bajar pdf" + ex.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + System.Environment.NewLine);
                cuarto_paso_rtaValida();
            }
        }

        public void cuarto_paso_rtaValida()
        {
            try
            {
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + string.Format("Respuesta del servidor"));

                string responseOrdenado = System.Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Descripcion") + System.Environment.NewLine
                    + "-" + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Mensaje") + System.Environment.NewLine;

                cl_Observador.Frm_Main.Frm_Observador.escribir(responseOrdenado);

                // An empty result skips the error list below. Otherwise the result is used as an
                // XPath expression over the reply.
                string soloerrores = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "RtaAdicional", "Linea");

                // Same extraction as in tercer_paso_rtaValida, with no guard. A reply without
                // CodRtaGeneral throws into the 1009 handler, which shows no duration and never
                // reaches the backup step.
                int inicio = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int fin = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int sub = fin - inicio;
                string codRtaGeneral = _xmlstringRta.Substring(inicio, sub);

                if (codRtaGeneral != "0")
                {
                    if (soloerrores != "")
                    {
                        string _errores = "";

                        XmlDocument xmlerr = new XmlDocument();
                        xmlerr.LoadXml(_xmlstringRta);

                        // Every Linea node the path selects is listed. Two lines "A" and "B" give
                        // "Errores:", "-A" and "-B", each on its own line.
                        XmlNodeList cols = xmlerr.SelectNodes(soloerrores);

                        _errores += "Errores:" + System.Environment.NewLine;
                        foreach (XmlNode data in cols)
                        {
                            _errores += "-" + data.InnerText + System.Environment.NewLine;
                        }

                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + _errores);
                    }
                }

                var t = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento y envio: " + t + " segundos." + System.Environment.NewLine);

                // Runs only when the display above completed without an exception.
                quinto_paso_rtaValida();
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + ex.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
                ClassManejadorXml.borrar_xml(_fullpath);
            }
        }

        public void quinto_paso_rtaValida()
        {
            try
            {
                // The backup holds the enveloped request, a separator line and the reworked reply
                // in a single file at pathBkp.
                File.WriteAllText(pathBkp, _xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + _xmlstringRta);
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StClienteLog("ENVIO Y RESPUESTA DE RECETA ELECTRONICA CONVENIOS: " + _nombreConvenio);
            }
            catch (Exception ex)
            {
                // The input is deleted before the error reply is written, so it is removed even if
                // logging or generar_xml_error throws.
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + ex.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }
    }
}
