/*
 * Tests the helpers the handlers build on, away from the main window: unwrapping an escaped reply
 * from a SOAP envelope and reading its voucher URL, locating and changing nodes by path,
 * formatting a prescription for the observer, the sums on a voucher PDF, which agreements the
 * database authorizes, and password encoding. Respuesta is a reply template whose {0} takes the
 * items and {1} any block after the detail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ClienteMiderio;
using iTextSharp.text.pdf;
using Xunit;

namespace ClienteMiderio.Tests
{
    /// <summary>The reply parsing, database rules and voucher sums that the handlers rest on.</summary>
    public class ReglasTests
    {
        const string Respuesta = "<MensajeADESFA version=\"3.1.0\"><EncabezadoMensaje><CodAccion>290020</CodAccion><NroReferencia>777</NroReferencia>"
            + "<Validador><Nombre>OSPRUEBA31</Nombre></Validador><Rta><CodRtaGeneral>0</CodRtaGeneral></Rta></EncabezadoMensaje>"
            + "<EncabezadoReceta><Financiador><Codigo>100</Codigo></Financiador><Formulario><Numero>55</Numero></Formulario><FechaReceta>20261214</FechaReceta>"
            + "<RtaAdicional><Linea><Mensaje>aprobada</Mensaje></Linea><Linea><Mensaje>http://127.0.0.1:8085/voucher/777.pdf</Mensaje></Linea></RtaAdicional></EncabezadoReceta>"
            + "<DetalleReceta>{0}</DetalleReceta>{1}</MensajeADESFA>";

        /// <summary>
        /// One item; the voucher sums use its quantity, coverage percentage and unit price.
        /// </summary>
        static string Item(string cantidad, string cobertura, string precio)
        {
            return "<Item><NroItem>1</NroItem><CodTroquel>1</CodTroquel><CantidadSolicitada>" + cantidad + "</CantidadSolicitada><PorcentajeCobertura>" + cobertura
                + "</PorcentajeCobertura><ImporteUnitario>" + precio + "</ImporteUnitario><Alfabeta>1</Alfabeta><Descripcion>X</Descripcion></Item>";
        }

        [Fact]
        public void RespuestaEscapadaDentroDelSobreSeRecuperaYSeLeeSuUrl()
        {
            string sobre = "<soapenv:Envelope><soapenv:Body><validarResponse><return>&lt;?xml version=\"1.0\"?&gt;" + Environment.NewLine
                + string.Format(Respuesta, "", "").Replace("<", "&lt;").Replace(">", "&gt;") + "</return></validarResponse></soapenv:Body></soapenv:Envelope>";

            // arreglar_mayor_menos restores the escaped brackets first, then quitar_soap takes the
            // message out of the envelope, its declaration gaining an encoding attribute.
            string mensaje = ClassManejadorXml.quitar_soap(ClassManejadorXml.arreglar_mayor_menos(sobre));

            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + string.Format(Respuesta, "", ""), mensaje);
            Assert.Equal("http://127.0.0.1:8085/voucher/777.pdf", ClassManejadorXml.url(mensaje));
            // A reply with no link line gives "Error"; text with no envelope gives "error".
            Assert.Equal("Error", ClassManejadorXml.url("<MensajeADESFA/>"));
            Assert.Equal("error", ClassManejadorXml.quitar_soap("<html>Service Unavailable</html>"));
        }

        [Fact]
        public void RutaDeNodoLlevaAlHijoBuscadoAunqueHayaHermanosAntes()
        {
            string xml = string.Format(Respuesta, "", "");

            // The path steps over earlier siblings, and with two Linea elements it carries no
            // index.
            Assert.Equal("/MensajeADESFA/EncabezadoReceta/Financiador/Codigo", ClassManejadorXml.buscar_ruta_nodo("", xml, "Financiador", "Codigo"));
            Assert.Equal("/MensajeADESFA/EncabezadoReceta/RtaAdicional/Linea", ClassManejadorXml.buscar_ruta_nodo("", xml, "RtaAdicional", "Linea"));
            Assert.Contains("<Codigo>9100</Codigo>", ClassManejadorXml.cambiar_un_nodo("", xml, "/MensajeADESFA/EncabezadoReceta/Financiador/Codigo", "9100"));
        }

        [Fact]
        public void RecetaSeMuestraConSuFechaYUnaLineaPorItem()
        {
            string receta = "<NroReceta>9</NroReceta><Prescriptor>44</Prescriptor><Formulario><Fecha>20191205</Fecha><Numero>7</Numero></Formulario>"
                + "<DetalleReceta>uno</DetalleReceta><DetalleReceta>dos</DetalleReceta>";

            // A yyyyMMdd date shows as dd/MM/yyyy, each DetalleReceta becomes its own Items line,
            // and a blank line closes the block; with no detail no Items lines appear.
            Assert.Equal("-Receta Numero: 9\r\n-Prescriptor Nro: 44\r\n-Fecha Receta: 05/12/2019\r\n-Nro Formulario: 7\r\n-Items: uno\r\n-Items: dos\r\n\r\n".Replace("\r\n", Environment.NewLine),
                ClassManejadorXml.getRecetas(receta));
            Assert.Equal("-Receta Numero: 9\r\n-Prescriptor Nro: 44\r\n-Fecha Receta: 05/12/2019\r\n-Nro Formulario: 7\r\n\r\n".Replace("\r\n", Environment.NewLine),
                ClassManejadorXml.getRecetas(receta.Replace("<DetalleReceta>uno</DetalleReceta><DetalleReceta>dos</DetalleReceta>", "")));
        }

        [Fact]
        public void VoucherSumaTotalObraSocialCoseguroYAfiliado()
        {
            // Items are 3 × 100.00 = 300 and 1 × 250.50, total 550.50; main coverage 40% and 50%
            // gives 120 + 125.25 = 245.25; the additional 25% of each gives 75 + 62.625 = 137.625,
            // printed 137.62; the rest, 550.50 − 245.25 − 137.625 = 167.625, printed 167.62.
            string xml = string.Format(Respuesta, Item("3", "40", "100.00") + Item("1", "50", "250.50"),
                "<CoberturasAdicionales><CoberturaAdicional><DetalleReceta>" + Item("3", "25", "100.00") + Item("1", "25", "250.50") + "</DetalleReceta></CoberturaAdicional></CoberturasAdicionales>");
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

            new ClassPdf(xml, "r", pdf, "OSPRUEBA31", true).crear_boucher();

            // The first page's content is decoded as Windows-1252 so the figures can be found as
            // PDF text strings in parentheses.
            string contenido = Encoding.GetEncoding(1252).GetString(new PdfReader(pdf).GetPageContent(1));
            Assert.Contains("($ 550.5)", contenido);
            Assert.Contains("($ 245.25)", contenido);
            Assert.Contains("($ 137.62)", contenido);
            Assert.Contains("($ 167.62)", contenido);
            Assert.Contains("(777)", contenido);

            // A 2.0 voucher names the validator, whatever other Nombre elements follow it.
            string pdf20 = pdf.Replace(".pdf", "20.pdf");
            // The last argument is false here for a 2.0 voucher; the inserted elements put other
            // Nombre values before Financiador.
            new ClassPdf(xml.Replace("<Financiador>", "<Prescriptor><Nombre>LUIS</Nombre></Prescriptor><Beneficiario><Nombre>ANA</Nombre></Beneficiario><Financiador>"), "r", pdf20, "OSPRUEBA31", false).crear_boucher();
            Assert.Contains("(OSPRUEBA31)", Encoding.GetEncoding(1252).GetString(new PdfReader(pdf20).GetPageContent(1)));
        }

        [Fact]
        public void ConveniosDe444SeClavanPorCodigoArt()
        {
            new Programa().Dispose(); // the program's start, which reads which database to use

            // After validadoresAut, codes 123 and 124 are loaded and 444 and 700 are not, and
            // comprobar_convenio accepts 123.
            Assert.True(ClassManejadorBD.validadoresAut(Programa.Cuit, Programa.Pami));

            List<string> codigos = new List<string>();
            foreach (List<string> convenio in ClassSession.conveniosAut.Values) codigos.Add(convenio[2]);
            Assert.Contains("123", codigos);
            Assert.Contains("124", codigos);
            Assert.DoesNotContain("444", codigos);
            Assert.DoesNotContain("700", codigos);
            Assert.True(ClassManejadorXml.comprobar_convenio("123"));
        }

        [Fact]
        public void ValidadoresDePruebaSonLosDeLaFarmaciaFija()
        {
            new Programa().Dispose(); // the program's start, which reads which database to use

            Assert.True(ClassManejadorBD.validadoresTest());

            List<string> codigos = new List<string>();
            foreach (List<string> convenio in ClassSession.conveniosAut.Values) codigos.Add(convenio[2]);
            // The test validators come back as exactly 100 then 700, in that order.
            Assert.Equal(new[] { "100", "700" }, codigos);
        }

        [Fact]
        public void ClaveCodificadaEsMd5EnHexadecimal()
        {
            // "abc" must give its MD5 digest as lowercase hexadecimal.
            Assert.Equal("9098b617171e5464c43a69093fed6963", ClassManejadorBD.EncodePassword("abc"));
        }
    }
}
