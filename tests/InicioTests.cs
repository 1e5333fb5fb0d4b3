/*
 * Covers signing in and what it starts. A good sign-in fills ClassSession from the database,
 * registers the installation row, creates the IDA, RTA, BKP and OPF folders, shows the observer
 * window and enables a heartbeat timer that refreshes the installation date. A refused one shows
 * an "Aviso" box and sets up none of this. Requests already in IDA are processed during sign-in,
 * later ones through the folder watch. Further tests cover per-agreement folders when adesfa is
 * "S", the activity log filtered to the session's pharmacy, and the web key surviving into a new
 * session.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClienteMiderio;
using Xunit;

namespace ClienteMiderio.Tests
{
    public class InicioTests
    {
        [Fact]
        public void IngresoCargaConveniosRegistraLaInstalacionYLatePulso()
        {
            using (Programa p = new Programa())
            {
                p.Ingresar();

                Assert.Empty(p.Avisos);
                Assert.Equal("Farmacia Central", ClassSession.nombre);
                Assert.Equal(11, ClassSession.cod_soap["101"]);
                Assert.Equal("MIDERIO-PAMI", ClassSession.descr_codigos[500807]);
                // Loaded agreement lists hold one code at index 2 and another at index 1, here 100
                // and 9100.
                Assert.Contains(ClassSession.conveniosAut.Values, c => c[2] == "100" && c[1] == "9100");
                Assert.Equal("S", ClassSession.instalado);
                // Exactly one installation row must match the CUIT, PAMI code and session token.
                Assert.Equal(1L, Bd.Escalar("SELECT count(*) FROM install WHERE cuit = @p0 AND cod_pami = @p1 AND token = @p2", Programa.Cuit, Programa.Pami, ClassSession.token));
                foreach (string carpeta in new[] { "IDA", "RTA", "BKP", "OPF" }) Assert.True(Directory.Exists(p.Valida + "\\" + carpeta));
                Assert.True(p.Main.Frm_Observador.Visible);

                // The date is pushed back so the tick below must visibly refresh it.
                Bd.Escalar("UPDATE install SET fecha = '2000-01-01' WHERE token = @p0", ClassSession.token);
                // tmr_pulso is private, so it is read by reflection, and OnTick is invoked the
                // same way to fire one tick without waiting for its interval.
                Timer pulso = (Timer)typeof(global::ClienteMiderio.ClienteMiderio).GetField("tmr_pulso", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p.Main);
                Assert.True(pulso.Enabled);
                typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pulso, new object[] { EventArgs.Empty });
                Assert.True((DateTime)Bd.Escalar("SELECT fecha FROM install WHERE token = @p0", ClassSession.token) > new DateTime(2020, 1, 1));
            }
        }

        [Fact]
        public void IngresoRechazadoAvisaYNoEmpiezaNada()
        {
            using (Programa p = new Programa())
            {
                // Two refused sign-ins, an unknown CUIT and then an empty PAMI code, each expected
                // to show one "Aviso" box.
                p.Ingresar("30712345679", Programa.Pami);
                p.Ingresar(Programa.Cuit, "");

                Assert.Equal(new[] { "Aviso", "Aviso" }, p.Avisos);
                Assert.Equal("N", ClassSession.logueado);
                Assert.Empty(ClassSession.conveniosAut);
                Assert.False(p.Main.Frm_Observador.Visible);
                // The Valida folder must not exist at all, so a refused sign-in created nothing.
                Assert.False(Directory.Exists(p.Valida.Replace('\\', '/')));
            }
        }

        [Fact]
        public void PedidoQueYaEstabaSeProcesaAlIngresar()
        {
            using (Programa p = new Programa())
            {
                // Left before sign-in, so it is found as pending.
                p.Dejar("convenio31.xml", "pendiente.xml");

                p.Ingresar();

                Assert.Contains("Se Encontraron Archivos Pendientes", p.Observador);
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("pendiente"));
                Assert.False(p.Existe(@"IDA\pendiente.xml"));
            }
        }

        [Fact]
        public void PedidoNuevoSeProcesaMientrasCorre()
        {
            using (Programa p = new Programa())
            {
                p.Ingresar();

                // Left after sign-in, so only the folder watch can pick it up.
                p.Dejar("convenio31.xml", "nuevo.xml");

                Assert.True(Programa.Esperar(() => !p.Existe(@"IDA\nuevo.xml") && p.Existe(@"BKP\nuevobkp.xml")));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("nuevo"));
                Assert.Contains("Nuevo archivo Detectado...", p.Observador);
            }
        }

        [Fact]
        public void ConAdesfaCadaConvenioTieneSusCarpetasYSeObservaSuIda()
        {
            using (Programa p = new Programa())
            {
                // Set before Ingresar so sign-in builds folders under each agreement's name and
                // adds their IDA paths to path_ida.
                ClassSession.adesfa = "S";
                p.Ingresar();

                Assert.Contains(p.Valida + @"\OSPRUEBA31\IDA", ClassSession.path_ida);
                Assert.True(Directory.Exists((p.Valida + @"\ARTNORTE\OPF").Replace('\\', '/')));
                p.Dejar("convenio31.xml", "porconvenio.xml", @"OSPRUEBA31\IDA");

                Assert.True(Programa.Esperar(() => p.Existe(@"OSPRUEBA31\BKP\porconveniobkp.xml")));
                // The answer goes to the agreement's own RTA folder, not the shared one checked
                // below.
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("porconvenio", @"\OSPRUEBA31"));
                Assert.True(p.Existe(@"OSPRUEBA31\OPF\porconvenio.pdf"));
                Assert.False(p.Existe(@"RTA\porconvenio.xml"));

                // An agreement without a folder of its own is answered in the shared one.
                p.Dejar("pami_autorizar.xml", "sinfolder.xml", @"OSPRUEBA31\IDA", "<Codigo>500807</Codigo>", "<Codigo>700</Codigo>");
                // The same unknown code gives 1012 through the authorization handler and 1001
                // through the electronic one.
                p.Dejar("pami_elec.xml", "sinfolderelec.xml", @"OSPRUEBA31\IDA", "<Codigo>500807</Codigo>", "<Codigo>700</Codigo>");
                Assert.True(Programa.Esperar(() => p.Existe(@"RTA\sinfolder.xml") && p.Existe(@"RTA\sinfolderelec.xml")));
                Assert.Contains("(Error:1012) Convenio no Detectado", p.Rta("sinfolder"));
                Assert.Contains("(Error:1001) Convenio no Autorizado", p.Rta("sinfolderelec"));
            }
        }

        [Fact]
        public void LogDeActividadMuestraSoloLaFarmaciaEnSesionLoUltimoPrimero()
        {
            using (Programa p = new Programa())
            {
                p.Ingresar();
                // A fresh marker keeps this run's rows apart from others already in the shared log
                // table.
                string marca = Guid.NewGuid().ToString("N");
                // A row for another pharmacy, which the view must leave out.
                ClassManejadorBD.grabar_log("39999999990", "16681", "otra " + marca);
                ClassManejadorBD.grabar_log(Programa.Cuit, Programa.Pami, "primera " + marca);
                ClassManejadorBD.grabar_log(Programa.Cuit, Programa.Pami, "ultima " + marca);

                p.Main.btn_log.PerformClick();

                LogActividad log = (LogActividad)p.Main.Controls.Find("LogActividad", true).Single();
                string[] filas = ((DataTable)log.dg_log_Actividad.DataSource).Rows.Cast<DataRow>().Select(r => r["descr"].ToString()).ToArray();
                // The newest row comes first.
                Assert.Equal("ultima " + marca, filas[0]);
                Assert.Equal("primera " + marca, filas[1]);
                Assert.DoesNotContain("otra " + marca, filas);
            }
        }

        [Fact]
        public void ClavePamiWebSeGrabaYSeCargaAlVolverAIngresar()
        {
            // A unique key per run, so the second session cannot pass by reading one left by an
            // earlier run.
            string clave = "CLAVE" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Programa p = new Programa())
            {
                p.Ingresar();
                p.Main.txt_clave_pami.Text = clave;
                p.Main.btn_grabar_clave.PerformClick();
                Assert.Equal(clave, ClassSession.clave_pami_miderio);
            }
            // A new Programa clears the session, so the key can only come back from the database
            // at sign-in.
            using (Programa p = new Programa())
            {
                p.Ingresar();
                Assert.Equal(clave, ClassSession.clave_pami_miderio);
                Assert.Equal(clave, p.Main.txt_clave_pami.Text);
            }
        }
    }
}
