/*
 * Validates one prescription request XML against a remote validator and stores the reply. The work
 * runs as a chain of steps: each step updates the shared fields (_xmlstring for the request,
 * _xmlstringRta for the reply, the path fields and the stopwatch) and then calls the next step.
 * primer_paso_XmlValida must start the chain, because it starts the timer and loads the request.
 * The request is checked against the session's agreements and code, marked, wrapped in a SOAP
 * envelope and posted; the reply is cleaned, saved, shown and backed up. When a step fails it
 * logs, writes to the observer console, usually writes an error XML, and the chain stops there.
 */
using System;
using System.Collections.Generic; 
using System.Linq; 
using System.Windows;
using System.IO;
using System.Xml;

namespace ClienteMiderio
{
    class ClassConcentrador31PamiNroBenef
    {
        /// <summary>
        /// Root for every path that definir_directorios builds; with ClassSession.path "C:\App" it
        /// is "C:\App\MIDERIO\Valida".
        /// </summary>
        string pathDirProg = ClassSession.path + "\\MIDERIO\\Valida";
        string pathDirProg2 = ClassSession.path + "\\MIDERIO\\Itc";
        /// <summary>
        /// Set by definir_directorios on every run: pathRta receives the saved reply, pathBkp the
        /// request-plus-reply backup, and pathOpf a pdf path; pathIda is set only in the older
        /// layout.
        /// </summary>
        string  pathIda,pathRta, pathRtaAseg,pathBkp,pathOpf;
        /// <summary>
        /// Gives access to Frm_Main.Frm_Observador, where every progress, result and error line of
        /// the chain is written.
        /// </summary>
        ClassObservador cl_Observador;
        /// <summary>
        /// _codigoPami keeps the Prestador code as read from the file, before
        /// segundo_paso_XmlValida overwrites it in the request; it is compared with the session
        /// code and later written back into the reply.
        /// </summary>
        string _fullpath,_nombreArchivo,_urlValidador,_nombreConvenio="",_idconvenio,_codigoPami;
        /// <summary>
        /// _xmlstring is rewritten in place by the steps (new Prestador code, Terminal marker, SOAP
        /// envelope), so error and backup files get whatever form it had reached;
        /// _xmlstringRtaOriginal is the raw HTTP reply and _xmlstringRta the cleaned one.
        /// </summary>
        string _xmlstring,_xmlstringRta,_xmlstringRtaOriginal;
        /// <summary>
        /// Static, so all instances share one stopwatch, and each call to primer_paso_XmlValida
        /// replaces it; every duration shown is measured from the most recent start.
        /// </summary>
        private static System.Diagnostics.Stopwatch watch;
        /// <summary>
        /// Only when this is true does primer_paso_rtaValida write conv_con_letra into the reply's
        /// Financiador Codigo.
        /// </summary>
        bool viene_con_letra=false;
        string conv_con_letra="";

        public ClassConcentrador31PamiNroBenef(ClassObservador ob)
        {
             cl_Observador=ob;
        }
        /// <summary>
        /// Entry point of the chain. An exception from reading the file or from Substring is not
        /// caught here and goes back to the caller.
        /// </summary>
        public void primer_paso_XmlValida(string name,string fullpath)
        {
            watch = System.Diagnostics.Stopwatch.StartNew();
            _fullpath=fullpath;
            _xmlstring=System.IO.File.ReadAllText(_fullpath);//leemos archivo a string
            // Drops the last four characters, e.g. "receta.xml" gives "receta", which names the
            // RTA, BKP and OPF files; a name shorter than four characters throws.
            _nombreArchivo=name.Substring(0,name.Length-4);//sacamos extension al nombre   
            segundo_paso_XmlValida();     
        }
        public void segundo_paso_XmlValida()
        {
            try
            {   _codigoPami=ClassManejadorXml.buscar_nodo("",_xmlstring,"Prestador","Codigo");//codigo pami
                // Going through int normalises the id, e.g. "007" becomes "7", so it can match
                // keys and values compared as text; a non-numeric code throws and ends in the 1003
                // branch below.
                _idconvenio=Convert.ToInt32(ClassManejadorXml.buscar_nodo("",_xmlstring,"Financiador","Codigo")).ToString();//id convenioi
                // Paths are set before any check, so the error branches below already have pathRta
                // and pathBkp to write to.
                definir_directorios(_idconvenio,_nombreArchivo);
                //Migramos convenios
                foreach (KeyValuePair<int, List<string>> entry in ClassSession.conveniosAut)//inicio foreach
                {
                    // Each list holds, by position, the agreement id at 2, its name at 4, the
                    // production URL at 3, the test URL at 5 and the replacement Prestador code at
                    // 1. The loop does not break, so if several entries match, each one rewrites
                    // the Prestador node and the last one's values stand.
                    if (entry.Value[2].ToString()==_idconvenio)
                    {  _nombreConvenio=entry.Value[4].ToString();
                        // In test mode the URL comes from position 5; an empty test URL ends the
                        // run with error 1014, before the authorisation check.
                        if (ClassSession.esTest)//metodo de test
                        {
                           cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Modo Test" + Environment.NewLine);
                           _urlValidador=entry.Value[5].ToString(); 
                           if (_urlValidador=="")
                           {  ClassManejadorBD.grabar_log(ClassSession.cuit,ClassSession.cod_pami,"Convenio sin test por el momento . Nro Convenio: "+_idconvenio);
                              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1014) Convenio sin test" + Environment.NewLine);//escribimos en consola
                              ClassManejadorXml.generar_xml_error(pathRta,pathBkp,_xmlstring,"", " - (Error:1014) Convenio sin test");//escribimos error en xmls
                              double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);
                              // Returning here skips the authorisation check and every later step,
                              // and the source file is left in place.
                              return;
                           }  
                        }
                        else//metodo de produccion
                        {
                            _urlValidador=entry.Value[3].ToString(); 
                        }                        
                        //Cambio de codigo
                        string codigoGeografico = entry.Value[1].ToString();
                        string RutaPrestador = ClassManejadorXml.buscar_ruta_nodo(@"", _xmlstring, @"Prestador", "Codigo");
                        // The request goes out with the agreement's code in Prestador Codigo;
                        // _codigoPami still holds the code that came in the file.
                        _xmlstring = ClassManejadorXml.cambiar_un_nodo(@"", _xmlstring, RutaPrestador, codigoGeografico);//buscamos ruta del nodo Prestador y cambiamos su valor
                        //fin de cambio de codigo
                    }                  
                    
                }
                // An empty name means no entry in conveniosAut matched; the Prestador code is then
                // left as read, no URL is chosen in this call, and the run still goes on to the
                // authorisation check.
                if (_nombreConvenio=="")
                {  
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : No detectado. Codigo erroneo: " + _idconvenio, "")); 
                }
                else
                {
                    cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "-Convenio : " + _nombreConvenio, "")); 
                }               
                
                
                // Only an agreement that comprobar_convenio accepts goes on; a rejected one is
                // logged to the database, reported as 1001 and written as an error XML, and the
                // source file stays.
                if(ClassManejadorXml.comprobar_convenio(_idconvenio))//llamamos a metodo para comprobar el convenio que haya sido autorizado
                {cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Convenio Autorizado");
                tercer_paso_XmlValida();}
                else
                {ClassManejadorBD.grabar_log(ClassSession.cuit,ClassSession.cod_pami,"Receta no enviada, Convenio no Autorizado.Nro Convenio: "+_idconvenio);//grabamos error registrado en tablareceta_errores
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1001) Convenio no Autorizado" + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta,pathBkp,_xmlstring,"", "(Error:1001) Convenio no Autorizado");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
                 }      
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1003) Error al procesar el Xml antes del envio, "+ex.ToString());
                // The exception may come before the first call above, so the paths are built again
                // here before writing the 1003 error XML.
                definir_directorios(_idconvenio,_nombreArchivo);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            } 
        }            
        /// <summary>
        /// Second gate: the session must hold a non-empty clave_pami_miderio, and the code read
        /// from the file must equal ClassSession.cod_pami.
        /// </summary>
        public void tercer_paso_XmlValida()
        {
            try
            {
                // On a missing key the source file is deleted after the 1020 error XML is written,
                // so it is not picked up again.
                if (ClassSession.clave_pami_miderio=="")
                {
                   cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1020) Error al utilizar el nuevo servicio de consulta de recetas por Nro de Beneficiario" + Environment.NewLine + "-Falta asignar Nro de Codigo Pami web generado por FarmaPami.");//escribimos en consola
                    ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1020) Falta asignar nro de Codigo Pami web generado por farmapami");
                    ClassManejadorXml.borrar_xml(_fullpath);
                    double duracion1 = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                    cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion1 + " segundos." + Environment.NewLine);//escribimos tiempos
                    return;
                }
                // Compares the code the file came with, not the agreement code that replaced it in
                // the request.
                if(_codigoPami==ClassSession.cod_pami)
                {cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Codigo Pami Correcto.");
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Consulta de Receta Electrónica por Número de Beneficiario");
                
                cuarto_paso_XmlValida();}
                else
                {                
                    ClassManejadorBD.grabar_log(ClassSession.cuit,ClassSession.cod_pami,"Receta no enviada, Codigo Incorrecto, Codigo pami ("+_codigoPami+") diferente a la farmacia en sesión("+ClassSession.cod_pami+").");//grabamos error registrado en tablareceta_errores
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión." + Environment.NewLine + "Codigo detectado: "+_codigoPami + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta,pathBkp,_xmlstring,"", "(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                // A code mismatch also deletes the source file, unlike the agreement errors in
                // segundo_paso_XmlValida.
                ClassManejadorXml.borrar_xml(_fullpath);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
                }
                
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1002) Codigo Incorrecto, Codigo pami diferente a la farmacia en sesión, "+ex.ToString()); } 
        }
        /// <summary>
        /// Prepares the request for sending: the XML declaration goes and a Bandera element with
        /// text "Cliente" is added inside Terminal, so the reply can be recognised and cleaned in
        /// segundo_paso_rtaValida.
        /// </summary>
        public void cuarto_paso_XmlValida()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstring);
                doc = quitar_declaracion(doc);//quitamos la declaracion xml
                // A plain text test: when the request already has a Terminal element the marker
                // goes into the first one; otherwise an empty Terminal is first added under the
                // first EncabezadoMensaje.
                if (_xmlstring.Contains("<Terminal>"))
                {
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);//agregamos marca de cliente
                }
                else
                {
                    doc = agregar_nodo("EncabezadoMensaje", "Terminal", "", doc);//agregamos nodo terminal
                    doc = agregar_nodo("Terminal", "Bandera", "Cliente", doc);//agregamos marca de cliente
                }
                // Writing the document through an XmlTextWriter gives the markup with no
                // declaration, ready to sit inside the SOAP body.
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                string XmlTotal = sw.ToString();
                // The marked request also overwrites the source file on disk.
                doc.Save(_fullpath);
                _xmlstring = XmlTotal;
                quinto_paso_XmlValida();
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1003) Error al arreglar xml. Error :" + ex.Message);
              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1003) Error al procesar el Xml antes del envio." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1003) Error al procesar el Xml antes de envio.");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            }
        }
        /// <summary>
        /// Wraps the request in a SOAP 1.1 envelope with a validar element around it, e.g. the
        /// request text R becomes the declaration, Envelope, Body, then "&lt;validar&gt;" + R +
        /// "&lt;/validar&gt;" and the closing tags.
        /// </summary>
        public void quinto_paso_XmlValida()
        {
            try
            {
                // Only the envelope carries a declaration; the one removed in
                // cuarto_paso_XmlValida would otherwise land in the middle of the document, which
                // XML does not allow.
                string xml = "<?xml version=" + '"' + "1.0" + '"' + " encoding=" + '"' + "UTF-8" + '"' + "?>" + Environment.NewLine;
                string webService = "<soapenv:Envelope xmlns:soapenv=" + '"' + "http://schemas.xmlsoap.org/soap/envelope/" + '"' + Environment.NewLine 
                + "xmlns:xsd=" + '"' + "http://www.w3.org/2001/XMLSchema" + '"' + Environment.NewLine 
                + "xmlns:xsi=" + '"'+ "http://www.w3.org/2001/XMLSchema-instance" +'"' + ">" + Environment.NewLine;
                string body = "<soapenv:Body>" + Environment.NewLine;
                string XmlEncabezado = xml + webService + body + "<validar>";
                string XmlFin = "</validar></soapenv:Body></soapenv:Envelope>";
                string XmlTotal = "";
                XmlTotal = XmlTotal + XmlEncabezado;
                XmlTotal = XmlTotal + _xmlstring;
                XmlTotal = XmlTotal + XmlFin;
                // From here on _xmlstring holds the wrapped request, and any error or backup file
                // contains the envelope too.
                _xmlstring = XmlTotal;            
                sexto_paso_XmlValida();
            }
              catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1004) Error al agregar envolturas a xml. Error :" + ex.Message); 
              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1004) Error al procesar el Xml antes del envio." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1004) Error al procesar el Xml antes de envio.");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            } 
        }       
         public void sexto_paso_XmlValida()
        {
            try
            {             
                ClassManejadorBD.grabar_log(ClassSession.cuit,ClassSession.cod_pami,"Envio de validación..");
                // ClassHTTPpost.HttpPost returns its result as a string; a reply starting with
                // "ErrorHttpPost" is treated as a failed post in primer_paso_rtaValida, while an
                // exception lands in the 1005 branch.
                _xmlstringRtaOriginal = ClassHTTPpost.HttpPost(_xmlstring, _urlValidador).ToString();//enviamos xml y devuelve respuesta string
                 primer_paso_rtaValida();
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1005) Mandar XML: " + ex.Message.ToString()); 
              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Respuesta automatica del Cliente de Validación " + Environment.NewLine + "-(Error:1005) Error al procesar el Xml antes del envio." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, "", "-(Error:1005) Error al procesar el Xml antes de envio.");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            }              
        }     
        /// <summary>
        /// Splits a failed post from a real reply; the failed case has no try block, and the chain
        /// ends after the 1006 error XML.
        /// </summary>
        public void primer_paso_rtaValida()
        {
            if (_xmlstringRtaOriginal.StartsWith("ErrorHttpPost"))
            {
                ClassLogs.StgrabarError("(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador");
                // Substring(13) drops the 13-character "ErrorHttpPost" prefix and shows only the
                // text that follows it.
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador. " + _xmlstringRtaOriginal.Substring(13) + Environment.NewLine);
                //grabamos error en xml
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRtaOriginal, "(Error:1006) Error HTTP,posible desconexion de internet, consultar con el administrador.");
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);
                
            }
            else
            {   try
                {_xmlstringRta = _xmlstringRtaOriginal;
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-Envio Correcto." + Environment.NewLine);//escribimos en consola
                // The reply passes through arreglar_mayor_menos and then quitar_soap before any
                // node lookup, since the later steps load it with XmlDocument and search for
                // Prestador, Terminal and Rta nodes.
                _xmlstringRta = ClassManejadorXml.arreglar_mayor_menos(_xmlstringRta);
                _xmlstringRta = ClassManejadorXml.quitar_soap(_xmlstringRta);
                 if(viene_con_letra)
                {
                    string  RutaFinanciador1 = ClassManejadorXml.buscar_ruta_nodo(@"", _xmlstringRta, @"Financiador", "Codigo");
                    _xmlstringRta = ClassManejadorXml.cambiar_un_nodo(@"", _xmlstringRta, RutaFinanciador1, conv_con_letra);//buscamos ruta del nodo Financiador y cambiamos su valor
                } 
               
                segundo_paso_rtaValida();
                }
                catch(Exception ex ){ ClassLogs.StgrabarError("(Error:1011) Error arreglando mayor y menor de respuesta." + ex.Message + Environment.NewLine);
                 cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1011) Error al procesar el Xml de respuesta." + Environment.NewLine);//escribimos en consola
                 ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1011) Error arreglando mayor y menor de respuesta.");//escribimos error en xmls
                 double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                 cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos            
                }           
            }            
        }
        /// <summary>
        /// Cleans the reply and saves it to pathRta: the Prestador code replaced before sending is
        /// set back to _codigoPami, and the client marker is taken out.
        /// </summary>
        public void segundo_paso_rtaValida()
        {
            try
            {               
                string ruta1=ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Prestador", "Codigo");//buscamos la ruta el codigo pami
                // The node paths are looked up in the reply text before it is parsed, then used as
                // XPath on the parsed document.
                string ruta2=ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "EncabezadoMensaje", "Terminal");//buscamos la ruta del nodo terminal
                string ruta3=ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Terminal", "Bandera");//buscamos la ruta de la bandera
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(_xmlstringRta);
                XmlNode node = doc.SelectSingleNode(ruta1);               
                // If the reply has no Prestador Codigo node, node is null, and the resulting
                // exception ends the run in the 1007 branch.
                node.InnerText = _codigoPami;
                // The client marker is removed when the reply carries it, and Terminal with it only
                // when the marker was all it held, so a Terminal node that came in the original
                // request keeps its own data.
                if(_xmlstringRta.Contains("<Bandera>Cliente</Bandera>"))
                {  XmlNode node2 = doc.SelectSingleNode(ruta2);
                    XmlNode node3 = doc.SelectSingleNode(ruta3);
                    node3.ParentNode.RemoveChild(node3);
                    if (!node2.HasChildNodes) node2.ParentNode.RemoveChild(node2); 

                } 
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                // The serialised copy replaces _xmlstringRta, so the later steps and the backup
                // see the cleaned reply and not the raw one.
                string XmlTotal1 = sw.ToString();
                doc.Save(pathRta);              
                _xmlstringRta=XmlTotal1;
                tercer_paso_rtaValida();
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1007) Error al eliminar_marca_y_guardar a xml. Error :" + ex.Message + Environment.NewLine);
             cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1007) Error al procesar el Xml de respuesta." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1007) Error al procesar el Xml de respuesta.");//escribimos error en xmls
                double duracion = watch.ElapsedMilliseconds * 0.001; //guardamos duracion total
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            }       
        }
         /// <summary>
         /// Shows the Rta Descripcion and Mensaje, and when the general code is not "0" also lists
         /// each RtaAdicional Linea as an error line.
         /// </summary>
         public void tercer_paso_rtaValida()
        {
            try
            {
              
                ClassManejadorBD.grabar_log(ClassSession.cuit, ClassSession.cod_pami, "Respuesta de validación..");
                cl_Observador.Frm_Main.Frm_Observador.escribir(String.Format(Environment.NewLine + "Respuesta del servidor", "")); 
                //extraemos la respuesta
                string resultado = Environment.NewLine + "-Resultado: " + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Descripcion") + Environment.NewLine + "-" + ClassManejadorXml.buscar_nodo("", _xmlstringRta, "Rta", "Mensaje") + Environment.NewLine;
                //mostramos en consola
                cl_Observador.Frm_Main.Frm_Observador.escribir(resultado);
                //extraemos ruta de nodo de errores
                string ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "RtaAdicional", "Linea");
                // Text slicing between the tags: "<CodRtaGeneral>" is 15 characters long, so for
                // "<CodRtaGeneral>3</CodRtaGeneral>" the start is just past the tag and the result
                // is "3". A missing tag gives a negative length, Substring throws, and the run
                // ends in the 1009 branch without a backup.
                int inicio = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int fin = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int largo = fin - inicio;
                string CodigoRtaGeneral = _xmlstringRta.Substring(inicio,largo);
                if (CodigoRtaGeneral != "0")
                {
                    // An empty path means the reply has no RtaAdicional Linea nodes, so only the
                    // Descripcion and Mensaje shown above report the failure.
                    if (ruta != "")
                    {
                        string erroresString = "";
                        XmlDocument doc1 = new XmlDocument();
                        doc1.LoadXml(_xmlstringRta);
                        XmlNodeList nodelist = doc1.SelectNodes(ruta);
                        erroresString = erroresString + "Errores:" + Environment.NewLine;
                        foreach (XmlNode node in nodelist)
                        {erroresString = erroresString + "-" + node.InnerText + Environment.NewLine;}
                        cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + erroresString);//escribimos respuesta erronea en consola
                    }  
                }                 
                // Reached whether the code is "0" or not, so rejected replies are also backed up
                // and their source file removed.
                cuarto_paso_rtaValida();
            }
            catch (Exception ex)
            { ClassLogs.StgrabarError("(Error:1009) Error mostrando respuesta. " + ex.Message + Environment.NewLine);
              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1009) Error al procesar el Xml de respuesta." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1009) Error al procesar el Xml de respuesta.");//escribimos error en xmls
            } 
        }
        /// <summary>
        /// On general code "0" lists the returned recipes; in every case that does not throw it
        /// goes on to quinto_paso_rtaValida.
        /// </summary>
        public void cuarto_paso_rtaValida()
        {   
            //CodAccion  y codrta
            int posicionInicio = _xmlstringRta.IndexOf("<CodAccion>") + "<CodAccion>".Length;
            int posicionFin = _xmlstringRta.IndexOf("</CodAccion>");
            int largo = posicionFin - posicionInicio;//calculamos la longitud del elemento <CodAccion></CodAccion>
            // A missing CodAccion tag gives a negative length and an empty action.
            string CodAccion = largo < 0 ? "" : _xmlstringRta.Substring(posicionInicio, largo);//obtenemos el elemento <CodAccion></CodAccion>
            try
            {                                
                int inicio1 = _xmlstringRta.IndexOf("<CodRtaGeneral>") + "<CodRtaGeneral>".Length;
                int fin1 = _xmlstringRta.IndexOf("</CodRtaGeneral>");
                int largo1 = fin1 - inicio1;
                string CodigoRtaGeneral = _xmlstringRta.Substring(inicio1,largo1);
                string contenidoHojaDeRuta ="";
                // Only an accepted reply lists recipes: each node at the Recetas/Receta path is
                // turned into text by ClassManejadorXml.getRecetas, and the texts are joined under
                // "Recetas:".
                if (CodigoRtaGeneral=="0")
                {
                    string ruta = ClassManejadorXml.buscar_ruta_nodo("", _xmlstringRta, "Recetas", "Receta");//buscar nodo receta
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml(_xmlstringRta);
                    XmlNodeList nodelist = doc2.SelectNodes(ruta);
                    //extraemos datos de recetas           
                    contenidoHojaDeRuta = contenidoHojaDeRuta + "Recetas:" + Environment.NewLine;
                        foreach (XmlNode node in nodelist)
                        {contenidoHojaDeRuta += ClassManejadorXml.getRecetas(node.InnerXml);  }                
                        cl_Observador.Frm_Main.Frm_Observador.escribir(contenidoHojaDeRuta + Environment.NewLine);//escribimos hojaderuta en consola
                }               
                
                quinto_paso_rtaValida();
            }
            catch (Exception ex)
            { 
                // A failure here skips quinto_paso_rtaValida, so no backup is written and the
                // source file stays.
                ClassLogs.StgrabarError("Error al bajar pdf" + ex.Message);
                cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1008) Error al generar o descargar Voucher/Ticket." + Environment.NewLine);//escribimos en consola
            }
        }   
         /// <summary>
         /// Last step: shows the total time, writes the backup and removes the source file.
         /// </summary>
         public void quinto_paso_rtaValida()
        {
            double duracion = watch.ElapsedMilliseconds*0.001; //guardamos duracion total
            cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "Duración, detección, procesamiento y envio: " + duracion + " segundos." + Environment.NewLine);//escribimos tiempos
            try
            {
                // The backup holds the sent request (with its envelope), a separator line and the
                // cleaned reply; pathBkp is, for example, ...\BKP\recetabkp.xml.
                System.IO.File.WriteAllText(pathBkp, _xmlstring + Environment.NewLine + "-------------RESPUESTA------------" + Environment.NewLine + _xmlstringRta);//escribimos xml de bkp donde guarda el originl y el que recibe del servidor
                // The source file is deleted only after the backup write succeeds, since a throw
                // from WriteAllText skips this line.
                ClassManejadorXml.borrar_xml(_fullpath);//borramos archivo xml original al enviarlo
            
                ClassLogs.StgrabarActividadesGenerales("ENVIO Y RESPUESTA DE VALIDACION TERMINADO");
            }
             catch(Exception ex)
            { ClassLogs.StgrabarError("(Error:1010) Error al crear bkp. "+ex.Message+Environment.NewLine);
              cl_Observador.Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-(Error:1010) Error al procesar el Xml de respuesta." + Environment.NewLine);//escribimos en consola
                ClassManejadorXml.generar_xml_error(pathRta, pathBkp, _xmlstring, _xmlstringRta, "-(Error:1010) Error al procesar el Xml de respuesta.");//escribimos error en xmls
            } 
        }

        /// <summary>
        /// With "S" the files of an authorised agreement go under its own subfolder, such as
        /// Valida\&lt;folder&gt;\RTA\receta.xml. In the older layout, and for an agreement
        /// without a folder, RTA, BKP and OPF hang directly under Valida.
        /// </summary>
        private void definir_directorios(string _idconvenio,string nombre)
        {  if (ClassSession.adesfa=="S" && ClassManejadorXml.comprobar_convenio(_idconvenio))//si funciona por nueva estructura
            {   //definimos directorio de OPF
              // ClassSession.convenios maps an agreement key to its folder name, and the key is
              // matched as text against the normalised id, e.g. key 7 matches "7". If no key
              // matches, pathOpf, pathRta and pathBkp keep whatever they held before.
              foreach (KeyValuePair<int, string> entry in ClassSession.convenios)
               {if(entry.Key.ToString()==_idconvenio){pathOpf=pathDirProg + @"\" + entry.Value.ToString()+ @"\OPF\" + nombre + ".pdf";}}
                //definimos directorio de RTA
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios)
               {if(entry.Key.ToString()==_idconvenio){pathRta=pathDirProg + @"\" + entry.Value.ToString()+ @"\RTA\" + nombre + ".xml";}}
                //definimos directorio de bkp
                foreach (KeyValuePair<int, string> entry in ClassSession.convenios)
               {if(entry.Key.ToString()==_idconvenio){pathBkp=pathDirProg + @"\" + entry.Value.ToString()+ @"\BKP\" + nombre + "bkp.xml";}}
            }
             else
             {//si funciona por estructura antigua
                 // The older layout ignores the agreement, and all agreements share the same RTA,
                 // BKP and OPF folders.
                 pathIda= String.Format(@"{0}\IDA", pathDirProg);//ruta ida
                 pathRta= String.Format(@"{0}\RTA\{1}.xml", pathDirProg, nombre);//ruta de respuesta del servidor
                 // With nombre "receta" this gives Valida\BKP\recetabkp.xml, and the suffix keeps
                 // the backup apart from the reply in RTA.
                 pathBkp= String.Format(@"{0}\BKP\{1}bkp.xml", pathDirProg, nombre);//ruta de backap
                 pathOpf= String.Format(@"{0}\OPF\{1}.pdf", pathDirProg, nombre);//ruta pdf bajado por opf
             }                 
        }
        /// <summary>
        /// Removes the XML declaration from the document's top-level children and returns the same
        /// document instance.
        /// </summary>
        private XmlDocument quitar_declaracion(XmlDocument doc)
        {  
          foreach (XmlNode item in doc)
          {
              if (item.NodeType == XmlNodeType.XmlDeclaration)
                  doc.RemoveChild(item);
          }
            return doc;          
        }
        /// <summary>
        /// Appends a new element named nodo with text valor under the first element named
        /// referencia, in document order, and returns the same document. For example ("Terminal",
        /// "Bandera", "Cliente") adds &lt;Bandera&gt;Cliente&lt;/Bandera&gt; as the last child of
        /// the first Terminal. An empty valor gives an empty element.
        /// </summary>
        private XmlDocument agregar_nodo(String referencia, String nodo, String valor, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(nodo);
            element.InnerText = valor;
            // When no element matches, Item(0) is null and AppendChild throws; in
            // cuarto_paso_XmlValida that ends the run with error 1003.
            XmlNode nodoReferencia = doc.SelectNodes("//" + referencia).Item(0);  //buscamos referencia(donde se insertara el elemento)
            nodoReferencia.AppendChild(element); //agregamos elemento con el contenido de arriba
            return doc;
        }
    }
}
