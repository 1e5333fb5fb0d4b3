/*
 * Validates a prescription XML file against an agreement's web validator, sends it and processes
 * the reply. primer_paso_XmlValida starts a chain in which each step method calls the next on
 * success, so the whole run happens inside that first call. The steps share state through instance
 * fields: file name, output paths, agreement number, the outgoing XML string and the reply string,
 * each rewritten in turn. Outgoing steps check the agreement and the pharmacy code, mark the
 * Terminal node, wrap the XML in a SOAP envelope and post it. Reply steps restore codes, remove
 * the marker, save the reply, build a voucher PDF when asked and write a backup. Most failures
 * write an error reply through ClassManejadorXml.generar_xml_error and end the chain, reporting
 * the time elapsed on a static stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Diagnostics;

namespace ClienteMiderio
{
    class ClassManejador20Convenios
    {
         /// <summary>
         /// Static, so every instance shares it; primer_paso_XmlValida restarts it, and each
         /// duration message reports seconds since that restart (milliseconds times 0.001, so 1530
         /// ms shows as 1.53).
         /// </summary>
         private static Stopwatch watch;

         // Atributos con valor por defecto 
         private string pathDirProg = ClassSession.path + "\\MIDERIO\\Valida";
         private string pathDirProg2 = ClassSession.path + "\\MIDERIO\\Itc";

         // Atributos con valor varible luego de arranque 
         private string pathIda ;
         /// <summary>
         /// Output locations set by definir_directorios from the agreement and the file name:
         /// pathRta receives the processed reply or an error reply, pathBkp the backup, pathOpf the
         /// voucher PDF.
         /// </summary>
         private string pathRta ;
         private string pathBkp ;
         private string pathOpf ;

         /// <summary>
         /// Path of the input file; cuarto_paso_XmlValida saves the marked XML over it and
         /// quinto_paso_rtaValida deletes it once the backup is written.
         /// </summary>
         private string _fullpath;
         /// <summary>
         /// Input file name with its last four characters removed; it names the reply, backup and
         /// PDF files.
         /// </summary>
         private string _nombreArchivo;

         private string _urlValidador;
         /// <summary>
         /// Financiador Codigo converted to a number and back, so it has no leading zeros; compared
         /// as a string against the authorised list and the folder keys.
         /// </summary>
         private string _idconvenio;
         /// <summary>
         /// Prestador Codigo as it came in the file, kept before that node is overwritten with the
         /// agreement code; used for the session check and restored into the reply.
         /// </summary>
         private string _codigoPami;
         /// <summary>
         /// Outgoing XML, replaced at each step: agreement number in Validador, agreement code in
         /// Prestador, Terminal marker added, declaration removed, then wrapped in the SOAP
         /// envelope.
         /// </summary>
         private string _xmlstring;
         private string _xmlstringRta;
         /// <summary>
         /// Raw result of the HTTP post; a value starting with "ErrorHttpPost" marks a failed post
         /// rather than a reply.
         /// </summary>
         private string _xmlstringRtaOriginal;
         /// <summary>
         /// Stays empty when no authorised entry matches the agreement number; shown in the
         /// progress window and passed to the PDF.
         /// </summary>
         private string _nombreConvenio = "";

         /// <summary>
         /// When viene_con_letra is true, primer_paso_rtaValida writes conv_con_letra into the
         /// reply's Financiador Codigo instead of _idconvenio; art is passed through to ClassPdf.
         /// </summary>
         private bool viene_con_letra = false;
         private string conv_con_letra = "";
         private bool art = false;

        /// <summary>
        /// Target for progress and error messages, written through
        /// Frm_Main.Frm_Observador.escribir.
        /// </summary>
        private ClassObservador cl_Observador;
        
        
        /// <summary>
        /// Only stores the observer; paths and XML are set by the first step.
        /// </summary>
        public ClassManejador20Convenios( ClassObservador ob)
        {
           
            cl_Observador = ob;

        }

        /// <summary>
        /// Entry point. name must end in a four-character extension: "receta.xml" becomes "receta";
        /// a name shorter than four characters makes Substring throw here, outside any catch in
        /// this class. The whole file is read before the chain continues.
        /// </summary>
        public void primer_paso_XmlValida(string name, string fullpath )
        {
            

             watch = Stopwatch.StartNew();

             _fullpath = fullpath;
             _xmlstring = File.ReadAllText(_fullpath); // extrae el xml del archivo
           
            
            _nombreArchivo = name.Substring(0, name.Length - 4);
            segundo_paso_XmlValida();
        }
        /// <summary>
        /// Reads both codes, sets output folders, rejects ART agreements, puts the agreement number
        /// in Validador Nombre, picks the production or test URL and the agreement code from the
        /// authorised list, then checks authorisation. Any exception in this body, including those
        /// raised by steps it calls that do not catch their own, ends in the 1003 reply below.
        /// </summary>
        public void segundo_paso_XmlValida()
        {
            try
            {
            
                    _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo"); // extrae el codigo del prestador
                    // Convert.ToInt32 then ToString drops leading zeros, so a Codigo of "0012"
                    // becomes "12". That normalised form is what gets matched against the
                    // authorised list, the folder keys and the reply. A non-numeric code throws
                    // here and the catch below answers error 1003.
                    _idconvenio = Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Financiador", "Codigo")).ToString(); // --> Determina el numero del convenio
                    // Must run before any error reply, since generar_xml_error writes to pathRta
                    // and pathBkp.
                    definir_directorios(_idconvenio, _nombreArchivo); // --> convenios y carpetas temporales
                    // Agreement numbers longer than three digits that start with "444" are ART:
                    // 444123 gets error 1015 and nothing is sent; "444" alone has length 3 and
                    // passes.
                    if (_idconvenio.Length > 3)
                    {
                        String cov = _idconvenio.Substring(0, 3);
                        if (cov == "444")
                        {
                            ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, ART en 2.0: " + _idconvenio);
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1015) Art en 2.0" + Environment.NewLine);
                            ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1015) Art en 2.0");
                            double timex2 = watch.ElapsedMilliseconds * 0.001;
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex2 + " segundos." + Environment.NewLine);
                            return;
                        }
                    }
                    string nodo_validador_path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Validador", "Nombre"); // encuentra el path del nodo del validador
                    // The Validador Nombre node now carries the agreement number instead of its
                    // original text.
                    _xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, nodo_validador_path, _idconvenio); // reemplaza el validador por el convenio


                    // Each entry's list is read by index: 1 code to send as Prestador Codigo, 2
                    // agreement number, 3 production URL, 4 name, 5 test URL. The loop does not
                    // stop at a match, so if two entries share a number the last one sets the URL
                    // and code.
                    foreach (KeyValuePair<int, List<String>> entry in ClassSession.conveniosAut) // --> Ubica el convenio en lista de autorizados
                    {
                        if (entry.Value[2].ToString() == _idconvenio) // --> Convenio autorizado
                        {

                            _nombreConvenio = entry.Value[4].ToString();

                            if (ClassSession.esTest) //es test?
                            {
                                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Modo Test" + Environment.NewLine);
                                _urlValidador = entry.Value[5].ToString(); // --> url test

                                // An empty test URL means no test endpoint for that agreement;
                                // error 1014 is written and the step returns before any post.
                                if (_urlValidador == "") // --> Convenios sin test aun
                                {
                                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Convenio sin test por el momento . Nro Convenio: " + _idconvenio);
                                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1014) Convenio sin test" + Environment.NewLine);
                                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", " -(Error:1014) Convenio sin test");
                                    double timex3 = watch.ElapsedMilliseconds * 0.001;
                                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex3 + " segundos." + Environment.NewLine);
                                    return;
                                }
                            }
                            else
                            {
                                _urlValidador = entry.Value[3].ToString(); // --> url produccion                                
                            }
                            // The agreement's own code replaces the pharmacy's Prestador Codigo in
                            // the outgoing XML; the pharmacy code survives only in _codigoPami.
                            String codigo_convenio_value = entry.Value[1].ToString();
                            String nodo_codigoconv_path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                            _xmlstring = ClassManejadorXml.cambiar_un_nodo("", _xmlstring, nodo_codigoconv_path, codigo_convenio_value); // reemplaza (Previo a la autorizacion una etapa de seguridad--> ver funcion buscar_ruta_nodo)
                        }
                    }

                    // Only a message; whether the request continues is decided by
                    // comprobar_convenio below, not by this lookup.
                    if (_nombreConvenio == "")
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio));
                    }
                    else
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : " + _nombreConvenio));
                    }

                    // Authorisation comes from ClassManejadorXml.comprobar_convenio; when it
                    // passes, control goes to the pharmacy code check.
                    if (ClassManejadorXml.comprobar_convenio(_idconvenio) == true) //-- ubica convenio autorizado
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Convenio Autorizado");
                        tercer_paso_XmlValida();
                        
                    }
                    else
                    {
                        ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Autorizado.Nro Convenio: " + _idconvenio);
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + Environment.NewLine);
                        ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1001) Convenio no Autorizado");
                        double timex4 = watch.ElapsedMilliseconds * 0.001;
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex4 + " segundos." + Environment.NewLine);

                    }


            }
            catch (Exception exception1003)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + exception1003.ToString());
                // Repeated here so the error reply has paths even when the exception came before
                // the first call above.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double timex6 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex6 + " segundos." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Compares the Prestador Codigo from the file with the session's pharmacy code as plain
        /// strings, so "012" and "12" differ. A mismatch gives error 1002 and stops; an exception
        /// is only logged, with no reply file written.
        /// </summary>
        public void tercer_paso_XmlValida()
        {
            //--- verifica que codigo corresponda al pamis.
            try
            {
                if (_codigoPami == ClassSession.cod_pami )
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Codigo Pami Correcto.");
                    cuarto_paso_XmlValida();

                }

                else
                {
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Codigo Incorrecto, Codigo pami (" + _codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + Environment.NewLine + "Codigo detectado: " + _codigoPami + Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    double timex5 = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex5 + " segundos." + Environment.NewLine);
                }

            }
            catch (Exception exception1002)
            {
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + exception1002.ToString());

            }
        }
        /// <summary>
        /// Parses the outgoing XML, removes its declaration and adds Bandera "Cliente" under
        /// Terminal, creating Terminal under EncabezadoMensaje first when the text has no
        /// "&lt;Terminal&gt;" tag. Parse or node failures give error 1003.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {
            //---quitar declaracion
            try
            {                    

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstring);
                doc = quitar_declaracion(doc);
                // Detection is a text search for the literal opening tag, not an XML query.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
                else
                {
                    // Terminal is created empty first so the next call has a parent for Bandera.
                    doc = agregar_nodo("EncabezadoMensaje", "Terminal", "", doc);
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);
                }
               
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                // The string copy, without declaration, is what gets wrapped next; the same
                // document is also saved over the input file.
                doc.WriteTo(xmlTextWriter);
                String XmlizedString = stringWriter.ToString();
                doc.Save(_fullpath);
                _xmlstring = XmlizedString;
                 quinto_paso_XmlValida();

            }
            catch (Exception exception1003)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + exception1003.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                double timex6 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex6 + " segundos." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Wraps the XML in a SOAP 1.1 envelope with a body element named validar. The inner
        /// declaration was removed earlier because an XML declaration may appear only at the very
        /// start of a document, which here is the envelope's own.
        /// </summary>
        public void quinto_paso_XmlValida()
        {
            try
            {
                //INSERTAR-ENVOLTURA
                String pri = "<?xml version=" + '"' + "1.0" + '"' + " encoding=" + '"' + "UTF-8" + '"' + "?>" + Environment.NewLine;
                String sec = "<soapenv:Envelope xmlns:soapenv=" + '"' + "http://schemas.xmlsoap.org/soap/envelope/" + '"' + Environment.NewLine + "xmlns:xsd=" + '"' + "http://www.w3.org/2001/XMLSchema" + '"' + Environment.NewLine + "xmlns:xsi=" + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + ">" + Environment.NewLine;
                String ter = "<soapenv:Body>" + Environment.NewLine;
                String cuar = pri + sec + ter + "<validar>";
                String fin = "</validar></soapenv:Body></soapenv:Envelope>";
                String resto = "";
                resto += cuar;
                resto += _xmlstring;
                resto += fin;
                _xmlstring = resto;
                sexto_paso_XmlValida();
            }
            catch (Exception exception1004)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + exception1004.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                double timex7 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex7 + " segundos." + Environment.NewLine);
            }
        }
        /// <summary>
        /// Posts the envelope to the URL chosen in segundo_paso_XmlValida. A failed request is
        /// expected to come back as text starting with "ErrorHttpPost", which the next step checks;
        /// only an exception lands in 1005.
        /// </summary>
        public void sexto_paso_XmlValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Envio de validación..");
              _xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();
            primer_paso_rtaValida();
           
            }
            catch (Exception exception1005)
            {
                ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + exception1005.Message.ToString());
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                double timex8 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex8 + " segundos." + Environment.NewLine);
                
            }
        }
        /// <summary>
        /// Splits a failed post from a reply. "ErrorHttpPost" has 13 characters, so Substring(13)
        /// shows what follows it: "ErrorHttpPost: timeout" prints ": timeout". A reply is
        /// unescaped, stripped of its SOAP wrapper and gets its Financiador Codigo set before the
        /// next step.
        /// </summary>
        public void primer_paso_rtaValida()
        {
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double timex9 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex9 + " segundos." + Environment.NewLine);

            }
            else
            {
                try
                {
                    _xmlstringRta = _xmlstringRtaOriginal;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Envio Correcto." + Environment.NewLine);

                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta); // ajusta &lt; --> ;
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);

                    if (viene_con_letra == true)
                    {
                        String nodo_codigo_financ = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                        _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", _xmlstringRta, nodo_codigo_financ, conv_con_letra);
                    }
                    else
                    {
                        //CORRECCION BUG NUMERO DE OBRA SOCIAL, PROBLEMA PARTICULAR EN UN CONVENIO (VALIDADOR)
                        String nodo_codigo_financ = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                        // The reply's Financiador Codigo is set to the normalised agreement number
                        // taken from the request, whatever the validator returned there.
                        _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("", _xmlstringRta, nodo_codigo_financ, _idconvenio);
                    }


                    segundo_paso_rtaValida();
                }
                catch (Exception exception1011)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + exception1011.Message + Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + Environment.NewLine);
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    double timex10 = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex10 + " segundos." + Environment.NewLine);
                }
                
            }
        }
        /// <summary>
        /// Puts the pharmacy's own code back into the reply's Prestador Codigo, removes the client
        /// marker and saves the reply to pathRta. If either node path is not found,
        /// SelectSingleNode gives null and the resulting exception becomes error 1007.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {


                String nodo_codigo_path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Prestador", "Codigo"); // encuentra path al nodo Codigo del prestador
                String nodo_terminal_path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");
                //se agrego el codigo pami por que la respuesta del convenio es el codigo de la farmacia con marca wild
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstringRta);
                XmlNode nodoCodigo = doc.SelectSingleNode(nodo_codigo_path);
                // The outgoing request carried the agreement code in this node; the saved reply
                // gets the pharmacy code from the input file.
                nodoCodigo.InnerText = _codigoPami; // ingresa el codigo de pami en node correspondiente

                // The client marker added before sending is removed only if the reply echoes it
                // back. The Terminal node goes with it only when the marker was all it held, so one
                // that came in the original file keeps its data.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>")) // elimina la marca del cliente
                {
                    XmlNode nodoTerminal = doc.SelectSingleNode(nodo_terminal_path);
                    nodoTerminal.RemoveChild(nodoTerminal.SelectSingleNode("Bandera"));
                    if (!nodoTerminal.HasChildNodes) nodoTerminal.ParentNode.RemoveChild(nodoTerminal);
                }

                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                doc.WriteTo(xmlTextWriter);
                String XmlizedString = stringWriter.ToString();
                // This file at pathRta is the reply; error replies from earlier steps use the same
                // path.
                doc.Save(pathRta); // genero el xml de respuesta, en su path correspondiente
                _xmlstringRta = XmlizedString;
                tercer_paso_rtaValida();

            }
            catch (Exception exception1007)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + exception1007.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                double timex12 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex12 + " segundos." + Environment.NewLine);
             
            }
        }
        /// <summary>
        /// Reads tags by string positions instead of parsing. For CodAccion a missing tag gives
        /// IndexOf -1, so f is -1 + 11 = 10, g is -1 and h2 is negative, leaving codAccion empty.
        /// </summary>
        public void tercer_paso_rtaValida()
        {

            //Voucher y Tickets
            int f = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int g = _xmlstringRta.IndexOf("</CodAccion>");
            int h2;
            h2 = g - f;

            String codAccion = h2 < 0 ? "" : _xmlstringRta.Substring(f, h2);//codigo que informa que es voucher-ticket, vacio si no viene

            try
            {
                // CodRtaGeneral has no such guard: if absent, a is 15, b is -1, c is -16 and
                // Substring throws into the 1008 catch.
                int a = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int b = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int c;
                c = b - a;

                String codRtaGeneral = _xmlstringRta.Substring(a, c);

                // A voucher/ticket PDF is built only when the general answer is "0" and the action
                // code is exactly "290020".
                if (codRtaGeneral == "0")
                {
                    if (codAccion == "290020")
                    {

                        ClassPdf pdff = new ClassPdf(_xmlstringRta, _nombreArchivo, pathOpf, this._nombreConvenio, art); //--> clase generacion pdf voucher-ticket

                        pdff.crear_boucher();

                        // Printing happens only when the session's imprimir setting is "S", and
                        // uses the PDF just written to pathOpf.
                        if (ClassSession.imprimir == "S")
                        {
                            ClassUtilidades.PrintPDF(pathOpf);
                        }

                    }
                }
                cuarto_paso_rtaValida();



            }
            catch (Exception exception1008)
            {
                ClassLogs.StgrabarError("(Error:1008) Error al generar o descargar Voucher/Ticket. " + exception1008.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                // Even when the voucher fails, the chain continues so the answer is shown and the
                // backup written.
                cuarto_paso_rtaValida();
                double timex14 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + timex14 + " segundos." + Environment.NewLine);
            }



        }
        /// <summary>
        /// Shows the reply's Rta Descripcion and Mensaje and, when CodRtaGeneral is not "0", every
        /// RtaAdicional Linea as an error list, then reports the total time and goes to the backup
        /// step. A missing CodRtaGeneral makes Substring throw into the 1009 catch, which skips the
        /// backup.
        /// </summary>
        public void cuarto_paso_rtaValida()
        {
            try
            {

                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de validación..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "Respuesta del servidor"));
                String rr = Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Descripcion") + Environment.NewLine + "-" + ClassManejadorXml.buscar_nodo("", this._xmlstringRta, "Rta", "Mensaje") + Environment.NewLine;
                cl_Observador.Frm_Main.Frm_Observador.escribir(rr);


                //Extrae errores
                String xpathErrores = ClassManejadorXml.buscar_ruta_nodo("", this._xmlstringRta, "RtaAdicional", "Linea");
                int a = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int b = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int c;
                c = b - a;

                String codRtaGeneral = _xmlstringRta.Substring(a, c);
                if (codRtaGeneral != "0")
                {
                    // An empty path from buscar_ruta_nodo means no Linea node was located, so no
                    // list is shown.
                    if (xpathErrores != "")
                    {
                        String empaquetadoMensajes = "";

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(this._xmlstringRta);

                        // All nodes matching the path are listed, one line each, prefixed with
                        // "-".
                        XmlNodeList nodeListEntries = doc.SelectNodes(xpathErrores);
                        empaquetadoMensajes += "Errores:" + Environment.NewLine;
                        foreach (XmlNode xn in nodeListEntries)
                        {
                            empaquetadoMensajes += "-" + xn.InnerText + Environment.NewLine;
                        }

                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + empaquetadoMensajes);

                    }


                }


                double timex15 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + timex15 + " segundos." + Environment.NewLine);
                quinto_paso_rtaValida();


            }
            catch (Exception exception1009)
            {
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + exception1009.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
            }



        }
        /// <summary>
        /// Writes the sent envelope and the processed reply into one backup file, separated by a
        /// marker line, then deletes the input file.
        /// </summary>
        public void quinto_paso_rtaValida()
        {
            try
            {
                // Creo un bkp de envio y recibo
                File.WriteAllText(pathBkp, _xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + _xmlstringRta);
                // Runs only after the backup is written, since a write failure throws first and
                // skips the deletion.
                ClassManejadorXml.borrar_xml(_fullpath); // termine de enviar, elimino archivo de IDA
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");

            }
            catch (Exception exception1010)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + exception1010.Message + Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        /// <summary>
        /// The three loops each scan the whole map; if no key matches, those paths are not assigned
        /// and keep any value from an earlier call. The parameter shadows the field of the same
        /// name.
        /// </summary>
        private void definir_directorios(String _idconvenio, String nombre)
        {
            // With adesfa "S", each agreement has its own subfolder named by its entry in
            // ClassSession.convenios. For example, agreement 12 mapped to "X" gives
            // ...\MIDERIO\Valida\X\RTA\<nombre>.xml. An agreement that is not authorised has no
            // such folder and uses the shared ones.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio)) // -> handle for validators
            {
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) // -> validator name and number
                {
                    if (entry.Key.ToString() == _idconvenio)
                    {
                        pathOpf = pathDirProg + @"\" + entry.Value.ToString() + @"\OPF\" + nombre + ".pdf";
                    }
                }
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) // -> validator name and number
                {
                    if (entry.Key.ToString() == _idconvenio)
                    {
                        pathRta = pathDirProg + @"\" + entry.Value.ToString() + @"\RTA\" + nombre + ".xml";
                    }
                }
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) // -> validator name and number
                {
                    if (entry.Key.ToString() == _idconvenio)
                    {
                        pathBkp = pathDirProg + @"\" + entry.Value.ToString() + @"\BKP\" + nombre + "bkp.xml";
                    }
                }
            }
            else // older validator handle (10) (only one)
            {

                // Shared folders directly under Valida: nombre "receta" gives RTA\receta.xml,
                // BKP\recetabkp.xml and OPF\receta.pdf.
                pathIda = String.Format(@"{0}\IDA", this.pathDirProg);
                pathRta = String.Format(@"{0}\RTA\{1}.xml", this.pathDirProg, nombre);
                pathBkp = String.Format(@"{0}\BKP\{1}bkp.xml", this.pathDirProg, nombre);
                pathOpf = String.Format(@"{0}\OPF\{1}.pdf", this.pathDirProg, nombre);

            }
        }

        /// <summary>
        /// Removes the XML declaration so the document can sit inside the SOAP envelope; returns
        /// the same document instance it was given.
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
        /// Appends a new element named nodo, with text valor, as the last child of the first
        /// element named referencia anywhere in the document. If none exists, Item(0) is null and
        /// AppendChild throws, which the caller turns into error 1003. Returns the same instance.
        /// </summary>
        private XmlDocument agregar_nodo(String referencia, String nodo, String valor, XmlDocument doc)
        {

            XmlElement element1 = doc.CreateElement(nodo);
            element1.InnerText = valor;  // Here you define the element content
            XmlNode ParentNode = doc.SelectNodes("//" + referencia).Item(0);
            ParentNode.AppendChild(element1);
            return doc;

        }



    }
}
