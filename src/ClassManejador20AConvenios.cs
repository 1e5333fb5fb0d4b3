/*
 * Runs one XML request file through a chain of step methods: it prepares the file, sends it as a
 * SOAP request to an agreement's validator URL, then turns the reply into a reply file, an
 * optional PDF voucher and a backup. Each step calls the next one as its last action, so calling
 * primer_paso_XmlValida drives the whole chain, from reading the file down to
 * quinto_paso_rtaValida. The steps share their data through instance fields rather than arguments:
 * _xmlstring holds the request text, _xmlstringRta holds the reply text, and the path fields are
 * set in the second step before any step writes a file. When a step fails, it logs an error code
 * and shows that code in the observer window, and in most cases it writes an error reply instead
 * of calling the next step. The static Stopwatch, started in the first step, gives the elapsed
 * time printed at each end point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace ClienteMiderio
{
    /// <summary>
    /// Clase usada para enviar y gestionar las recetas electronicas de Pami.
    /// </summary>
    class ClassManejador20AConvenios
    {
        #region Atributos

        /// <summary>
        /// Root folder for the RTA, BKP, OPF and IDA paths that definir_directorios builds. Because
        /// this is a field initializer, ClassSession.path is read when the object is constructed,
        /// so it must already be set at that point.
        /// </summary>
        string pathDirProg = ClassSession.path + "\\MIDERIO\\Valida";
        string pathDirProg2 = ClassSession.path + "\\MIDERIO\\Itc";
        /// <summary>
        /// Static, so one timer is shared by every instance of the class. Each call of
        /// primer_paso_XmlValida replaces it with a newly started timer.
        /// </summary>
        private static Stopwatch watch;
        /// <summary>
        /// Every progress, error and timing message goes to this observer's Frm_Main.Frm_Observador
        /// window.
        /// </summary>
        private ClassObservador cl_Observador;
        /// <summary>
        /// These output paths are empty until definir_directorios runs. pathRta receives the reply
        /// XML or the error reply, pathBkp receives the backup, and pathOpf receives the voucher
        /// PDF.
        /// </summary>
        private  string pathIda;
        private  string pathRta;
        private  string pathBkp;
        private  string pathOpf;
        /// <summary>
        /// The input file is read in the first step, overwritten by the fourth step, and deleted in
        /// the final step.
        /// </summary>
        private  string _fullpath;
        private  string _nombreArchivo;
        /// <summary>
        /// Taken from column 3 of the matching agreement entry, or from column 5 in test mode.
        /// </summary>
        private  string _urlValidador;
        private  string _idconvenio;
        /// <summary>
        /// Holds the code read from the request before segundo_paso replaces it; this original
        /// value is later written back into the reply.
        /// </summary>
        private  string _codigoPami;
        /// <summary>
        /// Request text. The second, fourth and fifth steps each replace it with an edited version.
        /// </summary>
        private  string _xmlstring;
        /// <summary>
        /// Reply text after clean-up. Every reply step reads it; the first two reply steps also
        /// rewrite it.
        /// </summary>
        private  string _xmlstringRta;
        private  string _xmlstringRtaOriginal;
        /// <summary>
        /// Stays empty when no authorised entry matches the agreement id, and the message at the
        /// end of the second step depends on that.
        /// </summary>
        private string _nombreConvenio = "";
        /// <summary>
        /// When this flag is true, the first reply step replaces the reply's Validador/Nombre value
        /// with conv_con_letra.
        /// </summary>
        private bool viene_con_letra = false;
        private string conv_con_letra = "";

        #endregion

        #region constructores

        /// <summary>
        /// Only stores the observer. The paths and XML fields stay unset until the chain is
        /// started.
        /// </summary>
        public ClassManejador20AConvenios(ClassObservador ob)
        {
            this.cl_Observador = ob;
        }

        #endregion

        #region procesos XmlValida

        /// <summary>
        /// Metodo utilizado para inicializar la variables necesarias para el decripteado.
        /// </summary>
        /// <param name="fullpath"></param>
        public void primer_paso_XmlValida(string name, string fullpath)
        {
            // The timer is started before the file is read, so every reported duration includes
            // the read.
            watch = Stopwatch.StartNew();

            this._fullpath = fullpath;
            // This runs outside any try block: a missing or unreadable file throws to the caller,
            // and no error reply is written because pathRta is not set yet.
            this._xmlstring = System.IO.File.ReadAllText(this._fullpath);
            // Drops the last four characters, for example "receta.xml" becomes "receta". A name
            // shorter than four characters throws an ArgumentOutOfRangeException here.
            this._nombreArchivo = name.Substring(0, name.Length - 4);

            this.segundo_paso_XmlValida();
        }

        /// <summary>
        /// Metodo utilizado para direccionar el xml.
        /// </summary>
        public void segundo_paso_XmlValida() {
            try
            {   
                // Keeps the request's Prestador/Codigo value before the loop below overwrites it.
                // tercer_paso compares this value with the session code, and
                // segundo_paso_rtaValida puts it back into the reply.
                _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                // Converting through Int32 normalises the id, so "007" becomes "7" before it is
                // compared with the configured keys. A value that is not numeric throws and ends
                // up in the catch, which answers error 1003.
                _idconvenio = Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Validador", "Nombre")).ToString();
                // For id 444 the agreement id is taken from Validador/Version instead. That value
                // is not passed through Int32, so it is compared exactly as written.
                if (_idconvenio == "444")
                {
                    _idconvenio = ClassManejadorXml.buscar_nodo("", _xmlstring, "Validador", "Version");
                }
                
                // Paths are set before the loop so that the 1014 error reply below, and every
                // later step, has a target to write to.
                this.definir_directorios(_idconvenio, this._nombreArchivo);

                // Entry columns used here: [1] is the replacement code, [2] the agreement id, [3]
                // the URL, [4] the name and [5] the test URL. The loop does not break, so when
                // several entries match, the last one sets the fields.
                foreach (var item in ClassSession.conveniosAut)
                {
                    if (item.Value[2].ToString() == _idconvenio)
                    {
                        this._nombreConvenio = item.Value[4].ToString();
                        this._urlValidador = item.Value[3].ToString();
                        // Test mode switches to the test URL. An empty test URL answers error 1014
                        // and ends the chain right here.
                        if (ClassSession.esTest) {
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Modo Test" + Environment.NewLine);
                            this._urlValidador = item.Value[5].ToString();
                            if (this._urlValidador == "")
                            {
                                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Convenio sin test por el momento . Nro Convenio: " + _idconvenio);
                                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1014) Convenio sin test" + Environment.NewLine);
                                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, this._xmlstring, "", " -(Error:1014) Convenio sin test");
                                double tt = watch.ElapsedMilliseconds * 0.001;
                                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
                                return;
                            }
                        }
                        // Writes column 1 of the matching entry into the request's
                        // Prestador/Codigo node. The original value is already saved in
                        // _codigoPami.
                        string pr = item.Value[1].ToString();
                        string ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                        this._xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, ruta, pr);
                    }
                    

                }
                // The format strings used here have no placeholders, so the extra argument has no
                // effect. When no entry matched, the message shows the unmatched id instead of a
                // name.
                if (this._nombreConvenio == "")
                {
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio,
                        this._nombreConvenio));
                }
                else
                {
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "-Convenio : " + this._nombreConvenio,
                        this._nombreConvenio));
                }
                // Only an id accepted by comprobar_convenio moves on to the code check. Any other
                // id writes error 1001 and stops the chain.
                if (ClassManejadorXml.comprobar_convenio(_idconvenio))
                {
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Convenio Autorizado");
                    tercer_paso_XmlValida();
                }
                else
                {
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Autorizado.Nro Convenio: " + _idconvenio);

                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + 
                        "-(Error:1001) Convenio no Autorizado" + Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring,"" , "(Error:1001) Convenio no Autorizado");
                    double tt = watch.ElapsedMilliseconds * 0.001;
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
                }
            }
            catch (Exception x)
            {
                // Any exception in this step, including a non-numeric validator name or a failing
                // lookup, is logged and answered as error 1003.
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + x.ToString());
                // Paths are set again so the error reply has a target even when the exception came
                // before the first call to definir_directorios.
                this.definir_directorios(_idconvenio, this._nombreArchivo);
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Metodo utilizado para validar el CodigoPami de la receta con el codigo de la farmacia.
        /// </summary>
        public void tercer_paso_XmlValida()
        {
            try
            {
                // This is an exact string comparison, so "0123" and "123" count as different
                // codes.
                if (this._codigoPami == ClassSession.cod_pami)
                {
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Codigo Pami Correcto.");
                    this.cuarto_paso_XmlValida();
                }
               else
                {                      
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Codigo Incorrecto, Codigo pami (" + this._codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");

                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + 
                        "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión."+ Environment.NewLine +
                        "Codigo detectado: " + this._codigoPami + Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(this.pathRta, this.pathBkp, this._xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double tt = watch.ElapsedMilliseconds * 0.001;
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
                }
            }
            catch (Exception c)
            {
                // This handler only logs the error; it writes no reply file and shows no timing.
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + c.ToString());
            }
        }

        #region (cuarta parte xmlvalida)

        /// <summary>
        /// Metodo utilizado para sacar la declaracion y poner el nodo Bandera en terminal.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {
            
            try
            {
                
                // Loads the request into a DOM. Text that is not well-formed XML throws here and
                // ends as error 1003.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(this._xmlstring);
                // The declaration must go because quinto_paso places this text inside a SOAP
                // envelope that begins with its own declaration, and a second declaration in the
                // middle of a document is not well-formed XML.
                doc = this.quitar_declaracion(doc);
                // This checks the raw text for an opening tag. If one exists, the flag goes into
                // the first Terminal element; if not, a Terminal element is first appended to the
                // first EncabezadoMensaje and the flag then goes inside it.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
                else
                {
                    doc = agregar_nodo("EncabezadoMensaje", "Terminal","", doc);
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
                
                // Serialises the edited DOM back to a string. The declaration is already removed,
                // so it does not reappear in this string.
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                
                doc.WriteTo(xmlTextWriter);
                string cambiado = stringWriter.ToString();
               // Overwrites the input file with the edited request. The final step deletes this
               // file once the backup has been written.
               doc.Save(_fullpath);                         

                this._xmlstring = cambiado;
                
                this.quinto_paso_XmlValida();
                                
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + e.Message);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Metodo usado para ponerle a la receta las diferentes envolturas.
        /// </summary>
        public void quinto_paso_XmlValida()
        {
            try
            {
                // Builds the envelope pieces: an XML declaration with UTF-8 encoding, the SOAP 1.1
                // envelope namespace, and the xsd and xsi namespaces.
                string declaracion_xml = "<?xml version=" + (("\"" + "1.0" + "\"") + " encoding=" + ("\"" + "UTF-8" + "\"")) + "?>" + Environment.NewLine;
                string soapenv = "<soapenv:Envelope xmlns:soapenv=" + (("\"" + "http://schemas.xmlsoap.org/soap/envelope/" + "\"") + Environment.NewLine + 
                    "xmlns:xsd=" + ("\"" + "http://www.w3.org/2001/XMLSchema" + "\"") + Environment.NewLine) + 
                    "xmlns:xsi=" + ("\"" + "http://www.w3.org/2001/XMLSchema-instance" + "\"") + ">" + Environment.NewLine;
                string body = "<soapenv:Body>" + Environment.NewLine;
                // Worked example: the request "<X/>" becomes the declaration, then
                // soapenv:Envelope, then soapenv:Body, then
                // "<validar><X/></validar></soapenv:Body></soapenv:Envelope>".
                string agregarAdelante = declaracion_xml + soapenv + body + "<validar>";
                string agregarAtras = "</validar>" + "</soapenv:Body></soapenv:Envelope>";
                string final = "";           
                final += agregarAdelante;
                final += this._xmlstring;
                final += agregarAtras;
                
                this._xmlstring = final;
                this.sexto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + e.Message);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine +
                    "-(Error:1004) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Metodo para enviar el la receta firmada.
        /// </summary>
        public void sexto_paso_XmlValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Envio de validación..");
                // The reply steps treat a failed post as returned text that starts with
                // "ErrorHttpPost", not as an exception. An exception thrown here ends as error
                // 1005, and the error reply then carries the enveloped request.
                this._xmlstringRtaOriginal = ClassHTTPpost.HttpPost(this._xmlstring, this._urlValidador).ToString();
                this.primer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + e.Message.ToString());

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine +
                    "-(Error:1005) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }

        #endregion

        #region 4ta secuencia de respuesta

        /// <summary>
        /// Metodo para comprobar que no haya ningun error de 
        /// http.
        /// </summary>
        public void primer_paso_rtaValida()
        {
            // "ErrorHttpPost" is 13 characters long, so Substring(13) shows only the text that
            // follows that marker.
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
            else
            {
                try
                {
                    // _xmlstringRtaOriginal keeps the raw reply; the clean-up below works on a
                    // copy.
                    this._xmlstringRta = this._xmlstringRtaOriginal;
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Envio Correcto." + Environment.NewLine);

                    // The reply passes through arreglar_mayor_menos and quitar_soap before any
                    // node lookup. Later steps load the result as an XmlDocument, so these two
                    // calls must leave well-formed XML.
                    this._xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    this._xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);
                    if (viene_con_letra)
                    {                        
                        string ruta = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "Validador", "Nombre");
                        this._xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", this._xmlstringRta, ruta, this.conv_con_letra);
                    }

                    this.segundo_paso_rtaValida();
                }
                catch (Exception e)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." +
                    e.Message + Environment.NewLine);

                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, this._xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double tt = watch.ElapsedMilliseconds * 0.001;
                    this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Metodo para validar el CodigoPami de la receta con el codigo de la farmacia.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {
                // These paths are looked up on the reply text and then used as XPath queries
                // against the parsed document below.
                string rutaCodigo = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "Prestador", "Codigo");
                string buscar = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "EncabezadoMensaje", "Terminal");
                string banderabuscar = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "Terminal", "Bandera");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(this._xmlstringRta);
                // SelectSingleNode returns null when nothing matches, and then the next line
                // throws, which ends this step as error 1007.
                XmlNode x = doc.SelectSingleNode(rutaCodigo);
                // Undoes the code replacement made in segundo_paso_XmlValida, so the saved reply
                // carries the code from the request file.
                x.InnerText = this._codigoPami;
                // Removes the flag added in the fourth step, and the Terminal element with it only
                // when the flag was all it held, so a Terminal that came in the original file
                // stays with its data.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {
                    XmlNode y = doc.SelectSingleNode(buscar);
                    XmlNode bandera = doc.SelectSingleNode(banderabuscar);                    
                    bandera.ParentNode.RemoveChild(bandera);
                    if (!y.HasChildNodes) y.ParentNode.RemoveChild(y);
                }
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
              
                doc.WriteTo(xmlTextWriter);
                string cambiado = stringWriter.ToString();              
                // The cleaned reply is written to pathRta. The error branches write their error
                // reply to this same path.
                doc.Save(this.pathRta);
                                
                this._xmlstringRta = cambiado;

                this.tercer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + e.Message + Environment.NewLine);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, this._xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Metodo usado para generar voucher o ticket según corresponda.
        /// </summary>
        public void tercer_paso_rtaValida()
        {
            // Tag text extraction without parsing. For "<CodAccion>290020</CodAccion>" the start
            // is the tag index plus 11, and the length is the closing index minus that start,
            // giving "290020". This runs outside the try; a reply without the tag gives a negative
            // length and an empty code.
            int inicioAccion = _xmlstringRta.IndexOf("<CodAccion>") + ("<CodAccion>").Length;
            int finAccion = _xmlstringRta.IndexOf("</CodAccion>");
            int largoAccion = finAccion - inicioAccion;
            string codAccion = largoAccion < 0 ? "" : _xmlstringRta.Substring(inicioAccion, largoAccion);

            try
            {
                // Same extraction as for CodAccion but without the guard. For
                // "<CodRtaGeneral>0</CodRtaGeneral>" it yields "0"; if the tag is missing, the
                // negative length makes Substring throw, which ends as error 1008.
                int i = _xmlstringRta.IndexOf("<CodRtaGeneral>") + ("<CodRtaGeneral>").Length;
                int ii = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int l = ii - i;
                string codRG = _xmlstringRta.Substring(i, l);

                #region vouchers
                // A voucher is produced only when the general code is "0" and the action code is
                // "290020". Any other combination skips the PDF and goes straight to the next
                // step.
                if (codRG == "0")
                {
                    if (codAccion == "290020")
                    {
                        ClassPdf pdf = new ClassPdf(_xmlstringRta, _nombreArchivo, pathOpf,_nombreConvenio, false);
                        pdf.crear_boucher();
                        // Prints the PDF that crear_boucher wrote to pathOpf, but only when the
                        // session setting is "S".
                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);//imprimir
                        }                    
                    }
                }                
                #endregion

               this.cuarto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1008) Error al generar o descargar Voucher/Ticket. " + e.Message + Environment.NewLine);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                // A voucher failure still shows and backs up the reply through the next step. The
                // timing line here is printed after the one that step has already printed.
                this.cuarto_paso_rtaValida();
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tt + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Metodo que muestra la respuesta y comprueba si tiene errores extra y los muestra.
        /// </summary>
        public void cuarto_paso_rtaValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de validación..");
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "Respuesta del servidor"));

                // Shows the reply's Rta/Descripcion and Rta/Mensaje values, one per line.
                string resultado = Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Descripcion") + Environment.NewLine +
                    "-" + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Mensaje") + Environment.NewLine;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(resultado);
                
                // Extracted again from the same text. A missing tag throws here and ends as error
                // 1009, in which case no backup is written and the input file is kept.
                int i = _xmlstringRta.IndexOf("<CodRtaGeneral>") + ("<CodRtaGeneral>").Length;
                int ii = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int l = ii - i;
                string codRG = _xmlstringRta.Substring(i, l);

                string buscarNodoHijo = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "RtaAdicional", "Linea");
                // Extra lines are listed only when the code is not "0" and a RtaAdicional/Linea
                // path exists. For example, two Linea nodes with text "A" and "B" print
                // "Errores:", then "-A", then "-B".
                if (codRG != "0")
                {
                    if (buscarNodoHijo != "")
                    {

                        string errores = "";
                        XmlDocument doc5 = new XmlDocument();
                        doc5.LoadXml(this._xmlstringRta);
                        XmlNodeList nodes = doc5.SelectNodes(buscarNodoHijo);
                        errores += "Errores:" + Environment.NewLine;
                        foreach (XmlNode node in nodes)
                        {
                            errores += "-" + node.InnerText + Environment.NewLine;
                        }
                       this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + errores);
                    }
                }
                // This time is measured after the reply, so it includes the network round trip.
                double tt = watch.ElapsedMilliseconds * 0.001;
                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + tt + " segundos." + Environment.NewLine);
                this.quinto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + e.Message + Environment.NewLine);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, this._xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
            }
        }

        /// <summary>
        /// Metodo utilizado para generar el xml de bkp y borrar el xml de input.
        /// </summary>
        public void quinto_paso_rtaValida()
        {
            try
            {               
                // The backup holds the enveloped request, a separator line and the cleaned reply.
                // WriteAllText replaces any earlier backup that has the same name.
                System.IO.File.WriteAllText(pathBkp, this._xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + this._xmlstringRta);
                // The input file is deleted only after the backup has been written. If the write
                // fails, the catch runs, and the input file stays in place.
                ClassManejadorXml.borrar_xml(this._fullpath);
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + e.Message + Environment.NewLine);

                this.cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, this.pathBkp, this._xmlstring, this._xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        #endregion

        #endregion

        #region metodos extra

        /// <summary>
        /// Metodo donde se le colocan los diferentes directorios.
        /// </summary>
        /// <param name="_idconvenio"></param>
        /// <param name="nombre"></param>
        private void definir_directorios(string _idconvenio, string nombre)
        {
            // With this flag set, each authorised agreement has its own subfolder, named by the
            // value stored for that key; any other agreement uses the shared folders of the other
            // branch. pathIda is set only in the other branch.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {
                // The three loops use the same condition, so the last matching key sets each path.
                // For key "12" stored with value "ConvA" and name "receta", pathRta becomes
                // pathDirProg\ConvA\RTA\receta.xml. If no key matches, the paths keep whatever
                // values they held before.
                foreach (var item in ClassSession.convenios)
                {
                    if (item.Key.ToString() == _idconvenio)
                    {
                        this.pathOpf = pathDirProg + "\\" + item.Value.ToString() + "\\OPF\\" + nombre + ".pdf";
                    }
                }

                foreach (var item in ClassSession.convenios)
                {
                    if (item.Key.ToString() == _idconvenio)
                    {
                        this.pathRta = pathDirProg + "\\" + item.Value.ToString() + "\\RTA\\" + nombre + ".xml";
                    }
                }

                foreach (var item in ClassSession.convenios)
                {
                    if (item.Key.ToString() == _idconvenio)
                    {
                        this.pathBkp = pathDirProg + "\\" + item.Value.ToString() + "\\BKP\\" + nombre + "bkp" + ".xml";
                    }
                }
            }
            else
            {
                this.pathIda = string.Format("{0}\\IDA", this.pathDirProg);
                // For the name "receta" this gives RTA\receta.xml, BKP\recetabkp.xml and
                // OPF\receta.pdf under pathDirProg.
                this.pathRta = string.Format("{0}\\RTA\\{1}.xml", this.pathDirProg, nombre);
                this.pathBkp = string.Format("{0}\\BKP\\{1}bkp" + ".xml", this.pathDirProg, nombre);
                this.pathOpf = string.Format("{0}\\OPF\\{1}.pdf", this.pathDirProg, nombre);
            }            
        }
      
        /// <summary>
        /// Metodo para elminar la declaracion del xml.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private XmlDocument quitar_declaracion(XmlDocument doc)
        {
            // In XML a declaration can only be the document's first child, so removing it leaves a
            // document with no leading "<?xml ...?>" line.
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
        /// Metodo para agregar el nodo terminal.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private XmlDocument agregar_nodo(string referencia , string nodo, string valor , XmlDocument doc)
        {
            // Creates the element nodo with text valor. For example, ("Terminal", "Bandera",
            // "Cliente") makes <Bandera>Cliente</Bandera>, which is the exact text
            // segundo_paso_rtaValida later searches for.
            XmlElement terminal = doc.CreateElement(nodo);
            terminal.InnerText = valor;
            // The "//" prefix matches an element of that name at any depth, and only the first
            // match is used. With no match, Item(0) is null and AppendChild throws, which
            // cuarto_paso reports as error 1003.
            XmlNode encmensaje = doc.SelectNodes("//" + referencia).Item(0);

            // The new element is appended as the last child of the reference element, after any
            // children it already has.
            encmensaje.AppendChild(terminal);
            return doc;
        }
        #endregion
    }
}
