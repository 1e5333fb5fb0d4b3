/*
 * Checks the error answers the client writes itself and the refusals it passes on from the
 * validator. Each test leaves sample requests with Dejar, whose extra arguments are
 * find-and-replace pairs applied to the sample text. It then signs in with Ingresar, which
 * processes what is already waiting in IDA, and reads the RTA answer, the BKP backup and the
 * observer text. The later tests alter the loaded agreements after sign-in to force the HTTP and
 * test-mode failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClienteMiderio;
using Xunit;

namespace ClienteMiderio.Tests
{
    /// <summary>Answers the client writes itself, and refusals of the validator.</summary>
    public class ErroresTests
    {
        [Fact]
        public void ErroresDelClienteYRechazosDelValidador()
        {
            using (Programa p = new Programa())
            {
                // The code 12345 is swapped for one the pharmacy lacks, so the answer is 1002 and
                // the observer reports the code it read.
                p.Dejar("convenio31.xml", "otrocodigo.xml", "IDA", "<Codigo>12345</Codigo>", "<Codigo>99999</Codigo>");
                // Code 700 in a 2.0 request gives 1001, while the same code in the 3.1 request on
                // the next line gives 1012.
                p.Dejar("convenio20.xml", "noautorizado.xml", "IDA", "<Codigo>200</Codigo>", "<Codigo>700</Codigo>");
                p.Dejar("convenio31.xml", "nodetectado.xml", "IDA", "<Codigo>100</Codigo>", "<Codigo>700</Codigo>");
                p.Dejar("convenio20.xml", "art20.xml", "IDA", "<Codigo>200</Codigo>", "<Codigo>444123</Codigo>");
                // Two replacement pairs change the credential and the troquel; the validator
                // refuses with CodRtaGeneral 2, its errors are listed in the observer, and no
                // voucher PDF is made.
                p.Dejar("convenio31.xml", "credencial.xml", "IDA", "150123456700", "999", "1111111", "1234567");
                // A code that is not a number: each handler answers 1003 itself.
                p.Dejar("convenio31.xml", "letras31.xml", "IDA", "<Codigo>100</Codigo>", "<Codigo>ABC</Codigo>");
                p.Dejar("convenio20A.xml", "letras20a.xml", "IDA", "<Nombre>300</Nombre>", "<Nombre>OSANTERIOR</Nombre>");
                p.Dejar("pami20.xml", "letrasp20.xml", "IDA", "MIDERIO-PAMI", "DESCONOCIDA");
                foreach (string pedido in new[] { "pami_nrobenef", "pami_elec", "pami_autorizar" })
                    p.Dejar(pedido + ".xml", "letras_" + pedido + ".xml", "IDA", "<Codigo>500807</Codigo>", "<Codigo>PAMI</Codigo>");

                p.Ingresar();

                Assert.Contains("(Error:1002) Codigo Incorrecto", p.Rta("otrocodigo"));
                Assert.Contains("Codigo detectado: 99999", p.Observador);
                Assert.Contains("(Error:1001) Convenio no Autorizado", p.Rta("noautorizado"));
                Assert.Contains("(Error:1012) Convenio no Detectado", p.Rta("nodetectado"));
                Assert.Contains("(Error:1015) Art en 2.0", p.Rta("art20"));
                string rechazo = p.Rta("credencial");
                Assert.Contains("<CodRtaGeneral>2</CodRtaGeneral>", rechazo);
                Assert.False(p.Existe(@"OPF\credencial.pdf"));
                Assert.Contains("Errores:" + Environment.NewLine + "-Credencial inexistente: 999" + Environment.NewLine + "-Producto inexistente, troquel 1234567", p.Observador);
                // These failed requests are removed from IDA rather than left to be picked up
                // again.
                foreach (string nombre in new[] { "otrocodigo", "nodetectado", "credencial" }) Assert.False(p.Existe(@"IDA\" + nombre + ".xml"));
                foreach (string nombre in new[] { "letras31", "letras20a", "letrasp20", "letras_pami_nrobenef", "letras_pami_elec", "letras_pami_autorizar" })
                    Assert.Contains("(Error:1003) Error al procesar el Xml antes de envio.", p.Rta(nombre));
                Assert.Contains("-(Error:1003) Error al procesar el Xml antes del envio.", p.Observador);
                foreach (string nombre in new[] { "letras31", "letrasp20", "letras_pami_elec" }) Assert.False(p.Existe(@"IDA\" + nombre + ".xml"));
            }
        }

        [Fact]
        public void ValidadorQueNoRespondeDaError1006()
        {
            using (Programa p = new Programa())
            {
                p.Ingresar();
                // Sign-in comes first so the agreements exist; index 3 of each is then pointed at
                // a local port with no service, so posting fails.
                foreach (List<string> convenio in ClassSession.conveniosAut.Values) convenio[3] = "http://127.0.0.1:9/validar";

                p.Dejar("convenio31.xml", "caido.xml");

                // Left after sign-in, the request is handled by the folder watch; Esperar pumps
                // window messages until it leaves IDA and its backup appears, or 20 seconds pass.
                Assert.True(Programa.Esperar(() => !p.Existe(@"IDA\caido.xml") && p.Existe(@"BKP\caidobkp.xml")));
                Assert.Contains("(Error:1006) Error HTTP", p.Rta("caido"));
                Assert.Contains("-(Error:1006) Error HTTP", p.Observador);
                Assert.Contains("(Error:1006) Error HTTP", File.ReadAllText(p.Datos + "/MIDERIO/Logs/Errores.log"));
            }
        }

        [Fact]
        public void ModoTestUsaLaUrlDeTestYSinElla1014()
        {
            using (Programa p = new Programa())
            {
                // Test mode must be on before Ingresar, since pending requests are processed
                // during sign-in.
                ClassSession.esTest = true;
                p.Dejar("convenio31.xml", "prueba.xml");
                p.Dejar("convenio31.xml", "sintest.xml", "IDA", "<Codigo>100</Codigo>", "<Codigo>600</Codigo>");

                p.Ingresar();

                Assert.Contains("<Descripcion>APROBADA (TEST)</Descripcion>", p.Rta("prueba"));
                Assert.Contains("(Error:1014) Convenio sin test", p.Rta("sintest"));
                Assert.Contains("(Error:1014) Convenio sin test", p.Bkp("sintest"));
                Assert.False(p.Existe(@"IDA\sintest.xml"));

                // Every other handler also ends its flow at 1014 instead of posting to no URL.
                foreach (List<string> convenio in ClassSession.conveniosAut.Values) convenio[5] = "";
                ClassObservador observador = new ClassObservador(p.Main);
                foreach (string pedido in new[] { "pami_nrobenef", "pami_elec", "pami_autorizar", "pami20", "convenio20", "convenio20A" })
                {
                    // The request goes to OPF, not IDA, and is handed straight to deteccionVal, so
                    // its answer can be read right after the call.
                    observador.deteccionVal(pedido + ".xml", p.Dejar(pedido + ".xml", pedido + ".xml", "OPF"));
                    Assert.Contains("(Error:1014) Convenio sin test", p.Rta(pedido));
                }
            }
        }
    }
}
