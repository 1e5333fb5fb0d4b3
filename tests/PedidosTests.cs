/*
 * Sends one request of each kind through sign-in and checks what each handler leaves: the RTA
 * answer, the BKP backup of what was sent and received, a voucher PDF in OPF where the kind has
 * one, observer lines and log entries. Replacement pairs build variants with no CodAccion, a code
 * lacking its prefix or holding letters, a terminal block and a missing OPF folder. The PAMI tests
 * span two sessions when a stored web key or an earlier answer's reference must carry over.
 */
using System;
using System.IO;
using System.Linq;
using ClienteMiderio;
using Xunit;

namespace ClienteMiderio.Tests
{
    /// <summary>
    /// One request of each kind, left in IDA and processed when the pharmacy signs in, answered
    /// by the validator stand-in.
    /// </summary>
    public class PedidosTests
    {
        /// <summary>
        /// A PDF file begins with "%PDF"; backslashes become forward slashes before reading.
        /// </summary>
        static bool EsPdf(string ruta)
        {
            return File.ReadAllText(ruta.Replace('\\', '/')).StartsWith("%PDF");
        }

        [Fact]
        public void Convenio31AprobadoDejaRespuestaRespaldoVoucherEImpresion()
        {
            using (Programa p = new Programa())
            {
                // With printing on, an approved voucher is also printed; Programa points
                // LP_CARPETA at Impresos, where the copy is looked for.
                ClassSession.imprimir = "S";
                p.Dejar("convenio31.xml", "c31.xml");
                // Replacing the element with an empty string removes CodAccion, and the request is
                // still approved.
                p.Dejar("convenio31.xml", "sinaccion.xml", "IDA", "<CodAccion>290020</CodAccion>", "");

                p.Ingresar();

                string rta = p.Rta("c31");
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", rta);
                // The answer keeps the request's own code 12345, while the backup shows 9100 was
                // sent, the code held at index 1 beside 100 in the agreement list.
                Assert.Contains("<Codigo>12345</Codigo>", rta);
                Assert.DoesNotContain("<Bandera>", rta);
                Assert.Contains("<Codigo>9100</Codigo>", p.Bkp("c31"));
                Assert.True(EsPdf(p.Valida + @"\OPF\c31.pdf"));
                Assert.False(p.Existe(@"IDA\c31.xml"));
                Assert.Contains("-Convenio : OSPRUEBA31", p.Observador);
                Assert.Contains("-Resultado: APROBADA", p.Observador);
                // Printing finishes apart from the answer, so it is waited for.
                Assert.True(Programa.Esperar(() => Directory.Exists(p.Impresos) && Directory.GetFiles(p.Impresos, "*c31.pdf").Any()));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("sinaccion"));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Bkp("sinaccion"));
            }
        }

        [Fact]
        public void Convenio31DeArtSeBuscaPorSuCodigoArt()
        {
            using (Programa p = new Programa())
            {
                // The ART request is matched by its ART code, so the observer names ARTNORTE and
                // the backup carries 9444.
                p.Dejar("convenio31_art.xml", "art.xml");

                p.Ingresar();

                Assert.Contains("-Convenio : ARTNORTE", p.Observador);
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("art"));
                Assert.Contains("<Codigo>9444</Codigo>", p.Bkp("art"));
            }
        }

        [Fact]
        public void DispensaVaAlValidadorDeDispensaSoloConPrefijo555()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("dispensa31.xml", "disp.xml");
                // Without the 555 prefix, or with a letter in the code, a dispensation gets 1030;
                // the lettered one also leaves IDA.
                p.Dejar("dispensa31.xml", "sinprefijo.xml", "IDA", "<Codigo>555800</Codigo>", "<Codigo>800</Codigo>");
                p.Dejar("dispensa31.xml", "letras.xml", "IDA", "<Codigo>555800</Codigo>", "<Codigo>X800</Codigo>");

                p.Ingresar();

                Assert.Contains("-Dispensa", p.Observador);
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("disp"));
                Assert.True(EsPdf(p.Valida + @"\OPF\disp.pdf"));
                Assert.Contains("(Error:1030)", p.Rta("sinprefijo"));
                Assert.Contains("(Error:1030)", p.Rta("letras"));
                Assert.False(p.Existe(@"IDA\letras.xml"));
            }
        }

        [Fact]
        public void Convenio20AprobadoConVoucherPropio()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("convenio20.xml", "c20.xml");
                p.Dejar("convenio20.xml", "sinaccion20.xml", "IDA", "<CodAccion>290020</CodAccion>", "");

                p.Ingresar();

                Assert.Contains("-20" + Environment.NewLine, p.Observador);
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("c20"));
                Assert.True(EsPdf(p.Valida + @"\OPF\c20.pdf"));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("sinaccion20"));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Bkp("sinaccion20"));
            }
        }

        [Fact]
        public void FormatoAnteriorVaAlManejador20A()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("convenio20A.xml", "c20a.xml");

                p.Ingresar();

                Assert.Contains("-20ddya", p.Observador);
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("c20a"));
                Assert.True(EsPdf(p.Valida + @"\OPF\c20a.pdf"));
            }
        }

        [Fact]
        public void Pami20TraduceElCodigoConLetrasYLoRegistraEnLosLogs()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("pami20.xml", "p20.xml");
                // A Terminal block is inserted before Prestador, and its Numero must come back in
                // the answer.
                p.Dejar("pami20.xml", "terminal.xml", "IDA", "<Prestador>", "<Terminal><Tipo>PC</Tipo><Numero>7</Numero></Terminal><Prestador>");

                p.Ingresar();

                // The backup holds the request, a RESPUESTA marker, then the answer; before the
                // marker the numeric code 500807 was sent, while the answer shows MIDERIO-PAMI,
                // the description descr_codigos holds for it.
                Assert.Contains("<Nombre>500807</Nombre>", p.Bkp("p20").Split(new[] { "-------------RESPUESTA" }, StringSplitOptions.None)[0]);
                Assert.Contains("<Nombre>MIDERIO-PAMI</Nombre>", p.Rta("p20"));
                Assert.True(EsPdf(p.Valida + @"\OPF\p20.pdf"));
                Assert.Equal("7", ClassManejadorXml.buscar_nodo("", p.Rta("terminal"), "Terminal", "Numero"));
                Assert.DoesNotContain("<Bandera>", p.Rta("terminal"));
                // The exchange goes both to Actividades.log and to a cliente_log row dated within
                // the last minute.
                Assert.Contains("ENVIO Y RESPUESTA DE VALIDACION PAMI 2.0A", File.ReadAllText(p.Datos + "/MIDERIO/Logs/Actividades.log"));
                Assert.True(Convert.ToInt64(Bd.Escalar("SELECT count(*) FROM cliente_log WHERE cuit = @p0 AND descr = 'ENVIO Y RESPUESTA DE VALIDACION PAMI 2.0A' AND fecha > now() - INTERVAL 1 MINUTE", Programa.Cuit)) > 0);
            }
        }

        [Fact]
        public void PamiPorBeneficiarioMuestraSusRecetasSoloConClaveWeb()
        {
            // With no key row for pharmacy 101 the first session answers 1020;
            // grabar_clave_software stores one before the second.
            Bd.Escalar("DELETE FROM miderio_farmacia_claves WHERE cod_farma = 101");
            using (Programa p = new Programa())
            {
                p.Dejar("pami_nrobenef.xml", "sinclave.xml");
                p.Ingresar();
                Assert.Contains("(Error:1020)", p.Rta("sinclave"));
            }
            ClassManejadorBD.grabar_clave_software("101", Programa.Cuit, Programa.Pami, "CLAVEWEB");
            using (Programa p = new Programa())
            {
                p.Dejar("pami_nrobenef.xml", "conclave.xml");
                p.Ingresar();
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("conclave"));
                // With the key, the observer lists number, prescriber, date and each item with its
                // troquel and quantity.
                Assert.Contains("-Receta Numero: 9000001" + Environment.NewLine + "-Prescriptor Nro: 44556" + Environment.NewLine + "-Fecha Receta: 01/12/2026", p.Observador);
                Assert.Contains("-Items: AMOXICILINA 500 MG X 16 (troquel 2222222) x 1", p.Observador);
            }
        }

        [Fact]
        public void PamiRecetaElectronicaSeConsultaPorElManejadorElec()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("pami_elec.xml", "elec.xml");

                p.Ingresar();

                Assert.Contains("<NroReceta>9000001</NroReceta>", p.Rta("elec"));
                // The electronic prescription answer carries NroReceta but no voucher is made.
                Assert.False(p.Existe(@"OPF\elec.pdf"));
                Assert.Contains("ENVIO Y RESPUESTA DE RECETA ELECTRONICA CONVENIOS: PAMI", File.ReadAllText(p.Datos + "/MIDERIO/Logs/Actividades.log"));
            }
        }

        [Fact]
        public void PamiAutorizacionBajaElVoucherDelValidador()
        {
            using (Programa p = new Programa())
            {
                p.Dejar("pami_autorizar.xml", "aut.xml");

                p.Ingresar();

                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("aut"));
                Assert.True(EsPdf(p.Valida + @"\OPF\aut.pdf"));

                // Without the OPF folder the voucher cannot be saved; the answer is still backed up.
                Directory.Delete((p.Valida + @"\OPF").Replace('\\', '/'), true);
                p.Dejar("pami_autorizar.xml", "sinopf.xml");
                // Without OPF the request still leaves IDA and is backed up and answered, but the
                // observer reports 1008 for the voucher.
                Assert.True(Programa.Esperar(() => p.Existe(@"BKP\sinopfbkp.xml") && !p.Existe(@"IDA\sinopf.xml")));
                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("sinopf"));
                Assert.Contains("-(Error:1008)", p.Observador);
            }
        }

        [Fact]
        public void PamiAnulacionSoloAnulaUnaReferenciaAprobada()
        {
            // The reference comes from an approved authorization in the first session; in the
            // second, one annulment uses it and another names reference 1, which was never
            // approved.
            string referencia;
            using (Programa p = new Programa())
            {
                p.Dejar("pami_autorizar.xml", "aut.xml");
                p.Ingresar();
                referencia = ClassManejadorXml.buscar_nodo("", p.Rta("aut"), "EncabezadoMensaje", "NroReferencia");
            }
            using (Programa p = new Programa())
            {
                // REFERENCIA is the placeholder each replacement fills.
                p.Dejar("pami_anular.xml", "anula.xml", "IDA", "REFERENCIA", referencia);
                p.Dejar("pami_anular.xml", "otra.xml", "IDA", "REFERENCIA", "1");

                p.Ingresar();

                Assert.Contains("<CodRtaGeneral>0</CodRtaGeneral>", p.Rta("anula"));
                Assert.Contains("<Mensaje>Referencia a anular inexistente: 1</Mensaje>", p.Rta("otra"));
                Assert.Contains("Errores:" + Environment.NewLine + "-Referencia a anular inexistente: 1", p.Observador);
            }
        }
    }
}
