/*
 * Watches request folders and dispatches each new XML request file to a handler class chosen by
 * message version, action code and validator or financier. The constructor picks the mode from
 * ClassSession.adesfa. With "S", it watches every folder in ClassSession.path_ida. Otherwise it
 * first processes files already waiting in the Valida and Itc IDA folders, then watches the Valida
 * one. Both detection paths end in dtXml, and progress is printed through the main form's
 * Frm_Observador.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace ClienteMiderio
{
    class ClassObservador
    {
        #region vbles
        private ClienteMiderio frm_Main;
        internal ClienteMiderio Frm_Main
        {
            get { return frm_Main; }
            set { frm_Main = value; }
        }
        /// <summary>
        /// Computed from ClassSession.path when the object is created, before the constructor body
        /// runs.
        /// </summary>
        string fullPathIda = ClassSession.path + @"\MIDERIO\Valida\IDA";
        string fullPathItc = ClassSession.path + @"\MIDERIO\Itc\IDA";
        #endregion
        #region Constructor
        public ClassObservador(ClienteMiderio main)
        {
            this.Frm_Main = main;
            // Any value other than "S", including null, selects the ddya mode.
            if(ClassSession.adesfa =="S"){
                adesfa();
            }else{
                ddya();
            }
            
        }
        #endregion
        #region todo nuevo dic 2019
        private void adesfa()
        {
            foreach (var path in ClassSession.path_ida)
            {
                // Only file-name changes are watched, and only Created is handled, so new files
                // trigger ArchivoValida while renames or content changes do not.
                var watcher = new FileSystemWatcher(path.Replace('\\', Path.DirectorySeparatorChar));
                watcher.NotifyFilter = NotifyFilters.FileName;
                watcher.Created += ArchivoValida;
                watcher.EnableRaisingEvents = true;
            }
        }

        private void ddya()
        {
            // Files left from before start-up are handled before the watcher is created, so they
            // are not missed.
            if (ClassUtilidades.HasFilesInFolder(fullPathIda))
            {
                Pendientes(fullPathIda, "valida");
            }
            if (ClassUtilidades.HasFilesInFolder(fullPathItc))
            {
                Pendientes(fullPathItc, "itc");
            }
            var watcher = new FileSystemWatcher((ClassSession.path+@"\MIDERIO\Valida\IDA").Replace('\\', Path.DirectorySeparatorChar));
            watcher.NotifyFilter = NotifyFilters.FileName;
            watcher.Created += ArchivoValida;
            watcher.EnableRaisingEvents = true;


        }

        /// <summary>
        /// Enumerates the *.xml files in fullpath and sends each through dtXml with the given
        /// option. Each file has its own try, so one failing file is logged and the rest continue.
        /// </summary>
        private void Pendientes(string fullpath, string opcion)
        {
            IEnumerable<string> listaPendientes = Directory.EnumerateFiles(fullpath, "*.xml");
            if (listaPendientes != null)
            {
                string print = string.Format(Environment.NewLine + "Se Encontraron Archivos Pendientes...");
                Frm_Main.Frm_Observador.escribir(print);
                foreach (string currentFile in listaPendientes)
                {
                    try
                    {
                        // Strips the folder and its separator to leave the bare file name. For
                        // example, "C:\x\IDA\r1.xml" under "C:\x\IDA" gives "r1.xml".
                        string nombrecillo = currentFile.Substring(fullpath.Length + 1);
                        print = string.Format("{0}Nuevo archivo Detectado... {1}", Environment.NewLine, nombrecillo);
                        Frm_Main.Frm_Observador.escribir(print);
                        dtXml(nombrecillo.ToString(), currentFile.ToString(), opcion);

                    }
                    catch (Exception e)
                    {
                        ClassLogs.StgrabarError("Archivo Nuevo: " + e.ToString());
                    }
                }

            }

        }
        #endregion
        #region Aux
        private void ArchivoValida(object source, FileSystemEventArgs e)
        {
            Manejador("valida", e);
        }
        private void ArchivoItc(object source, FileSystemEventArgs e)
        {
            Manejador("itc", e);
        }
        /// <summary>
        /// Runs on the watcher's event thread. Created can fire while the producer is still
        /// writing, so the handler waits three seconds before reading the file. Any exception from
        /// the handlers is logged here instead of escaping the event.
        /// </summary>
        private void Manejador(string opcion, FileSystemEventArgs e)
        {
            try
            {

                Thread.Sleep(3000);
                string print = string.Format(Environment.NewLine + "Nuevo archivo Detectado...");
                Frm_Main.Frm_Observador.escribir(print);
                dtXml(e.Name, e.FullPath, opcion);
            }
            catch (Exception ex)
            {
                ClassLogs.StgrabarError("Archivo Nuevo: " + ex.ToString());
            }
        }
        /// <summary>
        /// Only "valida" is routed; any other option, including "itc" from Pendientes, matches no
        /// case and does nothing.
        /// </summary>
        public void dtXml(string name, string fullpath, string opcion)
        {
            switch (opcion)
            {
                case "valida":
                    deteccionVal(name, fullpath);
                    break;
            }

        }
        /// <summary>
        /// Reads the whole request and routes it. A validator name of "500807" or "MIDERIO-PAMI",
        /// or financier code "500807", goes to the PAMI branch, which is then split by version and
        /// action code. All other requests are split only by version. Version markers are matched
        /// as exact substrings in either attribute spelling, so a root tag with other attributes,
        /// spacing or quotes falls through to the final default branch.
        /// </summary>
        public void deteccionVal(string name, string full_path)
        {

            string ida = File.ReadAllText(full_path);
            string ida_respaldo = name.Substring(0, name.Length - 4);
            string xml31 = "<MensajeADESFA version=" + "\"" + "3.1.0" + "\"" + ">";
            string xml32 = "<MensajeADESFA Version=" + "\"" + "3.1.0" + "\"" + ">";
            string xml2 = "<MensajeADESFA version=" + "\"" + "2.0" + "\"" + ">";
            string xml2B = "<MensajeADESFA Version=" + "\"" + "2.0" + "\"" + ">";
            // Each value comes from the first matching element after its parent, or "" when
            // absent, which then matches no case below.
            string accion = ClassManejadorXml.buscar_nodo("", ida, "EncabezadoMensaje", "CodAccion").ToString();
            string nombreValidador = ClassManejadorXml.buscar_nodo("", ida, "Validador", "Nombre").ToString();
            string codigoFinanciador = ClassManejadorXml.buscar_nodo("", ida, "Financiador", "Codigo").ToString();

            if (nombreValidador == "500807" || nombreValidador == "MIDERIO-PAMI" || codigoFinanciador == "500807")
            {
                if (ida.Contains(xml31) || ida.Contains(xml32))
                {
                    switch (accion)
                    {
                        case "490220":
                            ClassConcentrador31PamiNroBenef PamiNroBenef = new ClassConcentrador31PamiNroBenef(this);
                            PamiNroBenef.primer_paso_XmlValida(name, full_path);
                            break;

                        case "490120":
                            ClassManejador31ConveniosElec PamiElec = new ClassManejador31ConveniosElec(this);
                            PamiElec.primer_paso_XmlValida(name, full_path);

                            break;
                        case "290020":
                            ClassManejador31p pamiWs = new ClassManejador31p(this);
                            pamiWs.primer_paso_XmlValida(name, full_path);
                            break;
                        // Action 20010 is sent to the same handler as 290020.
                        case "20010":
                            ClassManejador31p APamiWs = new ClassManejador31p(this);
                            APamiWs.primer_paso_XmlValida(name, full_path);
                            break;
                        // An unknown action in a PAMI 3.1.0 request is only reported on screen;
                        // the file is not handed to any handler.
                        default:
                            Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-pami 31 default" + Environment.NewLine);
                            break;
                    }
                }
                else
                {
                    // Any PAMI request without a 3.1.0 marker, including 2.0, goes to this
                    // handler.
                    ClassManejador20APami PamiWsOx = new ClassManejador20APami(this);
                    PamiWsOx.primer_paso_XmlValida(name, full_path);
                }

            }
            else
            {
                if (ida.Contains(xml31) || ida.Contains(xml32))
                {
                    //validaciones de las nuevas acciones 20-11 o 29-01
                    if (accion == "290120" || accion == "20110")
                    {
                        ClassManejador31Dispensa Dispensa = new ClassManejador31Dispensa(this);
                        Dispensa.primer_paso_XmlValida(name, full_path);
                    }
                    else
                    {
                        ClassManejador31Convenios ifv = new ClassManejador31Convenios(this);
                        ifv.primer_paso_XmlValida(name, full_path);
                    }

                }
                else if (ida.Contains(xml2) || ida.Contains(xml2B))
                {
                    Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-20" + Environment.NewLine);
                    ClassManejador20Convenios o20 = new ClassManejador20Convenios(this);
                    o20.primer_paso_XmlValida(name, full_path);
                }
                else
                {

                    // Requests carrying neither a 3.1.0 nor a 2.0 marker end up here.
                    Frm_Main.Frm_Observador.escribir(Environment.NewLine + "-20ddya" + Environment.NewLine);
                    ClassManejador20AConvenios o20A = new ClassManejador20AConvenios(this);
                    o20A.primer_paso_XmlValida(name, full_path);
                }

            }
        }



        #endregion
    }
}
