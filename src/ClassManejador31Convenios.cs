/*
 * Takes one claim XML file from disk, checks its financier and provider codes against the session,
 * sends it as a SOAP request over HTTP and turns the answer into a response file, a backup and a
 * PDF voucher for approved claims. Control runs as a chain: primer_paso_XmlValida reads the file
 * and each step calls the next at its end, through the six request steps and then the five answer
 * steps, so only the first call is needed to start the work. The steps share state through
 * instance fields: the claim text is rewritten in _xmlstring, the answer in _xmlstringRta, and the
 * output paths are set by definir_directorios. Most rejections and failures end the chain by
 * giving the error XML to the RTA and BKP paths, deleting the input file and writing the elapsed
 * time to the observer window; a voucher failure (1008) is only reported and the chain goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Xml;
using System.Diagnostics.Eventing.Reader;
using System.Net;

namespace ClienteMiderio
{
    /// <summary>
    /// Every step reads and overwrites the same fields, so one instance carries one claim from
    /// start to end, and starting another file on it replaces that state.
    /// </summary>
    class ClassManejador31Convenios
    {
        // Lógica principal para clientes que trabajan con la versión 3.1 de metodo HTTP

        private static Stopwatch watch; //para medir tiempos
        /// <summary>
        /// Used only to reach Frm_Main.Frm_Observador, where every step writes its progress and
        /// error lines.
        /// </summary>
        private ClassObservador cl_Observador; //instancia de la clase de ObservadorOFP, tiene la logica de archivos

        private string pathIda;
        /// <summary>
        /// pathRta, pathBkp and pathOpf stay null until definir_directorios runs; every error exit
        /// writes to pathRta and pathBkp, and approved vouchers go to pathOpf.
        /// </summary>
        private string pathRta;
        private string pathBkp;
        private string pathOpf;
        /// <summary>
        /// Root under the session path for the RTA, BKP and OPF folders, with a subfolder per
        /// convenio below it when definir_directorios chooses one.
        /// </summary>
        private string pathDirProg = ClassSession.path + "\\MIDERIO\\Valida";
        private string pathDirProg2 = ClassSession.path + "\\MIDERIO\\Itc";

        private string _fullpath;
        private string _nombreArchivo;
        private string _urlValidador;
        private string _idconvenio;
        /// <summary>
        /// Kept as read from the file, before segundo_paso_XmlValida swaps the code in the XML, so
        /// it can be compared with the session and written back into the answer.
        /// </summary>
        private string _codigoPami;
        /// <summary>
        /// Holds the claim text as it moves through the steps: read from disk, with the provider
        /// code swapped, with the Bandera mark and without declaration, then inside the SOAP
        /// envelope. Backup and error files get whichever form it has when they are written.
        /// </summary>
        private string _xmlstring;

        /// <summary>
        /// Left empty when no authorised entry matches; segundo_paso_XmlValida tests for the empty
        /// string after its loop.
        /// </summary>
        private string _nombreConvenio = "";

        private string _xmlstringRta;
        /// <summary>
        /// Raw text returned by the HTTP post, kept apart from _xmlstringRta so the failure prefix
        /// can be checked before any cleanup.
        /// </summary>
        private string _xmlstringRtaOriginal;

        //Por si Pami nos manda un error en la forma de enviar el xml y hay que arreglarlo
        private bool viene_con_letra = false;
        private string conv_con_letra = "";

        public ClassManejador31Convenios(ClassObservador ob)
        {
            cl_Observador = ob;
        }

        /// <summary>
        /// Entry point of the chain. The last four characters of name are cut, so "receta.xml"
        /// gives "receta" as the base of every output name. These lines run outside any try, so an
        /// unreadable file or a name shorter than four characters throws to the caller before any
        /// error XML exists.
        /// </summary>
        public void primer_paso_XmlValida(string name, string fullpath)
        {
            watch = Stopwatch.StartNew();
            _fullpath = fullpath;
            _xmlstring = File.ReadAllText(_fullpath);
            _nombreArchivo = name.Substring(0, name.Length - 4);
            segundo_paso_XmlValida();
        }

        /// <summary>
        /// Finds the convenio in the session list, picks its URL and swaps the provider code, then
        /// goes one of three ways: not detected (1012), not authorised (1001), or on to the
        /// provider check. Any exception thrown in here is reported as 1003.
        /// </summary>
        public void segundo_paso_XmlValida()
        {
            try
            {
                //leemos el nodo del Financiador y controlamos que este entre los autorizados
                _codigoPami = ClassManejadorXml.buscar_nodo("", _xmlstring, "Prestador", "Codigo");
                // Text that is not a whole number makes Convert.ToInt32 throw FormatException,
                // which the catch below reports as 1003.
                _idconvenio = Convert.ToInt32(ClassManejadorXml.buscar_nodo("", _xmlstring, "Financiador", "Codigo")).ToString(); //Con convert quito los ceros de la izquierda


                //A veces viene 444+Idconvenio, lo detectamos y lo quitamos para que funcione el bloque siguiente
                if (_idconvenio.Length > 3)
                {
                    // For "444123" the first three characters are "444" and removing them leaves
                    // "123"; a code of exactly "444" is kept, since the length test needs more
                    // than three characters.
                    string comparador = _idconvenio.Substring(0, 3);
                    if (comparador == "444") { _idconvenio = _idconvenio.Remove(0, 3); }
                }

                //definimos directorios que van a recibir el OPF y Rta
                definir_directorios(_idconvenio, _nombreArchivo);



                // Each entry's list is read by position: [1] geographic code, [2] convenio id
                // compared with _idconvenio, [3] production URL, [4] name, [5] test URL. The loop
                // does not stop at a match, so when several entries share an id the last one sets
                // the name and URL.
                foreach (KeyValuePair<int, List<string>> entry in ClassSession.conveniosAut)
                {
                    if (entry.Value[2].ToString() == _idconvenio)
                    {
                        _nombreConvenio = entry.Value[4].ToString();
                        //En modo test se usa la url de test del convenio; en produccion la url de produccion
                        if (ClassSession.esTest)
                        {
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Modo Test" + Environment.NewLine);

                            _urlValidador = entry.Value[5].ToString();
                            // The return below ends the whole method, so in test mode a convenio
                            // without a test URL never reaches the detection and authorisation
                            // checks after the loop.
                            if (_urlValidador == "")
                            {
                                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1014) Convenio sin test" + Environment.NewLine);
                                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Convenio sin test por el momento . Nro Convenio: " + _idconvenio);

                                // The error XML is given the claim text held in memory in
                                // _xmlstring, so deleting the input file right after loses nothing
                                // that call needs.
                                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", " - (Error:1014) Convenio sin test");
                                ClassManejadorXml.borrar_xml(_fullpath);
                                var ts2 = watch.ElapsedMilliseconds * 0.001;
                                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
                                return;
                            }
                        }
                        else
                        {   //Estamos en produccion. solo hacemos algo si detectamos un convenio autorizado
                            _urlValidador = entry.Value[3].ToString();
                        }

                        //cambiamos el codigo del prestador del xml por el codigo geografico del convenio. Solo se hace al cliente,no tocar momento de pedido de voucher
                        string codigoGeografico = entry.Value[1].ToString();
                        // The Prestador/Codigo path is looked up in the current text and that
                        // node's value replaced, so the request carries the convenio's geographic
                        // code instead of the provider code read earlier.
                        string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstring, "Prestador", "Codigo");
                        _xmlstring = ClassManejadorXml.cambiar_un_nodo("",_xmlstring, path, codigoGeografico);
                    }
                }
                



                // An empty name means no entry in the session list matched the normalised id, in
                // either mode.
                if (_nombreConvenio=="")
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine+"-Convenio : No detectado. Codigo erroneo: " + _idconvenio));
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "(Error:1012) Convenio no Detectado" + Environment.NewLine);
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Detectado.Nro Convenio: " + _idconvenio);

                    //generamos xml de error
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1012) Convenio no Detectado");
                    ClassManejadorXml.borrar_xml(_fullpath);
                    var ts2 = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "-Convenio : "+_nombreConvenio ));
                    // A convenio found in the list must also pass comprobar_convenio before the
                    // provider check runs; failing it gives error 1001.
                    if (ClassManejadorXml.comprobar_convenio(_idconvenio))
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Convenio Autorizado");
                        tercer_paso_XmlValida();
                    }
                    else
                    {
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + Environment.NewLine);
                        ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Convenio no Autorizado.Nro Convenio: " + _idconvenio);

                        //generamos xml de error
                        ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1001) Convenio no Autorizado");
                        ClassManejadorXml.borrar_xml(_fullpath);
                        var ts2 = watch.ElapsedMilliseconds * 0.001;
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
                    }
                }   
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, " + e.ToString());
                // Paths are set again because the exception may come before the first
                // definir_directorios call, for example from Convert.ToInt32, and the error XML
                // needs pathRta and pathBkp.
                definir_directorios(_idconvenio, _nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }
        }


        /// <summary>
        /// Lets the claim go on only when its provider code, as read from the file, equals the code
        /// of the pharmacy in session. The test is exact string equality, so "012" and "12" differ.
        /// </summary>
        public void tercer_paso_XmlValida()
        {
            try
            {
                //Verificamos que sea un xml con el código que es
                if (_codigoPami == ClassSession.cod_pami)
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Codigo Pami Correcto.");
                    cuarto_paso_XmlValida();
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + Environment.NewLine + "Codigo detectado: " + _codigoPami + Environment.NewLine);
                    ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Receta no enviada, Codigo Incorrecto, Codigo pami (" + _codigoPami + ") diferente a la farmacia en sesión(" + ClassSession.cod_pami + ").");

                    //generamos xml de error
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");
                    ClassManejadorXml.borrar_xml(_fullpath);
                    var ts2 = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, " + e.ToString());
            }
        }

        /// <summary>
        /// Marks the claim as sent by this client with Bandera "Cliente" under Terminal and drops
        /// the XML declaration, so the text can later sit inside the SOAP body, where a second
        /// declaration would not be valid XML.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {  
            try
            {
                XmlDocument xmlDoc1 = new XmlDocument();
                xmlDoc1.LoadXml(_xmlstring);
                xmlDoc1 = quitar_declaracion(xmlDoc1);


                //verificamos si ya esta la marca. En caso de repetir envio fallido se puede dar.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    xmlDoc1 = agregar_nodo("Terminal", "Bandera", "Cliente", xmlDoc1);
                }
                else
                {
                    xmlDoc1 = agregar_nodo("EncabezadoMensaje", "Terminal", "", xmlDoc1);
                    xmlDoc1 = agregar_nodo("Terminal", "Bandera", "Cliente", xmlDoc1);
                }

                //escribimos el xml avisando que fuimos nosotros
                StringWriter sw = new StringWriter();
                // Since the declaration node was removed, the serialised string starts at the root
                // element, ready to be wrapped by quinto_paso_XmlValida.
                XmlTextWriter xw = new XmlTextWriter(sw);
                xmlDoc1.WriteTo(xw); //convertimos a string
                string aux = sw.ToString();

                // The marked document is also written over the input file, so a later run on the
                // same file finds the Terminal element already there.
                xmlDoc1.Save(_fullpath); //guardamos el xml
                _xmlstring = aux;
                quinto_paso_XmlValida();
            }
            catch (Exception e)
            {
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);
                ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + e.Message);

                //generamos xml de error
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }
        }

        public void quinto_paso_XmlValida()
        {
            try
            {
                //agregamos las envolturas soap
                string firstLine = "<?xml version=" + '"' + "1.0" + '"' +" encoding="+ '"' + "UTF-8" + '"'+ "?>" +  Environment.NewLine;
                string secondLine = "<soapenv:Envelope xmlns:soapenv=" + '"' + "http://schemas.xmlsoap.org/soap/envelope/" + '"' + Environment.NewLine +
                    "xmlns:xsd=" + '"' + "http://www.w3.org/2001/XMLSchema" + '"' + Environment.NewLine +
                    "xmlns:xsi=" + '"' + "http://www.w3.org/2001/XMLSchema-instance" + '"' + ">" + Environment.NewLine;
                string thirdLine = "<soapenv:Body>" + Environment.NewLine;
                string downFirstSoapLine = firstLine + secondLine + thirdLine + "<validar>";
                string downEndSoapLine = "</validar></soapenv:Body></soapenv:Envelope>";
                
                string xmlreplaced = "";
                xmlreplaced += downFirstSoapLine;
                xmlreplaced += _xmlstring;
                xmlreplaced += downEndSoapLine;
                
                // From here on _xmlstring is the full SOAP request, and that is what the error and
                // backup files record.
                _xmlstring = xmlreplaced;
                sexto_paso_XmlValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + e.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + Environment.NewLine );
                
                //generamos xml de error
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }

        }

        /// <summary>
        /// Posts the SOAP text to the URL chosen in segundo_paso_XmlValida and passes the returned
        /// text to primer_paso_rtaValida, which checks it for the ErrorHttpPost prefix; an
        /// exception thrown here is reported as 1005.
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
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + Environment.NewLine);

                //generamos xml de error
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }

        }

        /// <summary>
        /// Separates an HTTP failure from a real answer, cleans the answer into plain XML and hands
        /// it to segundo_paso_rtaValida; a failure here is reported as 1006 and a cleanup error as
        /// 1011.
        /// </summary>
        public void primer_paso_rtaValida()
        {
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                //detectamos error de http
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // "ErrorHttpPost" has 13 characters, so Substring(13) shows only the text that
                // follows that prefix.
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13)+Environment.NewLine);

                //generamos xml de error
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }
            else
            {
                //Nueva version 10/03/21 - nos avisan que viene de otra forma la respuesta

                try
                {
                    _xmlstringRta = _xmlstringRtaOriginal;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Envio Correcto." + Environment.NewLine);
                    // The answer goes through arreglar_mayor_menos and then quitar_soap; the later
                    // steps load the result with XmlDocument and search it for tags, so it must
                    // come out of these two calls as plain XML.
                    _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                    _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);

                    //verificamos si hay que restaurar el codigo de convenio original
                    if (viene_con_letra)
                    {
                        //rescribimos el xml de respuesta
                        string path = "";
                        path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Financiador", "Codigo");
                        _xmlstringRta = ClassManejadorXml.cambiar_un_nodo("",_xmlstringRta, path, conv_con_letra);
                    }

                    segundo_paso_rtaValida();
                }
                catch (Exception e)
                {
                    ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + e.Message + System.Environment.NewLine);
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + Environment.NewLine);
                    //generamos xml de error
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");
                    ClassManejadorXml.borrar_xml(_fullpath);
                    var ts2 = watch.ElapsedMilliseconds * 0.001;
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Restores the answer for the caller's software: the provider code goes back to
        /// _codigoPami, which undoes the geographic code set before sending, the client mark is
        /// removed and the result is saved as the RTA file. A Prestador/Codigo path that selects no
        /// node leaves node null and throws, giving error 1007.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {   //buscamos el nodo con el cod pami
                string pathMarca = ClassManejadorXml.buscar_ruta_nodo("",_xmlstringRta, "Prestador", "Codigo");
                XmlDocument xmlDoc1 = new XmlDocument();
                xmlDoc1.LoadXml(_xmlstringRta);
                XmlNode node = xmlDoc1.SelectSingleNode(pathMarca);
                node.InnerText = _codigoPami;


                // Both paths are looked up in the text before any node is removed, so they still
                // match the loaded document when SelectSingleNode uses them.
                string path = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");
                string pathMarca2 = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Terminal", "Bandera");

                // Only answers that carry the Bandera "Cliente" mark are cleaned: the mark is
                // removed, and the Terminal node too when the mark was all it held, which undoes
                // what cuarto_paso_XmlValida added and keeps a Terminal of the claim's own.
                if (_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {
                    XmlNode node2 = xmlDoc1.SelectSingleNode(path);
                    XmlNode node3 = xmlDoc1.SelectSingleNode(pathMarca2);
                    node3.ParentNode.RemoveChild(node3);
                    if (!node2.HasChildNodes) node2.ParentNode.RemoveChild(node2);
                }


                //convertimos a string para hacer el replace
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xmlDoc1.WriteTo(xw); //convertimos a string
                string aux = sw.ToString();

                // The answer file goes to pathRta, and its string form carries on in _xmlstringRta
                // for the next steps.
                xmlDoc1.Save(pathRta); //guardamos el xml
                _xmlstringRta = aux;
                tercer_paso_rtaValida();
                
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + Environment.NewLine);
                //generamos xml de error
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");
                ClassManejadorXml.borrar_xml(_fullpath);
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Reads CodAccion and CodRtaGeneral from the answer text. For a general code "0" and
        /// action "290020", a PDF voucher is downloaded for convenio "500807" and built locally for
        /// any other. Both catches also call cuarto_paso_rtaValida, so the answer is always shown.
        /// </summary>
        public void tercer_paso_rtaValida()
        {
            // Reads the text between the first pair of CodAccion tags. For
            // "<CodAccion>290020</CodAccion>", posIni is the tag index plus 11 and the length is
            // 6. An answer without the tag gives an empty action.
            int posIni = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int posFin = _xmlstringRta.IndexOf("</CodAccion>");
            int expLen = posFin - posIni;
            string accion = expLen < 0 ? "" : _xmlstringRta.Substring(posIni, expLen);


            try

            {
                // Unlike CodAccion, this value has no fallback: with the tag missing, posIni2 is
                // -1 + 15 = 14 and posFin2 is -1, so the length is -15 and Substring throws into
                // the catch.
                int posIni2 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int posFin2 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int expLen2 = posFin2 - posIni2;
                string codGeneral = _xmlstringRta.Substring(posIni2, expLen2);


                // Vouchers are made only when the general code is exactly "0"; any other code goes
                // straight to cuarto_paso_rtaValida, which lists the rejection lines.
                if (codGeneral == "0")
                {
                    if (_idconvenio == "500807")
                    {
                        // A download or print failure is caught here and reported as 1008, and
                        // control then reaches cuarto_paso_rtaValida as it would after a success.
                        try
                        {
                            // In test mode this convenio gets no voucher at all, as the local
                            // builder is only in the else branch below.
                            if (!ClassSession.esTest) //si no es test y es aprobada bajamos el pdf
                            {
                                if (accion == "290020") //Aprobada
                                {
                                    string url = ClassManejadorXml.url(_xmlstringRta); //obtenemos url del opf en el xml de respuesta
                                    WebClient client = new WebClient();
                                    client.Headers.Add("User-Agent: Other"); //Debemos ponerlo para que el servicio nos deje descargar el archivo
                                    client.DownloadFile(url, pathOpf); //descargamos el pdf y lo guardamos en la ruta ya dada

                                    // Printing happens only when the session flag is exactly "S",
                                    // and it reads the PDF already saved at pathOpf.
                                    if (ClassSession.imprimir == "S")
                                    {
                                        ClassUtilidades.PrintPDF(pathOpf);
                                    }
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            ClassLogs.StgrabarError("Error al bajar pdf"+exp.Message );
                            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                        }
                    }
                    else {
                        if (accion == "290020") //Aprobada
                        {
                            // Other convenios get their voucher built from the answer text, the
                            // file name and the convenio name, with pathOpf as the target, the
                            // same path printed below.
                            ClassPdf p = new ClassPdf(_xmlstringRta, _nombreArchivo, pathOpf, _nombreConvenio, true);
                            p.crear_boucher();

                            if (ClassSession.imprimir == "S")
                            {
                                ClassUtilidades.PrintPDF(pathOpf);
                            }
                        }

                    }
                }
                cuarto_paso_rtaValida();
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1008) Error al generar o descargar Voucher/Ticket. " + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);
                cuarto_paso_rtaValida();
            }
        }

        /// <summary>
        /// Shows the answer to the user: Descripcion and Mensaje from Rta, and for a general code
        /// other than "0" every RtaAdicional/Linea as an error list. It then reports the total time
        /// and hands over to quinto_paso_rtaValida for the backup.
        /// </summary>
        public void cuarto_paso_rtaValida()
        {
            try
            {
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami , "Respuesta de validación..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(string.Format(Environment.NewLine + "Respuesta del servidor"));
                //vemos el estado del envio del xml
                string descripcion = ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Descripcion");
                string mensaje = ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Mensaje");
                string aux = Environment.NewLine + "-Resultado: " + descripcion + Environment.NewLine + "-" + mensaje + Environment.NewLine;
                cl_Observador.Frm_Main.Frm_Observador.escribir(aux);

                // An empty path means the answer has no rejection lines, and the error list below
                // is skipped.
                string nodoMotivoRechazo = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "RtaAdicional", "Linea");

                //Buscamos si hubo problemas de respuesta
                int posIni2 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int posFin2 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int expLen2 = posFin2 - posIni2;
                string codGeneral = _xmlstringRta.Substring(posIni2, expLen2);

                if (codGeneral != "0")
                {
                    if (nodoMotivoRechazo != "")
                    {
                        string resultado = "";
                        XmlDocument xmlDoc1 = new XmlDocument();
                        xmlDoc1.LoadXml(_xmlstringRta);
                        XmlNodeList nodeList = xmlDoc1.SelectNodes(nodoMotivoRechazo);
                        resultado = resultado + "Errores:" + Environment.NewLine;
                        // Two Linea nodes with "A" and "B" give "Errores:", "-A" and "-B" on
                        // separate lines.
                        foreach (XmlNode node in nodeList) { resultado = resultado + "-" + node.InnerText + Environment.NewLine; }
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + resultado);
                    }
                }

                var ts = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + ts + " segundos." + Environment.NewLine);

                quinto_paso_rtaValida();
            }
            catch (Exception e)
            {
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + Environment.NewLine);                
                ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + e.Message + System.Environment.NewLine);
                ClassManejadorXml.borrar_xml(_fullpath);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");
                var ts2 = watch.ElapsedMilliseconds * 0.001;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + ts2 + " segundos." + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the backup into pathBkp: the SOAP request, a separator line and the cleaned
        /// answer. File.WriteAllText replaces any earlier file there, and the input file is deleted
        /// only after that write succeeds.
        /// </summary>
        public void quinto_paso_rtaValida()
        {
            try
            {
                File.WriteAllText(pathBkp, _xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + _xmlstringRta);

                ClassManejadorXml.borrar_xml(_fullpath);
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
            catch (Exception e)
            {
                ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. " + e.Message + System.Environment.NewLine);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + Environment.NewLine);
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");
            }
        }

        /// <summary>
        /// The name part comes from the _nombreArchivo field, so primer_paso_XmlValida must have
        /// run first. For "receta" the shared paths are RTA\receta.xml, BKP\recetabkp.xml and
        /// OPF\receta.pdf under pathDirProg.
        /// </summary>
        private void definir_directorios(string _idconvenio, string nombre)
        {
            // When adesfa is "S", every output of an authorised convenio goes into a subfolder
            // named after it, looked up by its numeric key. Otherwise, and for a convenio without
            // a folder of its own, the RTA, BKP and OPF folders under Valida are shared.
            if (ClassSession.adesfa == "S" && ClassManejadorXml.comprobar_convenio(_idconvenio))
            {
                // The three loops each set one path from the same matching key.
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) { if (entry.Key.ToString() == _idconvenio) { pathOpf = pathDirProg + "\\" + entry.Value.ToString() + "\\OPF\\" + _nombreArchivo + ".pdf"; } }
                // Keys are compared as text, so key 123 matches _idconvenio "123" but not "0123";
                // when no key matches, these assignments do not run and the paths keep whatever
                // values they had.
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) { if (entry.Key.ToString() == _idconvenio) { pathRta = pathDirProg + "\\" + entry.Value.ToString() + "\\RTA\\" + _nombreArchivo + ".xml"; } }
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios) { if (entry.Key.ToString() == _idconvenio) { pathBkp = pathDirProg + "\\" + entry.Value.ToString() + "\\BKP\\" + _nombreArchivo + "bkp.xml"; } }
            }
            else
            {
                pathIda = string.Format("{0}\\IDA", pathDirProg);   //no se usa
                pathRta = string.Format("{0}\\RTA\\{1}.xml", pathDirProg, _nombreArchivo);
                pathBkp = string.Format("{0}\\BKP\\{1}bkp.xml", pathDirProg, _nombreArchivo);
                pathOpf = string.Format("{0}\\OPF\\{1}.pdf", pathDirProg, _nombreArchivo);
            }
        }

        /// <summary>
        /// Removes the XmlDeclaration child in place and returns the same document object; other
        /// top-level nodes, such as comments, stay.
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
        /// Appends a new element named nodo with text valor to the first element named referencia
        /// anywhere in the document. For "Terminal", "Bandera", "Cliente" it adds
        /// &lt;Bandera&gt;Cliente&lt;/Bandera&gt; as the last child of the first Terminal. With no
        /// such element Item(0) returns null and AppendChild throws NullReferenceException, which
        /// cuarto_paso_XmlValida reports as 1003.
        /// </summary>
        private XmlDocument agregar_nodo(string referencia, string nodo, string valor, System.Xml.XmlDocument doc)
        {

            XmlElement elem = doc.CreateElement(nodo);
            elem.InnerText = valor;
            XmlNode root = doc.SelectNodes("//"+referencia).Item(0);
            root.AppendChild(elem);
            return doc;
        }
    }
}
