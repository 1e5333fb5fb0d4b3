// Stand-in for the insurers' validators (not one of them): a small HTTP server on 127.0.0.1
// that takes the client's SOAP post (<validar> holding a MensajeADESFA) and answers a SOAP
// envelope whose body carries the answer MensajeADESFA as escaped text. The answer is computed
// from the request against datos.xml: known credentials, product prices and coverage, and the
// prescriptions of each beneficiary. Approved claims get a reference number; for 290020 and
// 290120 the answer carries the URL of a voucher PDF that this server then serves.
// Usage: mono Validador.exe [port]   (8085 by default)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Validador
{
    class Program
    {
        static XmlDocument datos = new XmlDocument();
        static string puerto;
        static int ultimaReferencia = 100000;
        // Approved references: what a 20010 may cancel, and the lines of each voucher.
        static readonly Dictionary<string, List<string>> aprobadas = new Dictionary<string, List<string>>();

        static void Main(string[] args)
        {
            puerto = args.Length > 0 ? args[0] : "8085";
            datos.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.xml"));
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            servidor.Start();
            Console.WriteLine("Validador en http://127.0.0.1:" + puerto + "/");
            while (true)
            {
                HttpListenerContext ctx = servidor.GetContext();
                try
                {
                    byte[] salida;
                    if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url.AbsolutePath.StartsWith("/voucher/"))
                    {
                        string referencia = Path.GetFileNameWithoutExtension(ctx.Request.Url.AbsolutePath);
                        if (!aprobadas.ContainsKey(referencia)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                        salida = Voucher(referencia);
                        ctx.Response.ContentType = "application/pdf";
                    }
                    else
                    {
                        string pedido = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        salida = Encoding.UTF8.GetBytes(Sobre(Responder(pedido, ctx.Request.Url.AbsolutePath == "/test")));
                        ctx.Response.ContentType = "text/xml; charset=utf-8";
                    }
                    ctx.Response.OutputStream.Write(salida, 0, salida.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// The answer MensajeADESFA for the one inside the SOAP post; the test URL (/test) says
        /// so in Rta/Descripcion.
        /// </summary>
        static string Responder(string pedido, bool prueba)
        {
            int inicio = pedido.IndexOf("<MensajeADESFA");
            int fin = pedido.IndexOf("</MensajeADESFA>") + "</MensajeADESFA>".Length;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pedido.Substring(inicio, fin - inicio));
            XmlElement raiz = doc.DocumentElement;
            XmlElement encabezado = (XmlElement)raiz.SelectSingleNode("EncabezadoMensaje");
            string accion = Texto(encabezado, "CodAccion");
            string credencial = Texto(raiz, "EncabezadoReceta/Credencial/Numero");
            XmlElement afiliado = (XmlElement)datos.SelectSingleNode("/Datos/Credencial[@Numero='" + credencial + "']");
            List<string> motivos = new List<string>();
            string referencia = null;

            Poner(encabezado, "TipoMsj", "210");
            if (accion == "20010" || accion == "20110")
            {
                string cancelar = Texto(encabezado, "NroReferenciaCancel");
                if (!aprobadas.Remove(cancelar)) motivos.Add("Referencia a anular inexistente: " + cancelar);
            }
            else if (accion == "490220" || accion == "490120")
            {
                string filtro = accion == "490220"
                    ? "@Credencial='" + credencial + "'"
                    : "@Formulario='" + Texto(raiz, "EncabezadoReceta/Formulario/Numero") + "'";
                XmlElement recetas = doc.CreateElement("Recetas");
                foreach (XmlElement receta in datos.SelectNodes("/Datos/Receta[" + filtro + "]"))
                {
                    recetas.AppendChild(Receta(doc, receta));
                }
                if (recetas.HasChildNodes) raiz.AppendChild(recetas);
                else motivos.Add("Sin recetas para " + (accion == "490220" ? "la credencial " + credencial : "el formulario pedido"));
            }
            else
            {
                if (afiliado == null) motivos.Add("Credencial inexistente: " + credencial);
                List<XmlElement> coseguros = new List<XmlElement>();
                foreach (XmlElement item in raiz.SelectNodes("DetalleReceta/Item"))
                {
                    string troquel = Texto(item, "CodTroquel");
                    XmlElement producto = (XmlElement)datos.SelectSingleNode("/Datos/Producto[@Troquel='" + troquel + "']");
                    if (producto == null) { motivos.Add("Producto inexistente, troquel " + troquel); continue; }
                    Poner(item, "Alfabeta", producto.GetAttribute("Alfabeta"));
                    Poner(item, "Descripcion", producto.GetAttribute("Descripcion"));
                    Poner(item, "PorcentajeCobertura", producto.GetAttribute("Cobertura"));
                    Poner(item, "ImporteUnitario", producto.GetAttribute("Precio"));
                    if (afiliado != null && afiliado.GetAttribute("Coseguro") != "0")
                    {
                        XmlElement copia = (XmlElement)item.CloneNode(true);
                        Poner(copia, "PorcentajeCobertura", afiliado.GetAttribute("Coseguro"));
                        coseguros.Add(copia);
                    }
                }
                if (coseguros.Count > 0 && motivos.Count == 0)
                {
                    XmlElement detalle = doc.CreateElement("DetalleReceta");
                    coseguros.ForEach(c => detalle.AppendChild(c));
                    XmlElement cobertura = doc.CreateElement("CoberturaAdicional");
                    cobertura.AppendChild(detalle);
                    XmlElement coberturas = doc.CreateElement("CoberturasAdicionales");
                    coberturas.AppendChild(cobertura);
                    raiz.AppendChild(coberturas);
                }
                if (motivos.Count == 0)
                {
                    referencia = (++ultimaReferencia).ToString();
                    aprobadas[referencia] = Lineas(raiz, afiliado, referencia);
                    Poner(encabezado, "NroReferencia", referencia);
                }
            }

            XmlElement rta = Poner(encabezado, "Rta", null);
            Poner(rta, "CodRtaGeneral", motivos.Count == 0 ? "0" : motivos.Count.ToString());
            Poner(rta, "Descripcion", (motivos.Count == 0 ? "APROBADA" : "RECHAZADA") + (prueba ? " (TEST)" : ""));
            Poner(rta, "Mensaje", motivos.Count == 0 ? "Operacion aprobada" + (referencia != null ? ", referencia " + referencia : "") : motivos[0]);
            if (referencia != null && (accion == "290020" || accion == "290120"))
            {
                motivos.Add("http://127.0.0.1:" + puerto + "/voucher/" + referencia + ".pdf");
            }
            if (motivos.Count > 0)
            {
                XmlElement padre = (XmlElement)raiz.SelectSingleNode("EncabezadoReceta") ?? encabezado;
                XmlElement adicional = Poner(padre, "RtaAdicional", null);
                foreach (string motivo in motivos)
                {
                    XmlElement linea = doc.CreateElement("Linea");
                    Poner(linea, "Mensaje", motivo);
                    adicional.AppendChild(linea);
                }
            }
            return raiz.OuterXml;
        }

        static XmlElement Receta(XmlDocument doc, XmlElement receta)
        {
            XmlElement salida = doc.CreateElement("Receta");
            Poner(salida, "NroReceta", receta.GetAttribute("NroReceta"));
            Poner(salida, "Prescriptor", receta.GetAttribute("Prescriptor"));
            XmlElement formulario = Poner(salida, "Formulario", null);
            Poner(formulario, "Fecha", receta.GetAttribute("Fecha"));
            Poner(formulario, "Numero", receta.GetAttribute("Formulario"));
            foreach (XmlElement item in receta.SelectNodes("Item"))
            {
                XmlElement producto = (XmlElement)datos.SelectSingleNode("/Datos/Producto[@Troquel='" + item.GetAttribute("Troquel") + "']");
                XmlElement detalle = doc.CreateElement("DetalleReceta");
                detalle.InnerText = producto.GetAttribute("Descripcion") + " (troquel " + item.GetAttribute("Troquel") + ") x " + item.GetAttribute("Cantidad");
                salida.AppendChild(detalle);
            }
            return salida;
        }

        // The voucher's text: the reference, the credential and each item with its shares.
        static List<string> Lineas(XmlElement raiz, XmlElement afiliado, string referencia)
        {
            List<string> lineas = new List<string>() { "Comprobante de validacion " + referencia, "Credencial: " + afiliado.GetAttribute("Numero") + " " + afiliado.GetAttribute("Apellido") };
            foreach (XmlElement item in raiz.SelectNodes("DetalleReceta/Item"))
            {
                decimal total = decimal.Parse(Texto(item, "ImporteUnitario"), CultureInfo.InvariantCulture) * decimal.Parse(Texto(item, "CantidadSolicitada"), CultureInfo.InvariantCulture);
                decimal cubierto = total * decimal.Parse(Texto(item, "PorcentajeCobertura"), CultureInfo.InvariantCulture) / 100;
                lineas.Add(Texto(item, "Descripcion") + " x " + Texto(item, "CantidadSolicitada") + ": total $ " + total.ToString("0.00", CultureInfo.InvariantCulture) + ", a cargo de la obra social $ " + cubierto.ToString("0.00", CultureInfo.InvariantCulture));
            }
            return lineas;
        }

        static byte[] Voucher(string referencia)
        {
            MemoryStream pdf = new MemoryStream();
            Document documento = new Document(PageSize.A6);
            PdfWriter.GetInstance(documento, pdf);
            documento.Open();
            foreach (string linea in aprobadas[referencia]) documento.Add(new Paragraph(linea));
            documento.Close();
            return pdf.ToArray();
        }

        // The answer as escaped text in the body, the way the client's validators send it.
        static string Sobre(string mensaje)
        {
            string escapado = mensaje.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                + "<validarResponse><return>&lt;?xml version=\"1.0\"?&gt;" + escapado + "</return></validarResponse>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        static string Texto(XmlNode nodo, string ruta)
        {
            XmlNode hallado = nodo.SelectSingleNode(ruta);
            return hallado == null ? "" : hallado.InnerText;
        }

        // Sets the child's text, adding the child when it is missing; null leaves it empty.
        static XmlElement Poner(XmlElement padre, string nombre, string valor)
        {
            XmlElement hijo = (XmlElement)padre.SelectSingleNode(nombre);
            if (hijo == null)
            {
                hijo = padre.OwnerDocument.CreateElement(nombre);
                padre.AppendChild(hijo);
            }
            if (valor != null) hijo.InnerText = valor;
            return hijo;
        }
    }
}
