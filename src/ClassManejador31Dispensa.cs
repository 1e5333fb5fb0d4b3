/*
 * Sends a pharmacy dispensation XML file to a SOAP validation service, then turns the reply into a
 * response file, an optional PDF voucher and a backup. The work runs as a chain of step methods:
 * five request steps, then five response steps. Each step calls the next one from inside its own
 * try block, so the calls nest and the whole run happens within one call to primer_paso_XmlValida.
 * All steps share the instance fields: the evolving request string, the response strings and the
 * output paths, plus a static stopwatch. Most failure paths report to the observer form, write an
 * error XML to the response and backup paths, and delete the input file.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Diagnostics;

namespace ClienteMiderio
{
    class ClassManejador31Dispensa
    {
        /// <summary>
        /// Static, so all instances share it; primer_paso_XmlValida restarts it for each file, and
        /// every step reports its elapsed seconds as ElapsedMilliseconds * 0.001 (e.g. 2500 ms
        /// prints 2.5).
        /// </summary>
        private static Stopwatch watch;
        private ClassObservador cl_Observador;
        /// <summary>
        /// Set only in the non-agreement branch of definir_directorios.
        /// </summary>
        private string pathIda;
        /// <summary>
        /// Path of the processed response XML, also the target of the error XML; set by
        /// definir_directorios.
        /// </summary>
        private string pathRta;
        /// <summary>
        /// Path of the backup file that combines the request and the response, or the error output.
        /// </summary>
        private string pathBkp;
        /// <summary>
        /// Path where the voucher PDF is downloaded.
        /// </summary>
        private string pathOpf;
        private string pathDirProg = ClassSession.path + @"\MIDERIO\Valida";
        private string pathDirProg2 = ClassSession.path + @"\MIDERIO\Itc";
        private string _fullpath;
        private string _nombreArchivo;
        private string _nombreConvenio = "";
        private string _urlValidador;
        private string _idconvenio;
        private string _codigoPami;
        /// <summary>
        /// Request XML, rewritten in place step by step: read from disk, financier code stripped,
        /// marker nodes added, then wrapped in the SOAP envelope.
        /// </summary>
        private string _xmlstring;
        /// <summary>
        /// Response after the markup fix-up, SOAP removal and code restoration; this is what later
        /// steps parse.
        /// </summary>
        private string _xmlstringRta;
        /// <summary>
        /// Raw string returned by the HTTP post, kept for error-prefix detection and error output.
        /// </summary>
        private string _xmlstringRtaOriginal;

        public ClassManejador31Dispensa(ClassObservador ob)
        {
            cl_Observador = ob;
        }

        /// <summary>
        /// Entry point for one file; it must run first because it starts the stopwatch and fills
        /// _fullpath, _xmlstring and _nombreArchivo, which every later step reads.
        /// </summary>
        public void primer_paso_XmlValida(string name,string fullpath)
        {
            watch = Stopwatch.StartNew();
            _fullpath = fullpath;
            _xmlstring = File.ReadAllText(_fullpath);
            // Drops the last four characters, assumed to be the extension, so "receta.xml" becomes
            // "receta"; a name shorter than four characters throws here, before any try block.
            _nombreArchivo = name.Substring(0, name.Length - 4);
            segundo_paso_XmlValida();
        }

        public void segundo_paso_XmlValida()
        {
            try
            {
                _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                // The round trip through int drops leading zeros, so "0555123" becomes "555123". A
                // null node yields "0". Non-numeric or out-of-range text throws and takes the
                // catch below.
                _idconvenio = Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Financiador", "Codigo")).ToString();
                // Only codes that start with 555 and have more digits are accepted; a bare "555"
                // fails the length test and takes the error branch.
                if (_idconvenio.Length > 3 && _idconvenio.Substring(0, 3) == "555")
                {
                    // Strips the prefix, e.g. "555123" becomes "123"; the response step puts it
                    // back.
                    _idconvenio = _idconvenio.Remove(0, 3);
                    string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Financiador", "Codigo");
                    // Writes the stripped code back into the request, so the server receives "123"
                    // and not "555123".
                    _xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, path, _idconvenio);
                    // Directories are resolved with the stripped code, so agreement lookups use
                    // "123".
                    definir_directorios(_idconvenio, _nombreArchivo);
                    _nombreConvenio = "Dispensa";
                    // Falls back to a fixed service address when the session has no dispensation
                    // URL configured.
                    _urlValidador = ClassSession.url_dispensa ?? "http://regrecetasoap.audibaires.com.ar/index.php";
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(System.Environment.NewLine + "-Dispensa"));
                    tercer_paso_XmlValida();
                }
                else
                {
                    // Paths are resolved before the error XML is written, because
                    // generar_xml_error needs pathRta and pathBkp.
                    definir_directorios(_idconvenio, _nombreArchivo);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1030) Codigo Incorrecto de Dispensa." + System.Environment.NewLine + "Codigo detectado: " + _idconvenio + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1030) Codigo Incorrecto de Dispensa.");
                    double time_detection = watch.ElapsedMilliseconds * 0.001;
                    ClassManejadorXml.borrar_xml(_fullpath);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
                }
            }
            catch (System.Exception)
            {
                // Any exception in the code parsing lands here with the same 1030 message as a
                // wrong prefix. _idconvenio may be null or hold a stale value at this point.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1030) Codigo Incorrecto de Dispensa." + System.Environment.NewLine + "Codigo detectado: " + _idconvenio + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1030) Codigo Incorrecto de Dispensa.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Rejects files whose provider code differs from the pharmacy logged into the session; a
        /// mismatch is also logged to the database with both codes.
        /// </summary>
        public void tercer_paso_XmlValida()
        {
            try
            {
                if (_codigoPami == ClassSession.cod_pami)
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Codigo Pami Correcto.");
                    cuarto_paso_XmlValida();
                }
                else
                {
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Dispensa no enviada, Codigo Incorrecto, Codigo pami (" + _codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + System.Environment.NewLine + "Codigo detectado: " + _codigoPami + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double time_detection = watch.ElapsedMilliseconds * 0.001;
                    ClassManejadorXml.borrar_xml(_fullpath);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
                }
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + e.ToString());
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Dispensa no enviada, Codigo Incorrecto, Codigo pami (" + _codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + System.Environment.NewLine + "Codigo detectado: " + _codigoPami + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Adds a Bandera=Cliente marker under Terminal, creating an empty Terminal under
        /// EncabezadoMensaje if the request has none; segundo_paso_rtaValida removes exactly these
        /// nodes from the response.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstring);
                // The declaration is removed because quinto_paso_XmlValida puts the body inside a
                // SOAP envelope that carries its own declaration.
                doc = quitar_declaracion(doc);
                // A plain text test, so a Terminal tag with attributes or a self-closing tag would
                // not match and a second Terminal would be created.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
                else
                {
                    doc = agregar_nodo("EncabezadoMensaje", "Terminal", "", doc);
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }

                //guardar cambios a xml
                StringWriter sw = new StringWriter();
                // Serializes the changed document to a string for the envelope step; doc.Save also
                // overwrites the input file on disk with the marked version.
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string xstr = sw.ToString();
                doc.Save(_fullpath);
                _xmlstring = xstr;
                quinto_paso_XmlValida();
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        public void quinto_paso_XmlValida()
        {
            try
            {
                // Builds the envelope text around the request: declaration, Envelope with soapenv,
                // xsd and xsi namespaces, Body, then a validar element holding the request body.
                string xmldec = "<?xml version=" + "\"" + "1.0" + "\"" + " encoding=" + "\"" + "UTF-8" + "\"" + "?>" + System.Environment.NewLine;
                string xmlenvol1 = "<soapenv:Envelope xmlns:soapenv=" + "\"" + "http://schemas.xmlsoap.org/soap/envelope/" + "\"" + System.Environment.NewLine +
                    "xmlns:xsd=" + "\"" + "http://www.w3.org/2001/XMLSchema" + "\"" + System.Environment.NewLine + "xmlns:xsi=" + "\"" + "http://www.w3.org/2001/XMLSchema-instance" + "\"" + ">" + System.Environment.NewLine;
                string xmlenvol2 = "<soapenv:Body>" + System.Environment.NewLine;

                string xmlenv1 = xmldec + xmlenvol1 + xmlenvol2 + "<validar>";
                string xmlenv2 = "</validar></soapenv:Body></soapenv:Envelope>";

                string _xmlstringAuxiliar = "";
                _xmlstringAuxiliar += xmlenv1;
                _xmlstringAuxiliar += _xmlstring;
                _xmlstringAuxiliar += xmlenv2;

                // From here on _xmlstring is the full envelope, so the backup and later error
                // files contain the wrapped request.
                _xmlstring = _xmlstringAuxiliar;

                sexto_paso_XmlValida();
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        public void sexto_paso_XmlValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Envio de Dispensa..");
                // The post's result is expected to start with "ErrorHttpPost" on transport failure
                // instead of throwing; primer_paso_rtaValida checks for that prefix.
                _xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();
                // The whole response chain runs inside this try, so any exception not handled by a
                // later step surfaces here as Error 1005.
                primer_paso_rtaValida();
                
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + e.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        public void primer_paso_rtaValida()
        {
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))  //-----error httpPost---------
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // Substring(13) cuts off the 13-character "ErrorHttpPost" prefix and shows only
                // the detail after it.
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
            else
            {
                // -------Envio correcto----------
                try
                {
                    _xmlstringRta = _xmlstringRtaOriginal;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Envio Correcto." + System.Environment.NewLine);
                    // The markup fix-up and SOAP removal must come first, or the node lookups
                    // below cannot find Financiador.
                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);

                    string path = "";
                    // int plus string concatenates, so a response code "123" becomes "555123",
                    // restoring the prefix stripped from the request.
                    string valor = 555 + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Financiador", "Codigo");
                    path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                    _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", _xmlstringRta, path, valor);
                    segundo_paso_rtaValida();
                }

                catch (System.Exception e)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + e.Message + System.Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double time_detection = watch.ElapsedMilliseconds * 0.001;
                    ClassManejadorXml.borrar_xml(_fullpath);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Restores the provider code in the response to the value read from the request, strips
        /// the marker nodes added in cuarto_paso_XmlValida, and saves the result to pathRta.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {
                // Paths are looked up in the string before it is parsed; a missing Prestador node
                // leaves nodo null, and the exception lands in the 1007 handler.
                string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Prestador", "Codigo"); //VA CAMBIANDO SEGUN FINANCIADOR
                string valor = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");
                string valor2 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Terminal", "Bandera");

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstringRta);
                XmlNode nodo = doc.SelectSingleNode(path); //VA CAMBIANDO SEGUN FINANCIADOR
                nodo.InnerText = _codigoPami;
                // Only when the marker came back: Bandera is always removed, and Terminal only if
                // that left it empty, so a Terminal that was in the original request survives.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {
                    XmlNode nodo2 = doc.SelectSingleNode(valor);
                    XmlNode nodo3 = doc.SelectSingleNode(valor2);
                    nodo3.ParentNode.RemoveChild(nodo3);
                    if (!nodo2.HasChildNodes) nodo2.ParentNode.RemoveChild(nodo2);
                }

                //guardar cambios a xml
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string xstr = sw.ToString();
                doc.Save(pathRta);
                _xmlstringRta = xstr;
                tercer_paso_rtaValida();
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + time_detection + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Reads CodAccion and CodRtaGeneral by text search. Only a general code of "0" together
        /// with the voucher action code triggers the PDF download. Every other outcome goes
        /// straight on to cuarto_paso_rtaValida.
        /// </summary>
        public void tercer_paso_rtaValida()
        {
            //ver si aprobo , si aprobo bajar el pdf
            int codAccionStartIndex = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int CodAccionEndIndex = _xmlstringRta.IndexOf("</CodAccion>");
            int CodAccionLength = CodAccionEndIndex - codAccionStartIndex;
            // With no CodAccion tag, IndexOf gives -1, so start becomes 10 and end becomes -1; the
            // length is negative and the result is "".
            string result = CodAccionLength < 0 ? "" : _xmlstringRta.Substring(codAccionStartIndex, CodAccionLength);
            try
            {
                int codRtaGeneralStartIndex = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int codRtaGeneralEndIndex = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int codRtaGeneralLength = codRtaGeneralEndIndex - codRtaGeneralStartIndex;
                // Unlike CodAccion, there is no guard here. A missing CodRtaGeneral gives a
                // negative length, Substring throws, and the run ends in the 1008 handler without
                // showing the response.
                string result2 = _xmlstringRta.Substring(codRtaGeneralStartIndex, codRtaGeneralLength);
                if (result2 == "0")  //vino bien
                {
                    //voucher pdf
                    if (result == "290120")  //290120 es el Codigo del voucher
                    {
                        string url = ClassManejadorXml.url(_xmlstringRta);
                        WebClient myWebClient = new WebClient();
                        // Sets a User-Agent header on the download request.
                        myWebClient.Headers.Add("User-Agent: Other");
                        myWebClient.DownloadFile(url, pathOpf);
                        // Printing is opt-in through the session flag "S"; any other value only
                        // saves the PDF.
                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);
                        }
                    }
                }
                cuarto_paso_rtaValida();
            }
            catch (System.Exception e)
            {
                ClassLogs.StgrabarError("Error al bajar pdf" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + System.Environment.NewLine);
                // This handler deletes the input file before writing the error output and does not
                // print the elapsed time.
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1008) Error al generar o descargar Voucher/Ticket.");
            }
        }

        public void cuarto_paso_rtaValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de Dispensa..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(System.Environment.NewLine + "Respuesta del servidor"));
                // Shows Descripcion and Mensaje under Rta, whatever the result code.
                string _mensajeResp = System.Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Descripcion") + System.Environment.NewLine + "-" + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Mensaje") + System.Environment.NewLine;
                cl_Observador.Frm_Main.Frm_Observador.escribir(_mensajeResp);
                string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "RtaAdicional", "Linea");
                int start2 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int end2 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int length2 = end2 - start2;
                string result = _xmlstringRta.Substring(start2, length2);
                // Detail lines are listed only for a non-zero general code and only when the
                // lookup found a RtaAdicional/Linea path; each matching node's text becomes one
                // "-" line.
                if (result != "0") // si es distinto de 0 mostar errores
                {
                    if (path != "")
                    {
                        string s = "";
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(_xmlstringRta);
                        XmlNodeList errores = doc.SelectNodes(path);
                        s = s + "Errores:" + System.Environment.NewLine;
                        foreach (XmlNode query in errores)
                        {
                            s = s + "-" + query.InnerText + System.Environment.NewLine;
                        }
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + s);
                    }
                }

                // The total time is measured before the backup is written, so it leaves out the
                // final file I/O.
                double time_detection = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento y envio: " + time_detection + " segundos." + System.Environment.NewLine);
                quinto_paso_rtaValida();
            }
            catch (System.Exception e)
            {
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
            }
        }

        public void quinto_paso_rtaValida()
        {
            try
            {
                // Overwrites pathBkp with the envelope-wrapped request, a separator line, then the
                // processed response; the input file is deleted only after this write succeeds.
                File.WriteAllText(pathBkp, _xmlstring + System.Environment.NewLine + "-------------RESPUESTA------------" + System.Environment.NewLine + _xmlstringRta);
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
            catch (System.Exception e)
            {
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        /// <summary>
        /// Chooses the output folders. When the session flag is "S" and the agreement check passes,
        /// each path sits under a per-agreement subfolder named by the matching value in
        /// ClassSession.convenios. Otherwise flat IDA, RTA, BKP and OPF folders under pathDirProg
        /// are used.
        /// </summary>
        private void definir_directorios(string _idconvenio, string nombre)  //por convenio autorizado
        {
            // If no key matches, none of the three paths is assigned, so they keep their earlier
            // values, null on a fresh instance.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {
                foreach (var item in ClassSession.convenios)
                {
                    // Example: key "123" with value V and nombre "receta" gives
                    // Valida\V\OPF\receta.pdf under the session path.
                    if (item.Key.ToString() == _idconvenio)
                        pathOpf = pathDirProg + @"\" + item.Value.ToString() + @"\OPF\" + nombre + ".pdf";
                }
                foreach (var item in ClassSession.convenios)
                {
                    if (item.Key.ToString() == _idconvenio)
                        pathRta = pathDirProg + @"\" + item.Value.ToString() + @"\RTA\" + nombre + ".xml";
                }
                foreach (var item in ClassSession.convenios)
                {
                    if (item.Key.ToString() == _idconvenio)
                        pathBkp = pathDirProg + @"\" + item.Value.ToString() + @"\BKP\" + nombre + "bkp.xml";
                }
            }
            else
            {
                // Example with nombre "receta": pathRta ends in Valida\RTA\receta.xml, pathBkp in
                // Valida\BKP\recetabkp.xml and pathOpf in Valida\OPF\receta.pdf.
                pathIda = string.Format(@"{0}\IDA", pathDirProg);
                pathRta = string.Format(@"{0}\RTA" + @"\{1}.xml", pathDirProg, nombre);
                pathBkp = string.Format(@"{0}\BKP" + @"\{1}bkp.xml", pathDirProg, nombre);
                pathOpf = string.Format(@"{0}\OPF" + @"\{1}.pdf", pathDirProg, nombre);
            }
        }
        /// <summary>
        /// Removes the XML declaration from the top-level children of the document, changing the
        /// passed document itself, and returns it.
        /// </summary>
        private XmlDocument quitar_declaracion(XmlDocument doc)
        {
            //remover la declaración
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
        /// Appends a new element named nodo with text valor under the first element named
        /// referencia anywhere in the document; if no such element exists, Item(0) is null and the
        /// append throws, which cuarto_paso_XmlValida reports as Error 1003.
        /// </summary>
        private XmlDocument agregar_nodo(string referencia, string nodo, string valor, XmlDocument doc)
        {
            XmlElement root = doc.CreateElement(nodo);
            root.InnerText = valor;
            XmlNode node = doc.SelectNodes("//" + referencia).Item(0);
            node.AppendChild(root);
            return doc;
        }
    }
}
