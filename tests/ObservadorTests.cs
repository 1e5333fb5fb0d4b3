/*
 * Drives ClassObservador directly, without signing in: the test sets the session CUIT and PAMI
 * code, creates the four folders and hands one request to deteccionVal. Programa's constructor
 * empties conveniosAut, so no agreement is authorized and the answer is 9999 with error 1001,
 * repeated in backup and observer.
 */
using System.IO;
using ClienteMiderio;
using Xunit;

namespace ClienteMiderio.Tests
{
    public class ObservadorTests
    {
        [Fact]
        public void Pedido31SinConvenioCargadoRespondeError1001()
        {
            using (Programa p = new Programa())
            {
                ClassSession.cuit = "30712345678";
                ClassSession.cod_pami = "12345";
                foreach (string carpeta in new[] { "IDA", "RTA", "BKP", "OPF" }) Directory.CreateDirectory(p.Valida + "\\" + carpeta);
                ClassObservador observador = new ClassObservador(p.Main);
                string ida = p.Dejar("pami_nrobenef.xml", "receta1.xml", "OPF");

                observador.deteccionVal("receta1.xml", ida);

                string rta = File.ReadAllText(p.Valida + @"\RTA\receta1.xml");
                Assert.Contains("<CodRtaGeneral>9999</CodRtaGeneral>", rta);
                Assert.Contains("(Error:1001) Convenio no Autorizado", rta);
                Assert.Contains("(Error:1001) Convenio no Autorizado", File.ReadAllText(p.Valida + @"\BKP\receta1bkp.xml"));
                Assert.Contains("-(Error:1001) Convenio no Autorizado", p.Observador);
            }
        }
    }
}
