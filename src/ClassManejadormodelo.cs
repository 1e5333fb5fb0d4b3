/*
 * Sends one validation request file through a fixed chain of steps and handles the reply. On the
 * way out it reads the agreement and pharmacy codes from the request XML, picks output folders,
 * checks the agreement and pharmacy code against ClassSession, tags the request and wraps it in a
 * SOAP envelope, then posts it. On the way back it unwraps the reply, puts the original values
 * back, saves it, builds or downloads a voucher, shows the result and writes a backup. On success
 * each step calls the next at its end, so a caller only runs primer_paso_XmlValida and then
 * segundo_paso_XmlValida; most failures write a fixed error reply through generar_xml_error and
 * end the chain. The steps share state in instance fields (request text, reply text, codes, output
 * paths), and a static Stopwatch times the whole run.
 */
namespace ClienteMiderio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Xml;

    // FUNCIONES PARA INTERPRETAR EL XML DE SALIDA
    internal class ClassManejadormodelo
    {
        /// <summary>
        /// Static, so every instance shares one timer; primer_paso_XmlValida restarts it, and each
        /// "Duración" message reads it as milliseconds times 0.001, so 1534 ms is shown as 1.534
        /// seconds.
        /// </summary>
        private static Stopwatch watch;
        /// <summary>
        /// Every progress and error line goes through
        /// cl_Observador.Frm_Main.Frm_Observador.escribir.
        /// </summary>
        private ClassObservador cl_Observador;
        private string pathIda;
        /// <summary>
        /// pathRta, pathBkp and pathOpf are filled by definir_directorios; generar_xml_error writes
        /// to pathRta and pathBkp, so a folder choice has to happen before any error reply is
        /// produced.
        /// </summary>
        private string pathRta;
        private string pathBkp;
        private string pathOpf;
        private string fullpath;
        private string nombreArchivo;
        /// <summary>
        /// Root of the output tree; RTA, BKP, OPF and IDA sit under it, either directly or under a
        /// per-agreement subfolder.
        /// </summary>
        private string pathDirProg = ClassSession.path + @"\MIDERIO\Valida";
        private string pathDirProg2 = ClassSession.path + @"\MIDERIO\Itc";
        private string urlvalidador;
        /// <summary>
        /// Agreement id after normalisation. It picks the folders, is looked up in
        /// ClassSession.conveniosAut and may be written back into the reply.
        /// </summary>
        private string idconv;
        /// <summary>
        /// Pharmacy code as it was in the request, read before any rewrite of Prestador/Codigo;
        /// tercer_paso_XmlValida checks it and segundo_paso_rtaValida restores it in the reply.
        /// </summary>
        private string cod_pami_org;
        /// <summary>
        /// Request text carried from step to step; after quinto_paso_XmlValida it holds the
        /// SOAP-wrapped form, which also goes into the backup file.
        /// </summary>
        private string xml_string;
        /// <summary>
        /// Reply text. It starts as the raw HTTP result and is replaced step by step by its
        /// unescaped, unwrapped and re-serialised forms.
        /// </summary>
        private string respuesta;
        private string nombreconv = "";                     // convenio detectado
        private bool viene_con_letra = false;               // consulta de dos puntos cero es falso. el resto es true
        private string conv_con_letra = "";                 // identificacion del convenio si viene con letra. consulta de dos puntos cero es falso. el resto es true
        /// <summary>
        /// With the values set here, segundo_paso_XmlValida takes the dispensa path and then the
        /// trespuntouno path, and neither doscerotoddya nor the ClassSession.conveniosAut lookup
        /// runs.
        /// </summary>
        private bool dispensa = true;
        private bool dospuntocero = true;
        private bool solgen = true;
        private bool trespuntouno = true;

        /// <summary>
        /// Keeps the observer whose form receives all output lines.
        /// </summary>
        public ClassManejadormodelo(ClassObservador ob)
        {
            this.cl_Observador = ob;
        }

        /// <summary>
        /// Prepares one run. Example: a name of "receta1.xml" gives nombreArchivo "receta1",
        /// because the last four characters are dropped. A name shorter than four characters makes
        /// Substring throw.
        /// </summary>
        public void primer_paso_XmlValida(string name, string full_path)
        {
            // Restarts the shared timer, so durations measure this file only.
            watch = Stopwatch.StartNew();
            // Clears any request text left by an earlier run on this instance.
            this.xml_string = string.Empty;
            this.fullpath = full_path;
            this.nombreArchivo = name.Substring(0, (int.Parse(name.Length.ToString()) - 4));
        }

        public void segundo_paso_XmlValida()
        {
            // Any exception thrown in this method, including a Convert.ToInt32 failure or a
            // missing node, is answered by the catch below with error 1003.
            try
            {
                // toma el codigo de la farmacia
                cod_pami_org = this.buscar_nodo("", this.xml_string, "Prestador", "Codigo");

                if (this.dispensa == true)
                {
                    // Convert.ToInt32 drops leading zeros and throws on non-numeric text; the
                    // outer catch answers that throw with error 1003. Example: "00555123" becomes
                    // "555123". The "555" prefix is then removed, leaving "123", and that value is
                    // written back into the request.
                    this.idconv = Convert.ToInt32(this.buscar_nodo("", this.xml_string, "Financiador", "Codigo")).ToString();

                    // The length check keeps a bare "555" (three characters) unchanged and makes
                    // sure Substring(0, 3) has enough characters.
                    if (idconv.Length > 3)
                    {
                        string codigo = this.idconv.Substring(0, 3);
                        if (codigo == "555")
                        {
                            this.idconv = this.idconv.Remove(0, 3);
                            // Builds the element path to Financiador/Codigo so that
                            // cambiar_un_nodo can overwrite exactly that node.
                            string fuentepar = this.buscar_ruta_nodo("", this.xml_string, "Financiador", "Codigo");

                            this.xml_string = this.cambiar_un_nodo("", this.xml_string, fuentepar, this.idconv);
                        }
                    }
                    // Folders are chosen here so that later error replies have somewhere to go.
                    this.definir_directorios(this.idconv, this.nombreArchivo);
                }

                // Reads the code again from xml_string, which may already carry the 555 rewrite.
                // Example: "444123" becomes idconv "123", but unlike the 555 case the request is
                // left unchanged.
                if (this.trespuntouno == true)
                {
                    // Formatea id de convenio
                    this.idconv = Convert.ToInt32(this.buscar_nodo("", this.xml_string, "Financiador", "Codigo")).ToString();

                    if (idconv.Length > 3)
                    {
                        string codigo = this.idconv.Substring(0, 3);
                        if (codigo == "444")
                        {
                            this.idconv = this.idconv.Remove(0, 3);
                        }
                    }

                    this.definir_directorios(this.idconv, this.nombreArchivo);
                }
                else
                {
                    // Branch used when trespuntouno is false: the agreement id comes from
                    // Validador/Nombre rather than Financiador/Codigo.
                    if (this.dospuntocero == true)
                    {
                        // Copies the numeric Financiador/Codigo into Validador/Nombre, so the read
                        // below sees the agreement code.
                        this.doscerotoddya();
                    }

                    // Formatea id de convenio
                    this.idconv = Convert.ToInt32(this.buscar_nodo("", this.xml_string, "Validador", "Nombre")).ToString();

                    // Example: a request whose Financiador/Codigo is "00444" arrives here as "444"
                    // through doscerotoddya, and the id is then taken as the raw text of
                    // Validador/Version.
                    if (this.idconv == "444")
                    {
                        this.idconv = this.buscar_nodo("", this.xml_string, "Validador", "Version");
                    }

                    this.definir_directorios(this.idconv, this.nombreArchivo);
                }

                //trae los datos y los envia al cliente
                if (this.dispensa == false)
                {
                    // Each entry's list is read by position: [1] geographic code, [2] agreement
                    // id, [3] production URL, [4] display name, [5] test URL. The loop does not
                    // stop at a match, so when several entries match, the last one decides.
                    foreach (KeyValuePair<int, List<string>> convenio in ClassSession.conveniosAut)
                    {
                        // The comparison is string equality against idconv, which usually went
                        // through Convert.ToInt32, so the stored id must have no leading zeros to
                        // match.
                        if (convenio.Value[2].ToString() == this.idconv)
                        {
                            //comprueba el convenio
                            this.nombreconv = convenio.Value[4].ToString();

                            if (ClassSession.esTest == true)
                            {
                                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Modo Test" + Environment.NewLine);
                                // In test mode the test URL at position 5 is used instead of the
                                // production URL at position 3.
                                this.urlvalidador = convenio.Value[5].ToString();
                                // An empty test URL means the agreement has no test endpoint. An
                                // error reply with code 1014 is written and the flow ends there.
                                if (urlvalidador == "")
                                {
                                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Convenio sin test por el momento . Nro Convenio: " + this.idconv);
                                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1014) Convenio sin test" + Environment.NewLine);

                                    this.generar_xml_error(" - (Error:1014) Convenio sin test");
                                    double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
                                    return;
                                }
                            }
                            else
                            {
                                this.urlvalidador = convenio.Value[3].ToString();
                            }

                            // The geographic code replaces the pharmacy code in the outgoing
                            // request; the original is kept in cod_pami_org and restored in the
                            // reply.
                            string codigoGeografico = convenio.Value[1].ToString();

                            // path de ruta a nodo prestador codigo
                            string fuentepar = this.buscar_ruta_nodo("", this.xml_string, "Prestador", "Codigo");

                            // cambio el nodo por la constante
                            this.xml_string = this.cambiar_un_nodo("", this.xml_string, fuentepar, codigoGeografico);
                        }
                    }
                }
                else
                {
                    // The dispensa path skips the agreement table completely and uses a fixed name
                    // and a fixed URL.
                    nombreconv = "Dispensa";
                    this.urlvalidador = this.urlvalidador = "http://recetas.example/index.php";
                }

                // pongo el valor detectado de nombre de convenio
                if (nombreconv == "")
                {
                    // An empty nombreconv means no table entry matched idconv; the run still goes
                    // on to the authorisation check below.
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + idconv));
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "-Convenio : " + nombreconv));
                }

                // comienza el proceso de busqueda de convenio detectado y autorizado
                // ultimo paso
                if (dispensa == false)
                {
                    // Uses the same test as the loop above (position 2 equals idconv), so any
                    // agreement that matched there also passes here.
                    if (this.comprobar_convenio(this.idconv))
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Convenio Autorizado");
                        this.tercer_paso_XmlValida();
                    }
                    else
                    {
                        ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Autorizado.Nro Convenio: " + this.idconv);
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + Environment.NewLine);
                        this.generar_xml_error("(Error:1001) Convenio no Autorizado");
                        double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
                    }
                }
                else
                {
                    // With dispensa no authorisation check is made; the flow goes straight to the
                    // pharmacy code comparison.
                    this.tercer_paso_XmlValida();
                }
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + e.ToString());
                // Folders are chosen again because the exception may have come before they were
                // set. If idconv is still null, no table entry matches, so the shared folders are
                // used.
                this.definir_directorios(this.idconv, this.nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                this.generar_xml_error("-(Error:1003) Error al procesar el Xml antes de envio.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        // se compara el codigo de la farmacia
        public void tercer_paso_XmlValida()
        {
            try
            {
                // Plain string equality: a request code "01234" does not match a session code
                // "1234".
                if (this.cod_pami_org == ClassSession.cod_pami)
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Codigo Pami Correcto.");
                    this.cuarto_paso_XmlValida();
                }
                else
                {
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Codigo Incorrecto, Codigo pami (" + this.cod_pami_org + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." +
                                                                        Environment.NewLine + "Codigo detectado: " + cod_pami_org + Environment.NewLine);
                    this.generar_xml_error("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // This catch only logs; no error reply file is written from here.
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + e.ToString());
            }
        }

        // se guarda el xml
        public void cuarto_paso_XmlValida()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch any external resource that the text
                // refers to.
                doc.XmlResolver = null;

                doc.LoadXml(this.xml_string);

                // The declaration is removed because quinto_paso_XmlValida puts this text inside a
                // SOAP body after its own declaration, and XML allows only one declaration, at the
                // very start.
                doc = this.quitar_declaracion(doc);
                // A plain text check. If a Terminal element exists, Bandera=Cliente is appended to
                // it; if not, an empty Terminal is first added at the end of EncabezadoMensaje.
                // Either way the request ends with
                // <Terminal>…<Bandera>Cliente</Bandera></Terminal>.
                if (this.xml_string.Contains("<Terminal>") == true)
                {
                    doc = this.agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
                else
                {
                    doc = this.agregar_nodo("EncabezadoMensaje", "Terminal", "", doc);
                    doc = this.agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }

                //Generamos el xml en una string
                StringWriter sw = new StringWriter();
                // XmlTextWriter indents nothing by default, so the request becomes compact text.
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string xmlString = sw.ToString();

                // Overwrites the input file with the tagged request.
                doc.Save(this.fullpath);
                this.xml_string = xmlString;

                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + this.xml_string + Environment.NewLine);

                this.quinto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                this.generar_xml_error("-(Error:1003) Error al procesar el Xml antes de envio.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        // Se le agrega envoltura a el xml
        public void quinto_paso_XmlValida()
        {
            try
            {
                // The result is this declaration, the envelope and Body opening tags, <validar>,
                // the request, then the closing tags, all in one string that replaces xml_string.
                string version = "<?xml version=" + "\"" + "1.0" + "\"" + " encoding=" + "\"" + "UTF-8" + "\"" + "?>" + Environment.NewLine;
                string eva = "<soapenv:Envelope xmlns:soapenv=" + "\"" + "http://schemas.xmlsoap.org/soap/envelope/" + "\"" + Environment.NewLine + "xmlns:xsd=" + "\"" + "http://www.w3.org/2001/XMLSchema" + "\"" +
                             Environment.NewLine + "xmlns:xsi=" + "\"" + "http://www.w3.org/2001/XMLSchema-instance" + "\"" + ">" + Environment.NewLine;
                string cuerpo = "<soapenv:Body>" + Environment.NewLine;

                string primera = version + eva + cuerpo + "<validar>";
                string ultima = "</validar></soapenv:Body></soapenv:Envelope>";

                // Converti todo el xml en un solo string
                string envuelto = "";
                envuelto += primera;
                envuelto += this.xml_string;
                envuelto += ultima;

                // edito el metodo para mandarlo al siguiente metodo

                this.xml_string = envuelto;

                this.sexto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + Environment.NewLine);
                this.generar_xml_error("-(Error:1004) Error al procesar el Xml antes de envio.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        // Manda el Xml por http
        public void sexto_paso_XmlValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Envio de validación..");
                // Connection failures come back as text that starts with "ErrorHttpPost" and are
                // handled in primer_paso_rtaValida. Exceptions thrown here are reported as error
                // 1005.
                this.respuesta = ClassHTTPpost.HttpPost(this.xml_string, this.urlvalidador).ToString();

                // arreglo y guardo la respuesta
                this.primer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + e.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + Environment.NewLine);
                this.generar_xml_error("-(Error:1005) Error al procesar el Xml antes de envio.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        // PROCESO DE RESPUESTA
        public void primer_paso_rtaValida()
        {
            if (this.respuesta.StartsWith("ErrorHttpPost"))
            {
                // cartel en caso de error de conexion
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // Substring(13) skips the 13-character "ErrorHttpPost" prefix and shows only the
                // detail after it.
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + this.respuesta.Substring(13) + Environment.NewLine);
                this.generar_xml_error("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
            else
            {
                try
                {
                    // The reply text then goes through three steps in order: unescaping, then
                    // cutting out the MensajeADESFA element, then optional node rewrites. Each
                    // step works on the output of the one before.
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Envio Correcto." + Environment.NewLine);

                    // reemplazo mayor y menor
                    string linea = this.arreglar_mayor_menos(this.respuesta);

                    // quito envoltura soap para tomar datos con xml
                    linea = this.quitar_soap(linea);

                    // si comienza con letra, la cambio afuerza a numero, para que procese el convenio incorrectamente en el siguiente paso
                    if (this.viene_con_letra == true)
                    {
                        // Only when viene_con_letra is set: the reply's agreement node
                        // (Financiador/Codigo or Validador/Nombre, matching the request layout) is
                        // overwritten with conv_con_letra.
                        string path = "";
                        if (trespuntouno == true)
                        {
                            path = this.buscar_ruta_nodo("", linea, "Financiador", "Codigo");
                        }
                        else
                        {
                            path = this.buscar_ruta_nodo("", linea, "Validador", "Nombre");
                        }

                        linea = this.cambiar_un_nodo("", linea, path, conv_con_letra);
                    }

                    // guardo linea en respuesta
                    this.respuesta = linea;

                    // Runs after quitar_soap, so the rewrite works on the bare MensajeADESFA
                    // document.
                    if (this.dospuntocero == true)
                    {
                        this.ddyatodoscero();
                    }

                    // comienzo a buscar el valor buscado en los nodos con xmlnode
                    this.segundo_paso_rtaValida();
                }
                catch (Exception e)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + e.Message + Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + Environment.NewLine);
                    this.generar_xml_error("-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
                }
            }
        }

        public void segundo_paso_rtaValida()
        {
            try
            {
                // All three paths are taken from the text before it is loaded. If Terminal or
                // Bandera is missing, its path is not used unless the Bandera marker text is
                // present.
                string ruta_codigo = this.buscar_ruta_nodo("", this.respuesta, "Prestador", "Codigo");
                string ruta_terminal = this.buscar_ruta_nodo("", this.respuesta, "EncabezadoMensaje", "Terminal");
                string ruta_bandera = this.buscar_ruta_nodo("", this.respuesta, "Terminal", "Bandera");

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(this.respuesta);
                // Puts the pharmacy's own code back into Prestador/Codigo, undoing the geographic
                // code swap made before sending. If the node is missing, the null node throws into
                // error 1007.
                XmlNode node = doc.SelectSingleNode(ruta_codigo);

                node.InnerText = this.cod_pami_org;

                // si contiene cliente, quiere decir que la respuesta fue generada por el cliente, por lo tanto se elimina la marca
                if (this.respuesta.Contains("<Bandera>Cliente</Bandera>") == true)
                {
                    // Bandera is removed in every case. Terminal is removed too only if it has
                    // nothing left, so a Terminal that came with other content keeps it.
                    XmlNode node2 = doc.SelectSingleNode(ruta_terminal);
                    XmlNode node3 = doc.SelectSingleNode(ruta_bandera);

                    // remueve la bandera cliente de respuesta, y terminal si solo tenia la bandera
                    node3.ParentNode.RemoveChild(node3);
                    if (!node2.HasChildNodes) node2.ParentNode.RemoveChild(node2);
                }

                // guarda como xml la respuesta
                StringWriter sw = new StringWriter();
                // The reply is serialised to a string and also saved to pathRta; from here on,
                // respuesta holds that serialised form.
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string xmlString = sw.ToString();
                // The reply file is written to pathRta as set by definir_directorios.
                doc.Save(this.pathRta);

                this.respuesta = xmlString;

                // envio respuesta al observador
                // respuestas correctas
                this.tercer_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + e.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + Environment.NewLine);
                this.generar_xml_error("-(Error:1007) Error al procesar el Xml de respuesta.");
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        public void tercer_paso_rtaValida()
        {
            // comienzo a buscar CodAccion
            var inicio = this.respuesta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            var fin = this.respuesta.IndexOf("</CodAccion>");
            var longitud = fin - inicio;
            // The guard keeps a missing CodAccion from throwing; the search below has no such
            // guard.
            var accion = longitud < 0 ? "" : this.respuesta.Substring(inicio, longitud);

            // datos para guardar el ticket
            try
            {
                // Revision codigo de error del server
                var inicio2 = this.respuesta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                var fin2 = this.respuesta.IndexOf("</CodRtaGeneral>");
                var longitud2 = fin2 - inicio2;
                // If CodRtaGeneral is missing, the length is negative and Substring throws. The
                // catch below logs error 1008 and still calls cuarto_paso_rtaValida.
                var error = this.respuesta.Substring(inicio2, longitud2);

                // A voucher is produced only when the general reply code is exactly "0".
                if (error == "0")
                {
                    // For agreement 500807 the voucher is downloaded from a link inside the reply
                    // rather than built locally, and only outside test mode.
                    if (this.idconv == "500807")
                    {
                        try
                        {
                            if (ClassSession.esTest == false)
                            {
                                if (accion == "290020")
                                {
                                    // valida y dispensa
                                    // busca link
                                    string link = this.url(this.respuesta);

                                    // si el link es correcto
                                    WebClient wClient = new WebClient();
                                    // The link is whatever url returns. DownloadFile writes to
                                    // pathOpf, and a failure there is caught by the inner catch,
                                    // which logs it and lets the flow continue.
                                    wClient.Headers.Add("User-Agent: Other");
                                    wClient.DownloadFile(link, pathOpf);

                                    // Envia a imprimir si es que es true
                                    if (ClassSession.imprimir == "S")
                                    {
                                        ClassUtilidades.PrintPDF(pathOpf);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The inner catch logs and reports error 1008 but does not stop the
                            // flow; the answer to the pharmacy is still shown.
                            ClassLogs.StgrabarError("Error al bajar pdf" + e.Message);
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                        }
                    }
                    else
                    {
                        // recore respuesta
                        if (accion == "290020")
                        {
                            // ClassPdf gets the reply, file name, output path, agreement name and
                            // the trespuntouno flag to build the voucher at pathOpf.
                            ClassPdf pp = new ClassPdf(this.respuesta, this.nombreArchivo, this.pathOpf, this.nombreconv, this.trespuntouno);
                            pp.crear_boucher();

                            // Envia a imprimir si es que es true
                            if (ClassSession.imprimir == "S")
                            {
                                // Printing depends on the session flag being exactly "S".
                                ClassUtilidades.PrintPDF(pathOpf);
                            }
                        }
                    }
                }

                // Respuesta a Farmacia
                this.cuarto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1008) Error al generar o descargar Voucher/Ticket. " + e.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                // Even when the voucher fails, the reply is still shown and backed up through
                // cuarto_paso_rtaValida.
                this.cuarto_paso_rtaValida();
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + tiempo_total + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Gets the first Mensaje inside RtaAdicional whose text starts with "http". It narrows the
        /// text three times: to the RtaAdicional body, then from "&lt;Mensaje&gt;http" onward, then
        /// to the text inside that one Mensaje.
        /// </summary>
        private string url(string respuesta)
        {
            // comienzo a buscar
            try
            {
                var inicio1 = respuesta.IndexOf("<RtaAdicional>") + "<RtaAdicional>".Length;
                // Here the end index includes the closing tag, so accion1 still holds
                // "</RtaAdicional>", which the next search needs.
                var fin1 = respuesta.IndexOf("</RtaAdicional>") + "</RtaAdicional>".Length;
                var longitud1 = fin1 - inicio1;
                var accion1 = respuesta.Substring(inicio1, longitud1);

                // If no Mensaje starting with http exists, inicio2 is -1 and Substring throws, so
                // the method returns "Error".
                var inicio2 = accion1.IndexOf("<Mensaje>http");
                var fin2 = accion1.IndexOf("</RtaAdicional>");
                var longitud2 = fin2 - inicio2;
                var accion2 = accion1.Substring(inicio2, longitud2);

                var inicio3 = accion2.IndexOf("<Mensaje>") + "<Mensaje>".Length;
                var fin3 = accion2.IndexOf("</Mensaje>");
                var longitud3 = fin3 - inicio3;
                return accion2.Substring(inicio3, longitud3);
            }
            catch
            {
                // Any failure gives the literal text "Error" instead of a link.
                return "Error";
            }
        }

        public void cuarto_paso_rtaValida()
        {
            // comienzo a mostrar la respuesta
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de validación..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "Respuesta del servidor"));
                // Descripcion and Mensaje are each the first element of that name found after the
                // first Rta start tag, even outside Rta.
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Resultado: " + this.buscar_nodo("", this.respuesta, "Rta", "Descripcion") + Environment.NewLine +
                                               "-" + this.buscar_nodo("", this.respuesta, "Rta", "Mensaje") + Environment.NewLine);

                // path de errores
                string linea_adicional = this.buscar_ruta_nodo("", this.respuesta, "RtaAdicional", "Linea");

                // Revision codigo de error del server
                var inicio2 = this.respuesta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                // Same extraction as in tercer_paso_rtaValida; a missing tag throws into error
                // 1009 here.
                var fin2 = this.respuesta.IndexOf("</CodRtaGeneral>");
                var longitud2 = fin2 - inicio2;
                var error = this.respuesta.Substring(inicio2, longitud2);

                // When the general code is not "0" and RtaAdicional/Linea exists, the text of
                // every Linea node is listed, one per line with a leading "-".
                if (error != "0")
                {
                    // escribo que existen errores
                    if (linea_adicional != "")
                    {
                        string Errores = "";

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(this.respuesta);
                        // SelectNodes returns every node on that exact path, not only the first
                        // one.
                        XmlNodeList xnList = doc.SelectNodes(linea_adicional);
                        Errores += "Errores:" + Environment.NewLine;
                        foreach (XmlNode xn in xnList)
                        {
                            Errores += "-" + xn.InnerText + Environment.NewLine;
                        }

                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + Errores);
                    }
                }

                // This duration covers the run from primer_paso_XmlValida up to showing the reply.
                double tiempo_total = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + tiempo_total + " segundos." + Environment.NewLine);

                this.quinto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + e.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + Environment.NewLine);
                this.generar_xml_error("-(Error:1009) Error al procesar el Xml de respuesta.");
            }
        }

        // guardo respuesta como bkp
        public void quinto_paso_rtaValida()
        {
            try
            {
                // The backup holds the sent SOAP text, a separator line, then the processed reply,
                // overwriting any earlier backup with the same name.
                File.WriteAllText(this.pathBkp, this.xml_string + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + this.respuesta);
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + e.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + Environment.NewLine);
                this.generar_xml_error("-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        // genera archivo de error
        public void generar_xml_error(string error)
        {
            // si la respuesta es por correo electronico, en el path no existira nada
            // por lo tanto sera creado aqui para contener los datos
            // agrego envoltura
            string parte1 = "<?xml version =\"1.0\" encoding=\"UTF-8\"?>" +
                "<MensajeADESFA>" +
                "<EncabezadoMensaje>" +
                "<TipoMsj>210</TipoMsj>" +
                "<CodAccion>290020</CodAccion>" +
                "<Rta>" +
                "<CodRtaGeneral>9999</CodRtaGeneral>" +
                "<Descripcion>Error</Descripcion>" +
                "</Rta>" +
                "</EncabezadoMensaje>";
            // The error text is placed inside Mensaje as it is; together with parte1 it forms a
            // reply with CodRtaGeneral 9999 that has the same layout as a server reply.
            string parte2 = "<EncabezadoReceta>" +
                "<RtaAdicional>" +
                "<Linea>" +
                "<Mensaje>" + error + "</Mensaje>" +
                "</Linea>" +
                "</RtaAdicional>" +
                "</EncabezadoReceta>" +
                "</MensajeADESFA>";

            // Exceptions from these writes are not caught here; a null path or a missing folder
            // goes back to the caller, which in most cases is itself a catch block.
            File.WriteAllText(this.pathRta, parte1 + parte2);
            // The backup adds a second section holding whatever respuesta contained at that
            // moment, which can be null or the raw server text depending on where the run stopped.
            File.WriteAllText(this.pathBkp, this.xml_string + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine +
                                              parte1 + parte2 + "-------------RESPUESTA 2------------" + this.respuesta);
        }

        // directorios
        private void definir_directorios(string idconv, string nombre)
        {
            // With adesfa "S" each agreement has its own subfolder, named by the value in
            // ClassSession.convenios whose key matches idconv, when it is authorised; any other
            // agreement uses the shared folders. If several keys match, the last one wins.
            if (ClassSession.adesfa == "S" && this.comprobar_convenio(idconv))
            {
                // Three separate scans over ClassSession.convenios set OPF, RTA and BKP. If no key
                // matches idconv, the path fields keep their earlier values, and pathIda is not
                // set in this branch.
                foreach (KeyValuePair<int, string> convenio in ClassSession.convenios)
                {
                    if (convenio.Key.ToString() == idconv)
                    {
                        // Example: idconv "123" with an entry 123 → "X" and nombre "receta1" gives
                        // ...\MIDERIO\Valida\X\OPF\receta1.pdf.
                        this.pathOpf = this.pathDirProg + @"\" + convenio.Value.ToString() + @"\OPF\" + nombre + ".pdf";
                    }
                }
                foreach (KeyValuePair<int, string> convenio in ClassSession.convenios)
                {
                    if (convenio.Key.ToString() == idconv)
                    {
                        this.pathRta = this.pathDirProg + @"\" + convenio.Value.ToString() + @"\RTA\" + nombre + ".xml";
                    }
                }
                foreach (KeyValuePair<int, string> convenio in ClassSession.convenios)
                {
                    if (convenio.Key.ToString() == idconv)
                    {
                        this.pathBkp = this.pathDirProg + @"\" + convenio.Value.ToString() + @"\BKP\" + nombre + "bkp.xml";
                    }
                }
            }
            else
            {
                // Without adesfa the folders are shared and sit directly under Valida. Example:
                // with nombre "receta1", Rta is written to ...\MIDERIO\Valida\RTA\receta1.xml.
                this.pathIda = string.Format(@"{0}\IDA", this.pathDirProg);
                // The same name goes into every path; the backup only adds the "bkp" suffix, e.g.
                // receta1bkp.xml.
                this.pathRta = string.Format(@"{0}\RTA\{1}.xml", this.pathDirProg, nombre);
                this.pathBkp = string.Format(@"{0}\BKP\{1}bkp.xml", this.pathDirProg, nombre);
                this.pathOpf = string.Format(@"{0}\OPF\{1}.pdf", this.pathDirProg, nombre);
            }
        }

        // comprobar el convenio
        private bool comprobar_convenio(string idconvenio)
        {
            // Linear scan that returns at the first entry whose position 2 equals the given id; an
            // empty table always gives false.
            foreach (KeyValuePair<int, List<string>> convenio in ClassSession.conveniosAut)
            {
                int idresp = convenio.Key;
                string idconv = convenio.Value[2].ToString();

                if (idconv == idconvenio)
                {
                    return true;
                }
            }

            return false;
        }

        // reemplaza los < y > por que si.
        private string arreglar_mayor_menos(string respuesta)
        {
            // agrego mayor  y menor a xml
            try
            {
                // If any replacement throws, the literal "error" is returned, and later steps work
                // on that text as the reply.
                string menormenor = respuesta;
                // This unescapes the reply, removes &#13; and line breaks, and drops a bare "<?xml
                // version="1.0"?>" declaration. The steps that follow rely on the unwrapped
                // single-line text.
                menormenor = menormenor.Replace("&lt;", "<");
                menormenor = menormenor.Replace("&#13;", "");
                menormenor = menormenor.Replace("&gt;", ">");
                menormenor = menormenor.Replace("<?xml version=\"1.0\"?>", "");
                menormenor = menormenor.Replace(Environment.NewLine, "");
                return menormenor;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al agregar mayor y menor a xml. Error :" + e.Message);
                return "error";
            }
        }

        // quita envoltura soap
        private string quitar_soap(string respuesta)
        {
            try
            {
                string version = "<?xml version=" + "\"" + "1.0" + "\"" + " encoding=" + "\"" + "UTF-8" + "\"" + "?>" + Environment.NewLine;

                // Cuts from "<MensajeADESFA" (which also allows attributes) up to just before its
                // closing tag, then adds a UTF-8 declaration in front and the closing tag at the
                // end. If either tag is missing, Substring throws and "error" is returned.
                var inicio1 = respuesta.IndexOf("<MensajeADESFA");
                var fin1 = respuesta.IndexOf("</MensajeADESFA>");
                var longitud1 = fin1 - inicio1;
                var respuesta_limpia = respuesta.Substring(inicio1, longitud1);

                // Envoltura
                string ultima = "<?xml version=" + "\"" + "1.0" + "\"" + " encoding=" + "\"" + "UTF-8" + "\"" + "?>" + Environment.NewLine + respuesta_limpia + "</MensajeADESFA>";

                // The result starts with the declaration, so the XmlDocument loads in later steps
                // read a complete document without the SOAP layers.
                return ultima;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al agregar envolturas a xml. Error :" + e.Message);
                return "error";
            }
        }

        // borra archivo
        public void borrar_xml(string FullPath)
        {
            // despues de ejecutar borro el archivo
            FileInfo InputFile = new FileInfo(FullPath);

            try
            {
                // TEXTO
                string mensaje = string.Format(Environment.NewLine + "ESPERANDO NUEVO ARCHIVO...." + Environment.NewLine);
                // The waiting message is written before the delete, so it appears even if the
                // delete then fails.
                cl_Observador.Frm_Main.Frm_Observador.escribir(mensaje);

                // Delete failures such as a locked file are logged by the catch and do not stop
                // the caller.
                InputFile.Delete();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Borrar XML: " + e.ToString());
            }
        }

        // convertidor de consulta 2.0 a dda todos ceros
        public void doscerotoddya()
        {
            // busca la ruta vieja
            string eldac = Convert.ToInt32(this.buscar_nodo("", this.xml_string, "Financiador", "Codigo")).ToString();
            // Convert.ToInt32 strips leading zeros, so "00444" is written into Validador/Nombre as
            // "444".
            string fuente = this.buscar_ruta_nodo("", this.xml_string, "Validador", "Nombre");
            this.xml_string = this.cambiar_un_nodo("", this.xml_string, fuente, eldac);
        }

        // tomar respuesta de dda y pasarla a 2.0
        public void ddyatodoscero()
        {
            // si esta prendido solgen, es que no requiere llave MIDERIO.
            if (this.solgen == false)
            {
                // Reverse of the request-side rewrite: Validador/Nombre gets "MIDERIO" and
                // Financiador/Codigo gets the current idconv, each through its own reload and
                // serialise pass.
                string fuente = this.buscar_ruta_nodo("", this.respuesta, "Validador", "Nombre");
                this.respuesta = this.cambiar_un_nodo("", this.respuesta, fuente, "MIDERIO");
                fuente = this.buscar_ruta_nodo("", this.respuesta, "Financiador", "Codigo");
                this.respuesta = this.cambiar_un_nodo("", this.respuesta, fuente, this.idconv);
            }
        }

        // quita el tag que se encarga de la declaracion del xml
        private XmlDocument quitar_declaracion(XmlDocument doc)
        {
            // A declaration can only be a direct child of the document, so only top-level nodes
            // are checked.
            foreach (XmlNode node in doc)
            {
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    doc.RemoveChild(node);
                }
            }

            return doc;
        }

        // buscar ruta de nodo en xml
        private string buscar_ruta_nodo(string path, string respuesta, string nodoPadre, string nodoHijo)
        {
            // nodo works as a stack of open element names written as "/A/B/C": a start tag pushes
            // "/Name" and an end tag pops it by removing its last occurrence.
            string nodo = "";
            string nomnodo = nodoPadre;

            // path
            XmlTextReader reader = new XmlTextReader(new StringReader(respuesta));
            reader.XmlResolver = null;

            // Two phases: first find the parent element by name, then, from that point on, find
            // the child by name. The path to the child is returned as soon as it is found.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.IsEmptyElement)
                    {
                    }
                    else
                    {
                        // Self-closing elements are skipped because they produce no end tag, so
                        // pushing them would leave the stack unbalanced.
                        nodo = nodo + "/" + reader.Name;
                    }
                }

                if (reader.NodeType == XmlNodeType.Element && reader.Name == nomnodo)
                {
                    // Once the parent is found, the search target switches to the child, which may
                    // be anywhere later in the document, not only inside the parent.
                    nomnodo = nodoHijo;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.IsEmptyElement)
                            {
                                Console.Write(reader.Name + "-asd");
                            }
                            else
                            {
                                nodo = nodo + "/" + reader.Name;
                            }
                        }

                        // Example: for <MensajeADESFA><EncabezadoMensaje><Prestador><Codigo>, the
                        // path returned is "/MensajeADESFA/EncabezadoMensaje/Prestador/Codigo".
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == nomnodo)
                        {
                            reader.Close();
                            return nodo;
                        }

                        if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            string nodoviejo = "/" + reader.Name;
                            nodo = this.ReplaceLastOccurrence(nodo, nodoviejo, "");
                        }
                    }
                }

                // Outer pop for end tags met while still looking for the parent.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    string nodoviejo = "/" + reader.Name;
                    nodo = this.ReplaceLastOccurrence(nodo, nodoviejo, "");
                }
            }

            reader.Close();

            // If the child is never found, every push has been popped by the end of a well-formed
            // document, so "" comes back; cuarto_paso_rtaValida relies on that empty value.
            return nodo; // argumento no encontrado
        }

        // para que el replace reemplace el ultimo elemento
        public string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            // Find must occur in Source: if LastIndexOf gives -1, Remove throws. Example: "/A/B/C"
            // with "/C" gives place 4 and the result "/A/B".
            int place = Source.LastIndexOf(Find);
            string result = Source.Remove(place, Find.Length).Insert(place, Replace);
            return result;
        }

        // para remplazar un valor en un nodo determinado. ojo que esto se hace con el nodo hijo. no padre
        // path del paquete
        // respuesta del validador q es un string pero es xml
        // ruta del nodo a cambiar, ej: /respuesta/codigo
        private string cambiar_un_nodo(string path, string respuesta, string ruta, string valor)
        {
            // se guarda el xml
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                doc.LoadXml(respuesta);
                // Ruta is an absolute path such as the one built by buscar_ruta_nodo;
                // SelectSingleNode takes the first node on it.
                XmlNode node = doc.SelectSingleNode(ruta);

                // A missing node is null here, and the exception leads to the "error" text being
                // returned instead of XML.
                node.InnerText = valor;

                //Generamos el xml en una string
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string xmlString = sw.ToString();

                return xmlString;
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("Error al cambiar_un_nodo xml. Error :" + e.Message);
                // Callers store this result directly in xml_string or respuesta, so on failure the
                // literal "error" replaces the document text.
                return "error";
            }
        }

        // buscar el ej RtaGeneral
        public string buscar_nodo(string path, string respuesta, string nodoPadre, string nodoHijo)
        {
            string nomnodo = nodoPadre;
            string nodo = "";

            // path
            XmlTextReader reader = new XmlTextReader(new StringReader(respuesta));
            reader.XmlResolver = null;

            // The child is searched for only after the first parent start tag, so an earlier child
            // of the same name is ignored.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == nomnodo)
                {
                    nomnodo = nodoHijo;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == nomnodo)
                        {
                            // Moves to the node after the child's start tag and takes its Value:
                            // the text for <Codigo>123</Codigo> gives "123", while a nested
                            // element or an empty element gives "".
                            reader.Read();
                            nodo += reader.Value;
                            reader.Close();
                            // After the reader is closed, the next outer Read returns false, so
                            // the loop ends with the first value found.
                            break;
                        }
                    }
                }
            }

            // "" means the parent or the child was not found; callers that pass it to
            // Convert.ToInt32 throw at that point.
            return nodo;
        }

        // agregar un nodo
        private XmlDocument agregar_nodo(string referencia, string nodo, string valor, XmlDocument doc)
        {
            XmlElement el = doc.CreateElement(nodo);
            el.InnerText = valor;

            // Uses the first element with the reference name anywhere in the document; if none
            // exists, Item(0) is null and AppendChild throws, which cuarto_paso_XmlValida reports
            // as error 1003.
            XmlNode referencia1 = doc.SelectNodes("//" + referencia).Item(0);
            referencia1.AppendChild(el);

            // The same document object is changed in place and returned, so callers can chain
            // calls by assigning the result.
            return doc;
        }
    }
}
