/*
 * Takes one XML validation request read from disk and checks its agreement and pharmacy code
 * against the session. It then marks the request, wraps it in a SOAP envelope and posts it to the
 * agreement's validator URL, and writes back the reply with the sender's values restored. The
 * public step methods form a chain: primer_paso_XmlValida starts the timer and loads the file, and
 * each step calls the next on success, so a later step relies on fields set by the earlier ones.
 * The request text lives in _xmlstring and several steps rewrite it in place. The reply moves from
 * _xmlstringRtaOriginal into _xmlstringRta. Output paths come from definir_directorios and are
 * needed before any error reply can be written.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Security.Authentication;
using System.Diagnostics;

namespace ClienteMiderio
{
    /// <summary>
    /// Drives one validation file through a chain of steps, each calling the next on success. Every
    /// failure branch writes an error reply and backup through generar_xml_error, and most also
    /// delete the input file, so a file is not picked up again.
    /// </summary>
    class ClassManejador20APami
    {
        #region

        //Vars
        private static Stopwatch watch;
        /// <summary>
        /// Output window used by the steps for progress, results, timings and error messages,
        /// reached through Frm_Main.Frm_Observador.escribir.
        /// </summary>
        private ClassObservador cl_Observador;
        private string pathIda;
        private string pathRta;
        private string pathBkp;
        /// <summary>
        /// Target of the PDF downloaded in tercer_paso_rtaValida; set by definir_directorios
        /// together with pathRta and pathBkp.
        /// </summary>
        private string pathOpf;
        /// <summary>
        /// Base folder under which the RTA, BKP and OPF subfolders sit, either directly or inside a
        /// per-agreement folder; built from ClassSession.path when the instance is created.
        /// </summary>
        private string pathDirProg = (ClassSession.path + "\\MIDERIO\\Valida");
        private string pathDirProg2 = (ClassSession.path + @"\MIDERIO\Itc");
        /// <summary>
        /// Stays empty unless an authorised agreement matches _idconvenio, and
        /// segundo_paso_XmlValida raises error 1012 on that empty value.
        /// </summary>
        private string _nombreConvenio = "";
        private string _fullpath;
        private string _nombreArchivo;
        private string _urlValidador;
        private string _idconvenio;
        /// <summary>
        /// Prestador Codigo as the sender wrote it, read before the request gets the agreement's
        /// code; it is compared with the session code and later written back into the reply.
        /// </summary>
        private string _codigoPami;
        /// <summary>
        /// Request text: rewritten by the letter conversion, the code swap, the Bandera marker and
        /// the SOAP wrapping, and finally stored in the backup.
        /// </summary>
        private string _xmlstring;
        private string _xmlstringRta;
        /// <summary>
        /// Raw text returned by ClassHTTPpost.HttpPost, kept apart so its ErrorHttpPost prefix can
        /// be checked before any cleanup.
        /// </summary>
        private string _xmlstringRtaOriginal;
        /// <summary>
        /// Set by conv_con_letras when Validador Nombre is not an integer; primer_paso_rtaValida
        /// then puts the letter name from conv_con_letra back into the reply.
        /// </summary>
        private bool viene_con_letra = false;
        private string conv_con_letra = "";

        #endregion
        //CONSTRUCTORES
        #region


        public ClassManejador20APami(ClassObservador ob)
        {
            
            // Only the observer is stored here; paths and file contents are set for each file by
            // primer_paso_XmlValida.
            cl_Observador = ob;
        }


        #endregion
        //PASOS VALIDA VALIDADOR
        #region
        public void primer_paso_XmlValida(string name, string fullpath)
        {
            // The watch is static, so all instances share it; each timing message reports the
            // seconds since the latest primer_paso_XmlValida call.
            watch = Stopwatch.StartNew();
            this._fullpath = fullpath;
            this._xmlstring = File.ReadAllText(_fullpath);
            // Drops the last four characters, the extension: a name of 12345.xml gives 12345,
            // which then names the RTA, BKP and OPF files. A name shorter than four characters
            // makes Substring throw, and no catch in this method handles it.
            this._nombreArchivo = name.Substring(0, name.Length - 4);
            segundo_paso_XmlValida();

        }
        public void segundo_paso_XmlValida()
        {
            try
            {
                //comprobar si vine con la letra en convenios, convertirlo a numero i guardar la letra.
                conv_con_letras();

                // Read before the Prestador code is swapped below, so _codigoPami keeps the
                // sender's value.
                this._codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                // conv_con_letras has already turned a known letter name into its number, so this
                // parse succeeds; going through Int32 also means a name of 007 is compared as 7.
                // Text that is still not numeric throws here and ends in the error 1003 handler.
                this._idconvenio = (Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Validador", "Nombre"))).ToString();

                // Seteo paths de .Xml para Ida, Rta y bkp.
                definir_directorios(_idconvenio, _nombreArchivo);

                //Comprobar si esta autorizado el convenio en tipo pami y obtener nombredconvenio, la url y página correspondientes.
                foreach (KeyValuePair<int, List<string>> conv in ClassSession.conveniosAut)
                {
                    // Each authorised agreement is a list read by position: 1 is the Prestador
                    // code to send, 2 the id, 3 the URL, 4 the name and 5 the test URL. The loop
                    // does not stop at a match, so a later entry with the same id overwrites the
                    // values taken from an earlier one.
                    if (conv.Value[2].ToString() == _idconvenio)
                    {
                        _nombreConvenio = conv.Value[4].ToString();
                        _urlValidador = conv.Value[3].ToString();
                        if (ClassSession.esTest)
                        {
                            cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Modo Test"+ System.Environment.NewLine);
                            // In test mode the URL from index 3 is replaced by the test URL at
                            // index 5.
                            _urlValidador = conv.Value[5].ToString();
                            // An empty test URL writes error 1014, deletes the input and ends the
                            // flow here.
                            if (_urlValidador == "")
                            {
                                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1014) Convenio sin test" + System.Environment.NewLine);
                                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", " - (Error:1014) Convenio sin test");
                                // ElapsedMilliseconds times 0.001 gives seconds; for example 1530
                                // ms is shown as 1.53 seconds.
                                double l = watch.ElapsedMilliseconds * 0.001;
                                ClassManejadorXml.borrar_xml(_fullpath);
                                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);
                                return;

                            }
                        }
                        // The validator receives the agreement's own code from index 1 in place of
                        // the sender's Prestador code; segundo_paso_rtaValida puts the sender's
                        // value back into the reply.
                        string codigo = conv.Value[1].ToString();
                        string ruta;

                        ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                        
                        this._xmlstring = ClassManejadorXml.cambiar_un_nodo("", this._xmlstring, ruta, codigo);
                    }
                }

                // Reached both when no entry matched and when the matching entry has an empty
                // name.
                if (_nombreConvenio == "")
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(System.Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio));
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "(Error:1012) Convenio no Detectado" + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1012) Convenio no Detectado");
                    ClassManejadorXml.borrar_xml(_fullpath);
                    double j = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + j + " segundos." + System.Environment.NewLine);

                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(System.Environment.NewLine + "-Convenio : " +_nombreConvenio));
                    // A second check through ClassManejadorXml.comprobar_convenio; only when it
                    // passes does the flow go on to the code comparison.
                    if (ClassManejadorXml.comprobar_convenio(_idconvenio))
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Convenio Autorizado");
                        tercer_paso_XmlValida();
                    }
                    else
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + System.Environment.NewLine);
                        ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1001) Convenio no Autorizado");
                        double i = watch.ElapsedMilliseconds * 0.001;
                        ClassManejadorXml.borrar_xml(_fullpath);
                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + i + " segundos." + System.Environment.NewLine);

                    }
                }
            }


            catch (Exception a)
            {
                // Any exception from the steps above, such as an unknown letter code, answers
                // error 1003 and deletes the input, as the other failure branches do.
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + a.ToString());
                // Paths are rebuilt here because the exception can come from conv_con_letras or
                // the Int32 parse, which both run before the first definir_directorios call.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);
            }

        }
        public void tercer_paso_XmlValida()
        {
            // The request goes on only when the Prestador code read from the file equals
            // ClassSession.cod_pami as an exact, case-sensitive string.
            try
            {

                //Codigo pami Comparar
                if (this._codigoPami == ClassSession.cod_pami)
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Codigo Pami Correcto.");
                    cuarto_paso_XmlValida();
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + System.Environment.NewLine + "Codigo detectado: " + _codigoPami + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double l = watch.ElapsedMilliseconds * 0.001;
                    ClassManejadorXml.borrar_xml(_fullpath);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

                }
            }

            catch (Exception a)
            {
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + a.ToString());

            }
        }
        public void cuarto_paso_XmlValida()
        {
            try
            {

                var xmldoc = new XmlDocument();
                // With a null XmlResolver, LoadXml does not fetch external resources such as DTDs
                // while parsing.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(_xmlstring);

                // The declaration has to go because quinto_paso_XmlValida puts this text inside
                // the validar element, where a second XML declaration would not parse.
                xmldoc = quitar_declaracion(xmldoc);
                
                // A Bandera child with the text Cliente is added under Terminal. When the request
                // has no Terminal, an empty one is first appended under EncabezadoMensaje. A
                // missing EncabezadoMensaje makes agregar_nodo throw, which ends in error 1003.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    xmldoc = agregar_nodo("Terminal", "Bandera", "Cliente", xmldoc);
                }
                else
                {
                    xmldoc = agregar_nodo("EncabezadoMensaje", "Terminal", "", xmldoc);
                    xmldoc = agregar_nodo("Terminal", "Bandera", "Cliente", xmldoc);
                }


                // The serialized document becomes the new request text. It is also saved over the
                // input file at _fullpath, which is deleted once the flow ends.
                var sw = new StringWriter();
                var xw = new XmlTextWriter(sw);
                xmldoc.WriteTo(xw);
                String cambiado = sw.ToString();
                xmldoc.Save(_fullpath);
                _xmlstring = cambiado;

                quinto_paso_XmlValida();
            }
            catch (Exception a)
            {
               
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + a.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

            }

        }
        public void quinto_paso_XmlValida()
        {
            try
            {
                // Builds the SOAP 1.1 envelope by plain string concatenation. The request goes in
                // verbatim between validar tags, so it must carry no declaration of its own.
                var versionline = @"<?xml version="+"\""+"1.0"+"\""+" encoding="+"\""+"UTF-8"+"\""+"?>"+ System.Environment.NewLine;
                var soapenv = @"<soapenv:Envelope xmlns:soapenv=" + "\"" + "http://schemas.xmlsoap.org/soap/envelope/" + "\"" + System.Environment.NewLine + "xmlns:xsd=" + "\"" + "http://www.w3.org/2001/XMLSchema" + "\"" + System.Environment.NewLine + "xmlns:xsi=" + "\"" + "http://www.w3.org/2001/XMLSchema-instance" + "\"" + ">" + System.Environment.NewLine;
                var soapbody = "<soapenv:Body>" + System.Environment.NewLine;
                var opentag = versionline + soapenv + soapbody + "<validar>";

                var closetag = "</validar>" + "</soapenv:Body>" + "</soapenv:Envelope>";
                string final = "";
                final += opentag;
                final += _xmlstring;
                final += closetag;
                _xmlstring = final;
               

                sexto_paso_XmlValida();
                
            }
            catch (Exception a)
            {
                
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + a.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

            }
        }
        public void sexto_paso_XmlValida()
        {
           
            try
            {
                // primer_paso_rtaValida treats returned text that starts with ErrorHttpPost as an
                // HTTP failure. Exceptions thrown by the post or by any later step that lets them
                // escape end here as error 1005.
                this._xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();
                primer_paso_rtaValida();
            }
            catch (Exception a)
            {
                
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + a.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Respuesta automatica del Cliente de Validación " + System.Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

            }
        }
        public void primer_paso_rtaValida()
        {
            // An ordinal, case-sensitive prefix check on the raw reply, made before any cleanup.
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost", StringComparison.Ordinal))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // Substring(13) skips exactly the 13 characters of ErrorHttpPost, so only the
                // detail after the prefix is shown.
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);
            }
            else
            {
                try
                {

                    _xmlstringRta = _xmlstringRtaOriginal;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-Envio Correcto." + System.Environment.NewLine);
                    // The reply is cleaned in this order, angle-bracket fix and then SOAP removal,
                    // before any node is looked up in it.
                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);
                    // When the request arrived with a letter name, the reply's Validador Nombre is
                    // set back to that letter, so the reply shows the name the sender used.
                    if (viene_con_letra)
                    {
                        string ruta;
                        ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Validador", "Nombre");
                        this._xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", this._xmlstringRta, ruta, conv_con_letra);
                    }
                    segundo_paso_rtaValida();
                }
                catch (Exception a)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + a.Message + System.Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double l = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

                }

            }
        }
        public void segundo_paso_rtaValida()
        {

            try
            {
                // Node paths are looked up on the reply text first, and the XPath strings they
                // return are then used with SelectSingleNode on the parsed document.
                var ruta_cod_pami = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "Prestador", "Codigo");
                var ruta_terminal = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "EncabezadoMensaje", "Terminal");
                var ruta_bandera = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "Terminal", "Bandera");

                var xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(_xmlstringRta);
                //reemplazar codigo pami por el real
                XmlNode node = xmldoc.SelectSingleNode(ruta_cod_pami);
                // Puts back the sender's code that segundo_paso_XmlValida replaced. A reply
                // without Prestador Codigo leaves node null, so this throws and ends in error
                // 1007.
                node.InnerText = this._codigoPami;

                // Removes the Cliente marker added when sending, and the Terminal element with it
                // when the marker was all it held, but only when the reply still carries it.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {
                    XmlNode node1 = xmldoc.SelectSingleNode(ruta_terminal);
                    XmlNode node2 = xmldoc.SelectSingleNode(ruta_bandera);
                    node2.ParentNode.RemoveChild(node2);
                    if (!node1.HasChildNodes) node1.ParentNode.RemoveChild(node1);
                }

                var sw = new StringWriter();
                var xw = new XmlTextWriter(sw);
                xmldoc.WriteTo(xw);
                String rta = sw.ToString();
                // The cleaned reply is saved to pathRta before the voucher step, so the reply file
                // exists even if a later step fails.
                xmldoc.Save(pathRta);
                _xmlstringRta = rta;
                tercer_paso_rtaValida();
            }
            catch (Exception a)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + a.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                double l = watch.ElapsedMilliseconds * 0.001;
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

            }
        }
        public void tercer_paso_rtaValida()
        {
            // CodAccion is read by plain string search, outside the try. If the tag is missing,
            // IndexOf gives -1, the length is negative and the action is empty.
            int inicio = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int final = _xmlstringRta.IndexOf("</CodAccion>");
            // For <CodAccion>290020</CodAccion>, inicio points just past the 11-character opening
            // tag, and largo is 6, the length of the code.
            int largo = final - inicio;
            string codAccion = largo < 0 ? "" : _xmlstringRta.Substring(inicio, largo);

             
            try
            {
                int inicioV = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int finalV = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int largoV = finalV - inicioV;
                // Unlike CodAccion, a missing CodRtaGeneral gives a negative length here, and
                // Substring throws; this is logged as error 1008.
                string codRtaGeneral = _xmlstringRta.Substring(inicioV, largoV);
                // A file is downloaded only when the general code is 0 and the action is 290020.
                // Its URL comes from the reply and it is saved to pathOpf, then printed when
                // ClassSession.imprimir is S.
                if (codRtaGeneral == "0")
                {
                    if (codAccion == "290020")
                    {
                        string url = ClassManejadorXml.url(_xmlstringRta);
                        System.Net.WebClient wc = new System.Net.WebClient();
                        wc.Headers.Add("User-Agent: Other");
                        wc.DownloadFile(url, pathOpf);
                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);
                        }
                    }
                }
                cuarto_paso_rtaValida();
            }

            catch (Exception a)
            {
                ClassLogs.StgrabarError("(Error:1008) Error al generar o descargar Voucher/Ticket. " + a.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + System.Environment.NewLine);
                // A voucher failure does not stop the flow: the reply is still shown and the
                // backup is still written.
                cuarto_paso_rtaValida();
                double l = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento: " + l + " segundos." + System.Environment.NewLine);

            }
        }
        public void cuarto_paso_rtaValida()
        {

            try
            {
                cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(System.Environment.NewLine + "Respuesta del servidor"));
                string rta_final = System.Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Descripcion") + System.Environment.NewLine + "-" + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Mensaje") + System.Environment.NewLine;
                cl_Observador.Frm_Main.Frm_Observador.escribir(rta_final);
                // An empty path means the reply has no RtaAdicional Linea, and the error list
                // below is skipped.
                string rutaerror = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "RtaAdicional", "Linea");

                int inicio = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int final = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int largo = final - inicio;
                string rta = _xmlstringRta.Substring(inicio, largo);
                // The additional lines are listed only when the general code is not 0. For
                // example, a code of 5 with two Linea nodes prints Errores: and then two lines,
                // each starting with a dash.
                if (rta != "0")
                {

                    if (rutaerror != "")
                    {
                        string erroress = "";
                        var xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.LoadXml(this._xmlstringRta);
                        // SelectNodes returns every matching Linea, in document order.
                        XmlNodeList respuestaadicionales = xmldoc.SelectNodes(rutaerror);
                       
                        erroress = erroress + "Errores:" + System.Environment.NewLine;

                        foreach (XmlNode nod in respuestaadicionales)
                        {
                            erroress = erroress + "-" + nod.InnerText + System.Environment.NewLine;
                        }

                        cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + erroress);

                    }
                }
                double l = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "Duración, detección, procesamiento y envio: " + l + " segundos." + System.Environment.NewLine);
                quinto_paso_rtaValida();
            }
            catch (Exception a)
            {
                // The input is deleted first; quinto_paso_rtaValida is not reached from this
                // branch.
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + a.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");

            }
        }
        public void quinto_paso_rtaValida()
        {

            try
            {
                // The backup holds the SOAP-wrapped request, a separator line and the cleaned
                // reply. WriteAllText replaces any file already at pathBkp.
                System.IO.File.WriteAllText(pathBkp, (_xmlstring + System.Environment.NewLine + "-------------RESPUESTA------------" + System.Environment.NewLine + _xmlstringRta));
                // The input is deleted only after the backup is written; if writing throws, the
                // input file stays in place.
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StClienteLog("ENVIO Y RESPUESTA DE VALIDACION PAMI 2.0A");
            }
            catch (Exception a)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + a.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(System.Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + System.Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");

            }
        }
        //FUNCIONES DE AUXILIARES
        #endregion
        private void definir_directorios(string _idconvenio, string nombre)
        {
            // With adesfa set to "S", each authorised agreement gets its own subfolder, named by
            // its value in convenios. Any other agreement uses the shared folders below.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {

                // The three loops each set one path, giving pathDirProg\<value>\OPF, RTA and BKP.
                // For key 3 with the value Conv3 and the name 123, pathRta becomes
                // pathDirProg\Conv3\RTA\123.xml. If no key matches, the three paths keep whatever
                // they held before.
                foreach (KeyValuePair<int, string> conv in ClassSession.convenios)
                {

                    if (conv.Key.ToString() == _idconvenio)
                    {

                        this.pathOpf = this.pathDirProg + @"" + "\\" + conv.Value.ToString() + "\\OPF\\" + nombre + ".pdf";

                    }

                }
                foreach (KeyValuePair<int, string> conv in ClassSession.convenios)
                {
                    if (conv.Key.ToString() == _idconvenio)
                    {
                        this.pathRta = this.pathDirProg + @"" + "\\" + conv.Value.ToString() + "\\RTA\\" + nombre + ".xml";
                    }
                }
                foreach (KeyValuePair<int, string> conv in ClassSession.convenios)
                {
                    if (conv.Key.ToString() == _idconvenio)
                    {
                        this.pathBkp = this.pathDirProg + @"" + "\\" + conv.Value.ToString() + "\\BKP\\" + nombre + "bkp.xml";
                    }
                }
            }
            else
            {
                this.pathIda = string.Format("{0}{1}", this.pathDirProg, @"\IDA");
                this.pathRta = string.Format("{0}{1}{2}.xml", this.pathDirProg, @"\RTA\", nombre);
                // The backup name adds bkp to the base name, so 123 gives BKP\123bkp.xml next to
                // RTA\123.xml.
                this.pathBkp = string.Format("{0}{1}{2}bkp.xml", this.pathDirProg, @"\BKP\", nombre);
                this.pathOpf = string.Format("{0}{1}{2}.pdf", this.pathDirProg, @"\OPF\", nombre);
            }
        }
        private System.Xml.XmlDocument quitar_declaracion(System.Xml.XmlDocument doc)
        {
            foreach (XmlNode node in doc)
            {
                // Only the XML declaration node is removed; the root element and any other
                // top-level nodes stay.
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    doc.RemoveChild(node);
                }
            }
            return doc;
        }
        private System.Xml.XmlDocument agregar_nodo(string referencia, string nodo, string valor, System.Xml.XmlDocument doc)
        {
            // The new element goes last among the children of referencia, with valor as its text,
            // so an empty valor gives an empty element.
            XmlElement nodeElement = doc.CreateElement(nodo);
            nodeElement.InnerText = valor;
            // Only the first element named referencia anywhere in the document gets the child. If
            // there is none, Item(0) is null and AppendChild throws.
            XmlNode node1 = doc.SelectNodes("//" + referencia).Item(0);
            node1.AppendChild(nodeElement);
            return doc;
        }
        public void conv_con_letras()
        {
            //comprobar si vine con la letra en convenios, convertirlo a numero i guardar la letra.
            this._idconvenio = ClassManejadorXml.buscar_nodo("", _xmlstring, "Validador", "Nombre").ToString();

            int numero;
            // A name that parses as an Int32 is left as it is. Otherwise it is looked up by value
            // in ClassSession.descr_codigos, and the matching key replaces it in the request. For
            // example, if 12 maps to AB, a name of AB becomes 12 and conv_con_letra keeps AB.
            bool result = Int32.TryParse(_idconvenio, out numero);
            if (!result)
            {
                viene_con_letra = true;
                // If no value matches, the request and _idconvenio keep the letter text while
                // viene_con_letra stays true.
                foreach (KeyValuePair<int, string> item in ClassSession.descr_codigos)
                {
                    if (item.Value.ToString() == _idconvenio)
                    {
                        this._idconvenio = item.Key.ToString();
                        string ruta;
                        ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Validador", "Nombre");
                        this._xmlstring = ClassManejadorXml.cambiar_un_nodo("", this._xmlstring, ruta, this._idconvenio);
                        this.conv_con_letra = item.Value.ToString();
                    }
                }
            }
            else
            {
                // Reset so that a flag left over from an earlier file on the same instance cannot
                // put a letter into this reply.
                viene_con_letra = false;
            }
        }
    }
}
