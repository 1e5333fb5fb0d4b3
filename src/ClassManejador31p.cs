/*
 * Runs one prescription XML file through a chain of checks, sends it as a SOAP request to the
 * validator URL of the agreement it names, and turns the reply into a response file, an optional
 * PDF and a backup. primer_paso_XmlValida is the entry point, and each step calls the next
 * directly, so the whole exchange runs as one nested call stack. A step that rejects the file or
 * fails usually writes an error response through generar_xml_error, reports the elapsed time and
 * simply does not call onward. The steps share their data through instance fields: the request
 * text in _xmlstring, which several steps rewrite, the raw and processed reply, and the output
 * paths that definir_directorios sets per file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Diagnostics;

namespace ClienteMiderio
{
    /// <summary>
    /// Steps hand data to each other only through the fields below, so each call to
    /// primer_paso_XmlValida on an instance overwrites what the previous file left in them.
    /// </summary>
    class ClassManejador31p
    {
        /// <summary>
        /// Base folder for the RTA, BKP, OPF and IDA paths, built once from ClassSession.path when
        /// the instance is created.
        /// </summary>
        private string pathDirProg = ClassSession.path + @"\MIDERIO\Valida";
        private string pathDirProg2 = ClassSession.path + @"\MIDERIO\Itc";
        private string pathIda;
        /// <summary>
        /// Output paths for the current file, set by definir_directorios; error responses are
        /// written to pathRta and pathBkp, and pathOpf receives any downloaded PDF.
        /// </summary>
        private string pathRta;
        private string pathBkp;
        private string pathOpf;
        private string _fullpath;
        private string _nombreArchivo;
        private string _urlValidador;
        private string _idconvenio;
        private string _codigoPami;
        /// <summary>
        /// Request text: first the raw file, then with the Prestador code replaced, then with the
        /// client marker, and finally wrapped in the SOAP envelope that is posted and backed up.
        /// </summary>
        private string _xmlstring;
        /// <summary>
        /// Reply after cleanup, node restoring and marker removal; _xmlstringRtaOriginal keeps the
        /// text exactly as HttpPost returned it.
        /// </summary>
        private string _xmlstringRta;
        private string _xmlstringRtaOriginal;
        /// <summary>
        /// Stays empty unless an entry in ClassSession.conveniosAut matches the Financiador code,
        /// which is how the lookup signals "agreement not detected".
        /// </summary>
        private string _nombreConvenio = "";
        /// <summary>
        /// When true, the Financiador code in the reply is overwritten with conv_con_letra before
        /// the reply is processed further.
        /// </summary>
        bool viene_con_letra = false;
        string conv_con_letra = "";
        ClassObservador cl_Observador;
        /// <summary>
        /// Static, so all instances share one stopwatch; it restarts at the start of each file, and
        /// every duration message reads it.
        /// </summary>
        private static Stopwatch watch;

        public ClassManejador31p(ClassObservador ob)
        {
            cl_Observador = ob;
        }

        #region Validación XML

        /// <summary>
        /// The name is assumed to end in a four-character extension: "receta.xml" gives "receta",
        /// which becomes the base of every output file name. A name shorter than four characters,
        /// or a read failure, throws here outside any handler, so the caller gets the exception.
        /// </summary>
        public void primer_paso_XmlValida(string name, string fullpath)
        {
            // The stopwatch starts before the file is read, so the reported duration includes
            // reading, checking and sending.
            watch = System.Diagnostics.Stopwatch.StartNew();
            _fullpath = fullpath;
            _xmlstring = File.ReadAllText(_fullpath);
            _nombreArchivo = name.Substring(0, name.Length-4);

            segundo_paso_XmlValida();
        }

        /// <summary>
        /// Reads the pharmacy and agreement codes from the request, finds the agreement in the
        /// session tables, chooses the validator URL and rewrites the Prestador code before the
        /// pharmacy check.
        /// </summary>
        public void segundo_paso_XmlValida()
        {
            try
            {               
                // Kept as read from the file; this is the value compared with the session code
                // later and put back into the reply.
                _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                // The round trip through int drops leading zeros, so a Financiador code of "0012"
                // becomes "12" and can match the agreement keys, which are compared as plain
                // numbers in text form.
                _idconvenio = (Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Financiador", "Codigo"))).ToString();
                // Paths are set before the lookup so that the error branches below already have
                // somewhere to write their responses.
                definir_directorios(_idconvenio, _nombreArchivo);
                // Each entry is a list in which index 2 is matched against the agreement id, 4 is
                // its name, 3 the normal URL, 5 the test URL and 1 the code written into the
                // request. Every matching entry is applied, so with duplicates the last one
                // decides the name and the URL.
                foreach (KeyValuePair<int, List<string>> entry in ClassSession.conveniosAut)
                {
                    if (entry.Value[2].ToString() == _idconvenio)
                    {
                        _nombreConvenio = entry.Value[4].ToString();
                        if (ClassSession.esTest)
                        {
                            cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Modo Test" + System.Environment.NewLine);
                            _urlValidador = entry.Value[5].ToString();                            
                            // An empty test URL writes an error response here and ends the flow.
                            if (_urlValidador == "")
                            {
                                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Convenio sin test por el momento . Nro Convenio: " + _idconvenio);
                                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1014) Convenio sin test" + System.Environment.NewLine);                                
                                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", " - (Error:1014) Convenio sin test");
                                // Milliseconds times 0.001 gives seconds, so 1530 ms is reported
                                // as 1.53.
                                double elap = watch.ElapsedMilliseconds * 0.001;
                                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);                                                           
                                return;
                            }
                        }
                        else
                        {                                                        
                            _urlValidador = entry.Value[3].ToString();
                        }
                        // The Prestador code sent to the validator is the agreement's code from
                        // index 1, not the pharmacy code; _codigoPami still holds the original for
                        // the check and for restoring the reply.
                        string codigoGeografico = entry.Value[1].ToString();
                        string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                        _xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, path, codigoGeografico);
                    }
                }
                if (_nombreConvenio == "")
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio));
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Detectado.Nro Convenio: " + _idconvenio);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "(Error:1012) Convenio no Detectado" + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1012) Convenio no Detectado");
                    double elap = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : " + _nombreConvenio));
                    // Being listed in conveniosAut only names the agreement; comprobar_convenio
                    // makes the separate authorisation decision, and a known but unauthorised
                    // agreement is answered with 1001.
                    if (ClassManejadorXml.comprobar_convenio(_idconvenio))
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Convenio Autorizado");
                        tercer_paso_XmlValida();
                    }
                    else
                    {
                        ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Autorizado.Nro Convenio: " + _idconvenio);
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + System.Environment.NewLine);
                        ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1001) Convenio no Autorizado");
                        double elap = watch.ElapsedMilliseconds * 0.001;
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
                    }
                }

            }
            catch (Exception e)
            {
                // A failure in this step, such as a non-numeric Financiador code, answers 1003.
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + e.ToString());
                // Paths are set again because the exception may have come before the first call to
                // definir_directorios; if the Financiador code failed to parse, _idconvenio still
                // holds what an earlier run left.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Plain string comparison with the session's pharmacy code, so "012" and "12" count as
        /// different and produce error 1002.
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
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Codigo Incorrecto, Codigo pami (" + _codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + System.Environment.NewLine + "Codigo detectado: " + _codigoPami + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double elap = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // Only logs; no error response file is written for a failure caught here.
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + e.ToString());
            }

        }

        /// <summary>
        /// Adds the client marker to the request and saves the changed document back over the
        /// source file before sending. An exception thrown inside a later step's own handler
        /// surfaces in an earlier step's handler, so the code logged there can belong to the
        /// earlier step.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(_xmlstring);
                // The declaration has to go because the text is later placed inside the SOAP body,
                // and a declaration there would make the request badly formed XML.
                xmlDoc = quitar_declaracion(xmlDoc);
                // Only the exact text <Terminal> counts. An empty <Terminal/> fails this test, so
                // a second Terminal is appended, and Bandera then goes to the first Terminal in
                // document order.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    xmlDoc = agregar_nodo("Terminal", "Bandera", "Cliente", xmlDoc);
                }
                else
                {
                    xmlDoc = agregar_nodo("EncabezadoMensaje", "Terminal", "", xmlDoc);
                    xmlDoc = agregar_nodo("Terminal", "Bandera", "Cliente", xmlDoc);
                }

                // Written into a string rather than taken from OuterXml; the result carries no
                // declaration, since it was removed.
                System.IO.StringWriter swriter = new System.IO.StringWriter();
                XmlTextWriter xwriter = new System.Xml.XmlTextWriter(swriter);
                xmlDoc.WriteTo(xwriter);

                String str = swriter.ToString();

                // The source file itself is rewritten with the marker; it is only deleted after a
                // successful backup at the very end of the chain.
                xmlDoc.Save(_fullpath);


                _xmlstring = str;
                quinto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }

        }

        /// <summary>
        /// Builds the SOAP 1.1 envelope around the request as plain text: declaration, Envelope,
        /// Body, then a validar element holding the request unchanged, so the request must no
        /// longer start with its own declaration.
        /// </summary>
        public void quinto_paso_XmlValida()
        {
            try
            {
                string envoltura = "<?xml version=" + "\"" + "1.0" + "\"" + " encoding=" + "\"" + "UTF-8" + "\"" + "?>" + System.Environment.NewLine;
                string soapenv = "<soapenv:Envelope xmlns:soapenv=" + "\"" + "http://schemas.xmlsoap.org/soap/envelope/" + "\""  + System.Environment.NewLine + "xmlns:xsd=" + "\"" + "http://www.w3.org/2001/XMLSchema" + "\"" + System.Environment.NewLine + "xmlns:xsi=" + "\"" + "http://www.w3.org/2001/XMLSchema-instance" + "\"" + ">" + System.Environment.NewLine;
                string body = "<soapenv:Body>" + System.Environment.NewLine;               
                string arranque =  envoltura + soapenv + body  + "<validar>";
                string finalizacion = "</validar></soapenv:Body></soapenv:Envelope>";

                string xmlSolicitud = "";
                xmlSolicitud += arranque;
                xmlSolicitud += _xmlstring;
                xmlSolicitud += finalizacion;
                _xmlstring = xmlSolicitud;

                sexto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }

        }

        /// <summary>
        /// Transport problems are expected to come back as text beginning with ErrorHttpPost rather
        /// than as an exception; the next step checks for that.
        /// </summary>
        public void sexto_paso_XmlValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Envio de validación..");
                _xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();
             
                primer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + e.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine +"-(Error:1005) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Splits a transport failure (1006) from a real reply, cleans the reply and passes it on.
        /// This check is outside the try, so an exception here is caught by sexto_paso_XmlValida
        /// and answered as 1005.
        /// </summary>
        public void primer_paso_rtaValida()
        {
            // The marker is 13 characters long; a shorter response is not taken for it.
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // The text after the marker is shown so the user sees the underlying HTTP error.
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }
            else
            {
                try
                {
                    _xmlstringRta = _xmlstringRtaOriginal;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Envio Correcto." + System.Environment.NewLine);
                    // Both cleanup helpers run in this order before anything parses the reply as
                    // XML; a failure in either is answered as 1011.
                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);
                    if (viene_con_letra)
                    {
                        string path = "";
                        path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                        _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", _xmlstringRta, path, conv_con_letra);
                    }
                 
                    segundo_paso_rtaValida();
                }
                catch (Exception e)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + e.Message + System.Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double elap = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
                }
            
            }
        }

        /// <summary>
        /// Restores the pharmacy code in the reply's Prestador node, which came back carrying the
        /// agreement code that was sent, removes the client marker and saves the reply as the
        /// response file.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {
                // All three paths are looked up on the text before any change, so they still point
                // at nodes that exist when selected below.
                String path1 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Prestador", "Codigo");
                String path2 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");
                String path3 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Terminal", "Bandera");

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(_xmlstringRta);
                // If the reply has no Prestador Codigo node, selection returns null, the
                // assignment throws, and the file is answered as 1007.
                XmlNode nodoPath1 = doc.SelectSingleNode(path1);
                nodoPath1.InnerText = _codigoPami;

                String str;

                // The client marker is removed only when the server echoed it, and the Terminal
                // element with it when the marker was all it held. Otherwise the response is kept
                // as received.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {
                    XmlNode nodoPath2 = doc.SelectSingleNode(path2);
                    XmlNode nodoPath3 = doc.SelectSingleNode(path3);
                    nodoPath3.ParentNode.RemoveChild(nodoPath3);
                    if (!nodoPath2.HasChildNodes) nodoPath2.ParentNode.RemoveChild(nodoPath2);
                }
                System.IO.StringWriter swriter = new System.IO.StringWriter();
                XmlTextWriter xwriter = new System.Xml.XmlTextWriter(swriter);
                doc.WriteTo(xwriter);
                str = swriter.ToString();

                // The response file at pathRta is written here; later steps only read
                // _xmlstringRta.
                doc.Save(pathRta);

                _xmlstringRta = str;
                tercer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + elap + " segundos." + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Reads the action and general result codes by plain text search and downloads the voucher
        /// PDF when the reply asks for it. An exception in the unguarded parsing lands in
        /// segundo_paso_rtaValida's handler and becomes 1007.
        /// </summary>
        public void tercer_paso_rtaValida()
        {
            // This parsing is outside the try. A response without CodAccion gives a negative
            // length and an empty action code.
            int startIndex = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            // Example: for <CodAccion>290020</CodAccion>, startIndex points just past the opening
            // tag and the length is 6, giving "290020"; without the tag, startIndex is 10, j is -1
            // and the length is -11.
            int j = _xmlstringRta.IndexOf("</CodAccion>");
            int longitud = j - startIndex;
            String _codaccion = longitud < 0 ? "" : _xmlstringRta.Substring(startIndex, longitud);

            try
            {
                int startIndex1 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int i1 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int longitud1 = i1 - startIndex1;
                // A reply without CodRtaGeneral gives a negative length here, Substring throws,
                // and the flow goes through the 1008 handler into cuarto_paso_rtaValida, which
                // parses the same tag again and fails with 1009.
                string _CodRtaGeneral = _xmlstringRta.Substring(startIndex1, longitud1);

                if (_CodRtaGeneral == "0")
                {
                    // A download happens only for general result "0" together with action code
                    // 290020; the URL comes from the reply itself.
                    if (_codaccion == "290020")
                    {
                        String url = ClassManejadorXml.url(_xmlstringRta);
                        WebClient webcli = new WebClient();
                        webcli.Headers.Add("User-Agent: Other");
                        // DownloadFile overwrites pathOpf; a missing folder or an unreachable URL
                        // throws and is reported as 1008.
                        webcli.DownloadFile(url, pathOpf);
                        // Printing happens only when the session setting is exactly "S".
                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);
                        }
                    }
                }
                cuarto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al bajar pdf" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + System.Environment.NewLine);
                // A failed download or print still leads on to showing and backing up the
                // response, which deletes the source file so it is not sent again.
                cuarto_paso_rtaValida();
            }
        }

        /// <summary>
        /// Shows the reply's description and message and, for a general result other than "0",
        /// lists the text of every node matching the RtaAdicional Linea path. It then reports the
        /// time and starts the backup.
        /// </summary>
        public void cuarto_paso_rtaValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de validación..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine +"Respuesta del servidor")); 
                string movimiento = System.Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Descripcion") + System.Environment.NewLine + "-" + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Mensaje") + System.Environment.NewLine;
                cl_Observador.Frm_Main.Frm_Observador.escribir(movimiento);
               
                // An empty path is taken to mean that the reply has no additional lines, and the
                // error list is skipped.
                String etiqueta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "RtaAdicional", "Linea");

                int startIndex = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int i = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int longitud = i - startIndex;
                String _CodRtaGeneral = _xmlstringRta.Substring(startIndex, longitud);

                if (_CodRtaGeneral != "0")
                {

                    if (etiqueta != "")
                    {
                        string errores = "";
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(_xmlstringRta);
                        // SelectNodes returns every node matching the path, so each additional
                        // line is listed once under "Errores:".
                        XmlNodeList nodos = doc.SelectNodes(etiqueta);
                        errores += "Errores:" + System.Environment.NewLine;
                        foreach (XmlNode nodo in nodos)
                        {
                            errores += "-" + nodo.InnerText + System.Environment.NewLine;
                        }
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + errores);
                    }

                }
                double elap = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + elap + " segundos." + System.Environment.NewLine);
                // Backup and deletion of the source file happen only if displaying succeeded;
                // after a 1009 the source file stays in place.
                quinto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
            }

        }

        /// <summary>
        /// Writes the backup as the SOAP-wrapped request, a separator line and the processed reply,
        /// then deletes the source file.
        /// </summary>
        public void quinto_paso_rtaValida()
        {
            try
            {
                // If writing fails, the exception comes before the deletion, so the source file
                // survives and the failure is answered as 1010.
                File.WriteAllText(@pathBkp, _xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + _xmlstringRta);
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + e.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        /// <summary>
        /// With adesfa "S", files of an authorised agreement go under a subfolder named after it
        /// in ClassSession.convenios. Otherwise, and for an agreement without a folder of its own,
        /// flat RTA, BKP and OPF folders under pathDirProg are used.
        /// </summary>
        private void definir_directorios(string _idconvenio, string nombre)
        {
            // Example: with adesfa "S" and agreement 12 mapped to "Conv12", pathRta becomes
            // pathDirProg\Conv12\RTA\receta.xml and pathBkp ...\BKP\recetabkp.xml. In this branch,
            // if no key in ClassSession.convenios matches, nothing is assigned and the paths keep
            // their earlier values; pathIda is set only in the flat branch.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {
                foreach (KeyValuePair<int, string> con in ClassSession.convenios)
                {
                    if (con.Key.ToString() == _idconvenio)
                    {
                        pathOpf = pathDirProg + @"\" + con.Value.ToString() + @"\OPF\" + nombre + ".pdf";
                    }
                }
                foreach (KeyValuePair<int, string> con in ClassSession.convenios)
                {
                    if (con.Key.ToString() == _idconvenio)
                    {
                        pathRta = pathDirProg + @"\" + con.Value.ToString() + @"\RTA\" + nombre + ".xml";
                    }
                }
                foreach (KeyValuePair<int, string> con in ClassSession.convenios)
                {
                    if (con.Key.ToString() == _idconvenio)
                    {
                        pathBkp = pathDirProg + @"\" + con.Value.ToString() + @"\BKP\" + nombre + "bkp" + ".xml";
                    }
                }
            }
            else
            {
                pathIda = String.Format(@"{0}\IDA", pathDirProg);
                pathRta = String.Format(@"{0}\RTA\{1}.xml", pathDirProg, nombre);
                // "bkp" is added straight onto the name with no separator, so "receta" gives
                // recetabkp.xml.
                pathBkp = String.Format(@"{0}\BKP\{1}bkp.xml", pathDirProg, nombre);
                 pathOpf = String.Format(@"{0}\OPF\{1}.pdf", pathDirProg, nombre);
            }
        }

        /// <summary>
        /// Changes the document in place and returns the same instance; only top-level children are
        /// checked, which is the only place a declaration can occur.
        /// </summary>
        private XmlDocument quitar_declaracion (XmlDocument doc)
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
        /// Appends a new element with text valor as the last child of the first element named
        /// referencia anywhere in the document; for example, Terminal, Bandera and Cliente give
        /// &lt;Terminal&gt;…&lt;Bandera&gt;Cliente&lt;/Bandera&gt;&lt;/Terminal&gt;. If no such
        /// element exists, Item(0) is null, AppendChild throws, and cuarto_paso_XmlValida answers
        /// with 1003.
        /// </summary>
        private XmlDocument agregar_nodo (string referencia, string nodo, string valor, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(nodo);
            element.InnerText = valor;
            XmlNode nodoReferencia = doc.SelectNodes("//" + referencia).Item(0);
            nodoReferencia.AppendChild(element);
            return doc;
        }

        #endregion
       
    }
}
