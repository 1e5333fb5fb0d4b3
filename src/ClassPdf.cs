/*
 * Builds a small A6 PDF voucher from an XML prescription reply and writes it to the file path
 * given to the constructor. crear_boucher opens the document and calls the section builders in a
 * fixed order: barcodes, header line, data block, special authorisation, item lines with
 * co-insurance and totals, then the signature footer. Single values are pulled from the raw XML
 * text by buscar_nodo, a streaming lookup by element names, while item lists are read with XPath
 * from a loaded XmlDocument. The sections share state through fields: crear_codigos stores the
 * reference number in validacion for the data block, the item loops add into three totals that
 * crear_resumen prints, and the coseguro flag set by the constructor decides whether the footer
 * gets an Email line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SkiaSharp;

namespace ClienteMiderio
{
    class ClassPdf
    {
        /// <summary>
        /// The XML reply text, the source of every value shown on the voucher.
        /// </summary>
        string respuesta;
        string nombre;
        /// <summary>
        /// Output file; crear_boucher opens it with FileMode.Create, so an existing file there is
        /// replaced.
        /// </summary>
        string path;
        /// <summary>
        /// Printed first on the header line, ahead of today's date.
        /// </summary>
        string convenio;

        /// <summary>
        /// Set by crear_codigos to the NroReferencia value and read by crear_datos_caratula, so
        /// crear_codigos must run first; until then it is null and the VALIDACIÓN line shows only
        /// its label.
        /// </summary>
        string validacion;

        /// <summary>
        /// When true, the first cell of the data block shows Financiador/Codigo; when false,
        /// Validador/Nombre.
        /// </summary>
        bool tresuno = true;
        /// <summary>
        /// True when the XML holds additional coverages; only crear_footer reads it, and then
        /// leaves out the Email line.
        /// </summary>
        bool coseguro = false;

        /// <summary>
        /// Running totals that start at zero; only the item loops add to them and nothing resets
        /// them, so they hold the sums of every item this instance has processed.
        /// </summary>
        float total_receta=0;
        float total_os = 0;
        float total_co_os = 0;
        /// <summary>
        /// Additional coverage is detected by a plain substring test, so only the exact text
        /// &lt;CoberturasAdicionales&gt; counts; a tag with attributes or a self-closing tag does
        /// not set coseguro. A null Xml throws here.
        /// </summary>
        public ClassPdf(string Xml, string Nombre, string Path, string Convenio, bool Tresuno)
        {
            tresuno = Tresuno;
            if(Xml.Contains("<CoberturasAdicionales>"))
            {
                coseguro = true;
            }
            respuesta = Xml;
            nombre = Nombre;
            path = Path;
            convenio = Convenio;
        }

        /// <summary>
        /// Section order matters: crear_codigos fills validacion before crear_datos_caratula prints
        /// it, and crear_footer must come last because it closes the document.
        /// </summary>
        public void crear_boucher()
        {
            string xml = respuesta;
            Document doc;

            // A6 page with left, right, top and bottom margins of 10, 10, 5 and 5 points.
            doc = new Document(PageSize.A6, 10f, 10f, 5f, 5f);

            //// Using a normal font
            iTextSharp.text.Font _standardFont = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, 8, iTextSharp.text.Font.NORMAL, new iTextSharp.text.BaseColor(Color.Black));

            // Blank spacer line; it is passed to every section, but only crear_footer adds it to
            // the page.
            Paragraph saltoDeLinea1 = new Paragraph("                                                       ");

            // FileMode.Create overwrites any existing file at path. The stream is released even
            // when a step throws, so a partial file is not left locked.
            using (FileStream salida = new FileStream(path, FileMode.Create))
            {
                // Binds the document to the file stream; this must happen before doc.Open for
                // content to be written.
                PdfWriter.GetInstance(doc, salida);
                doc.Open();
                crear_codigos(doc, _standardFont, saltoDeLinea1,xml);
                crear_cabezera(doc, _standardFont, saltoDeLinea1);
                crear_datos_caratula(doc, _standardFont, saltoDeLinea1,xml);
                crear_especiales(doc, _standardFont, saltoDeLinea1,xml);           
                crear_medicamentos(doc, _standardFont, saltoDeLinea1,xml);
                crear_footer(doc, _standardFont, saltoDeLinea1);

                doc.Close();
            }
        }

        /// <summary>
        /// Adds a centred block of two Code 128 barcodes, each with its text below it: first the
        /// message reference number, then the prescription number.
        /// </summary>
        public void crear_codigos(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1,string xml)
        {
            string num_ref = "";
            if (tresuno == true)
            {
                num_ref = buscar_nodo("", xml, "EncabezadoMensaje", "NroReferencia");
            }
            else
            {
                num_ref = buscar_nodo("", xml, "EncabezadoMensaje", "NroReferencia");
            }

            // Formulario/Numero is the prescription number; crear_datos_caratula reads the same
            // value again for its Rec. line.
            string num_rec = buscar_nodo("", xml, "Formulario", "Numero");

            //convertimos el valor del num_ref a codigo de barras
            iTextSharp.text.Image codeBmp = iTextSharp.text.Image.GetInstance(convertir_barcode(num_ref), SKEncodedImageFormat.Png);
            iTextSharp.text.Image codeBmp2 = iTextSharp.text.Image.GetInstance(convertir_barcode(num_rec), SKEncodedImageFormat.Png);

            // Kept in a field so the data block can print the same reference number without
            // another lookup.
            validacion = num_ref;

            //creamos la table1
            PdfPTable table = new PdfPTable(3);
            // Relative widths put the barcode and its text in a middle column of 70 percent,
            // padded by 15 percent on each side.
            float[] widths = new float[] {15,70,15};
            table.SetWidthPercentage(widths, doc.PageSize);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_LEFT;
            // One borderless empty cell fills both outer columns of every row.
            PdfPCell limpioCell = new PdfPCell(new Phrase("", _standardFont));
            limpioCell.BorderWidth = 0f;

            PdfPCell stationCell = new PdfPCell(new Phrase(num_ref, _standardFont));

            stationCell.BorderWidth = 0f;
            stationCell.HorizontalAlignment = Element.ALIGN_CENTER;
            PdfPCell stationCell1 = new PdfPCell(codeBmp);
            stationCell1.HorizontalAlignment = Element.ALIGN_CENTER;
            stationCell1.BorderWidth = 0f;
            // Three cells per row: this row holds the reference barcode, the next one its digits.
            table.AddCell(limpioCell);
            table.AddCell(stationCell1);
            table.AddCell(limpioCell);
            table.AddCell(limpioCell);
            table.AddCell(stationCell);
            table.AddCell(limpioCell);


            // The same two-row pattern repeats for the prescription number.
            stationCell = new PdfPCell(new Phrase(num_rec, _standardFont));

            stationCell.BorderWidth = 0f;
            stationCell.HorizontalAlignment = Element.ALIGN_CENTER;

            stationCell1 = new PdfPCell(codeBmp2);
            stationCell1.HorizontalAlignment = Element.ALIGN_CENTER;
            stationCell1.BorderWidth = 0f;

            table.AddCell(limpioCell);
            table.AddCell(stationCell1);
            table.AddCell(limpioCell);
            table.AddCell(limpioCell);
            table.AddCell(stationCell);
            table.AddCell(limpioCell);

            doc.Add(table);
        }

        /// <summary>
        /// Adds one bold 9-point line with the agreement name, today's date and a fixed title.
        /// </summary>
        public void crear_cabezera(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1)
        {
            Paragraph header = new Paragraph();
            header.Font = FontFactory.GetFont(FontFactory.HELVETICA, 9, iTextSharp.text.Font.BOLD, new BaseColor(Color.Black));



            DateTime aDate = DateTime.Now;
            // With no culture given, the "/" in this format is replaced by the current culture's
            // date separator.
            String th_date = aDate.ToString("dd/MM/yyyy");

            header.Add(new Chunk(convenio + " " + th_date + " Cliente de Validación Miderio"));
            doc.Add(header);

        }


        /// <summary>
        /// Adds a two-column block of five rows: pharmacy and fiscal notice, session name and CUIT,
        /// validation number and today's date, issue date and prescription number, affiliate and
        /// prescriber licence.
        /// </summary>
        public void crear_datos_caratula(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1, string xml)
        {
            string farmacia = "";
            if (tresuno == true)
            {
                farmacia = buscar_nodo("", xml, "Financiador", "Codigo");
            }
            else
            {
                farmacia = buscar_nodo("", xml, "Validador", "Nombre");
            }
           


            // No widths are set, so both columns share the page width equally.
            PdfPTable table = new PdfPTable(2);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_LEFT;

            //fila 1
            PdfPCell stationCell = new PdfPCell(new Phrase(farmacia, _standardFont));

            stationCell.BorderWidth = 0f;
            // A 0.9-point bottom border under the first row separates it from the rest of the
            // block.
            stationCell.BorderWidthBottom = 0.9f;
            PdfPCell stationCell1 = new PdfPCell(new Phrase("DOCUMENTO NO FISCAL", _standardFont));

            stationCell1.BorderWidth = 0f;
            stationCell1.BorderWidthBottom = 0.9f;

            table.AddCell(stationCell);
            table.AddCell(stationCell1);

            //fila 2
            stationCell = new PdfPCell(new Phrase(ClassSession.nombre, _standardFont));

            stationCell.BorderWidth = 0f;

            // The name and CUIT in the second row come from ClassSession's static members as they
            // stand when the PDF is built, not from the XML.
            stationCell1 = new PdfPCell(new Phrase("CUIT: " + ClassSession.cuit, _standardFont));

            stationCell1.BorderWidth = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell1);

            //fila 3
            stationCell = new PdfPCell(new Phrase("VALIDACIÓN: " + validacion, _standardFont));

            stationCell.BorderWidth = 0f;
            DateTime aDate = DateTime.Now;
            // The authorisation date printed is the current date, not a value from the XML.
            stationCell1 = new PdfPCell(new Phrase("Aut.: " + aDate.ToString("dd/MM/yyyy"), _standardFont));

            stationCell1.BorderWidth = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell1);

            //fila 4
            string emi_date = buscar_nodo("", xml, "EncabezadoReceta", "FechaReceta");

            // FechaReceta must be exactly eight digits in year, month, day order; an empty result
            // from buscar_nodo or any other shape throws a FormatException and the PDF is not
            // finished.
            DateTime dateTime = DateTime.ParseExact(emi_date, "yyyyMMdd", CultureInfo.InvariantCulture);
            string th_date = dateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            stationCell = new PdfPCell(new Phrase("Emision: " + th_date, _standardFont));
            stationCell.BorderWidth = 0f;

            string num_rec = buscar_nodo("", xml, "Formulario", "Numero");

            stationCell1 = new PdfPCell(new Phrase("Rec.: " + num_rec, _standardFont));

            stationCell1.BorderWidth = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell1);

            //fila 5  
            string num_afi = buscar_nodo("", xml, "Credencial", "Numero");
            string ape_ben =  buscar_nodo("", xml, "Beneficiario", "Apellido");

            // The affiliate is shown by surname when Beneficiario/Apellido has text; otherwise the
            // credential number is printed.
            if (ape_ben == "")
            {
                stationCell = new PdfPCell(new Phrase("Afiliado: " + num_afi, _standardFont));

                stationCell.BorderWidth = 0f;
                stationCell.BorderWidthBottom = 0.9f;
            }
            else
            {
                stationCell = new PdfPCell(new Phrase("Afiliado: " + ape_ben, _standardFont));

                stationCell.BorderWidth = 0f;
                stationCell.BorderWidthBottom = 0.9f;
            }
               
            
            // Prescriber licence number; an empty lookup prints just the "Matr.: " label.
            string num_mat= buscar_nodo("", xml, "Prescriptor", "NroMatricula");

            stationCell1 = new PdfPCell(new Phrase("Matr.: " + num_mat, _standardFont));

            stationCell1.BorderWidth = 0f;
            stationCell1.BorderWidthBottom = 0.9f;

            table.AddCell(stationCell);
            table.AddCell(stationCell1);
            doc.Add(table);
        }

        /// <summary>
        /// Adds a derivation number line only for the three validator names checked below and only
        /// when Formulario/NroAutEspecial has text; otherwise the page gets nothing from this
        /// method.
        /// </summary>
        public void crear_especiales(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1, string xml)
        {
            string obrasocial = buscar_nodo("", xml, "Validador", "Nombre");           
            if (obrasocial == "217" || obrasocial == "MIDERIO-OSEF" || obrasocial == "OSEF")
            {
                String nro_aut = "";
                nro_aut = buscar_nodo("", xml, "Formulario", "NroAutEspecial");

                if (nro_aut == "")
                {
                }
                    else{

                        PdfPCell stationCell = new PdfPCell(new Phrase("Nro. Derivación: " + nro_aut, _standardFont));

                stationCell.BorderWidth = 0f;
                stationCell.BorderWidthBottom = 0.9f;
                
                PdfPTable table = new PdfPTable(1);
                table.WidthPercentage = 100;
                table.HorizontalAlignment = Element.ALIGN_LEFT;

                table.AddCell(stationCell);
                doc.Add(table);
                    }

               
            }
        }

        public void crear_medicamentos(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1, string xml)
        {
            // A smaller 6-point font keeps long item descriptions within the 40 percent column.
            iTextSharp.text.Font _items = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, 6, iTextSharp.text.Font.NORMAL, new iTextSharp.text.BaseColor(Color.Black));

            //creamos la table1
            PdfPTable table = new PdfPTable(4);
            float[] widths = new float[] { 40f, 20f, 20f, 20f };
            table.SetWidthPercentage(widths, doc.PageSize);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_LEFT;

           


            XmlDocument doc1 = new XmlDocument();
            // With no resolver, external resources referenced by the XML are not fetched while
            // loading; malformed XML makes LoadXml throw.
            doc1.XmlResolver = null;
            doc1.LoadXml(xml);

            // The absolute path requires MensajeADESFA as root; with no matching Item the table
            // gets no rows and the totals stay unchanged.
            XmlNodeList items = doc1.DocumentElement.SelectNodes("/MensajeADESFA/DetalleReceta/Item");

            string nro_item;
            string cod_tro;
            string cantidad;
            string cobertura;
            string imp_uni;
            string alfabeta;
            string descr;

            foreach (XmlNode it in items)
            {
                
                // Each Item must have all seven child elements, because a missing one makes
                // SelectSingleNode return null and InnerText throw.
                nro_item = it.SelectSingleNode("NroItem").InnerText;
                cod_tro = it.SelectSingleNode("CodTroquel").InnerText;
                cantidad = it.SelectSingleNode("CantidadSolicitada").InnerText;
                cobertura = it.SelectSingleNode("PorcentajeCobertura").InnerText;
                imp_uni = it.SelectSingleNode("ImporteUnitario").InnerText;
                alfabeta = it.SelectSingleNode("Alfabeta").InnerText;
                descr = it.SelectSingleNode("Descripcion").InnerText;
                // Amounts are parsed with the invariant culture, so they must use a period as
                // decimal mark; for example unit price 12.5 and quantity 2 give suma 25.
                float suma = float.Parse(imp_uni, CultureInfo.InvariantCulture.NumberFormat) * float.Parse(cantidad, CultureInfo.InvariantCulture.NumberFormat);
                total_receta = total_receta + suma;

                string trunc_alf = alfabeta;

                // A non-empty Descripcion replaces the Alfabeta code in the item text.
                if (descr != "")
                {
                    trunc_alf = descr;
                }
                // The coverage share is the item total times the percentage. For example, unit
                // 100, quantity 3 and 40% give suma 300 and imp_os 120.
                float imp_os = suma * float.Parse(cobertura, CultureInfo.InvariantCulture.NumberFormat) / 100;
                total_os = total_os + imp_os;

                PdfPCell stationCell = new PdfPCell(new Phrase(nro_item + " Alf: " + trunc_alf + " Cant: " + cantidad, _items));


                stationCell.BorderWidth = 0f;
 
                PdfPCell stationCell1 = new PdfPCell(new Phrase("$ " + imp_uni, _standardFont));

                stationCell1.BorderWidth = 0f;


                // The line total prints with float's default formatting in the current culture,
                // not truncated like the summary figures.
                PdfPCell stationCell2 = new PdfPCell(new Phrase("$ " + suma, _standardFont));

                stationCell2.BorderWidth = 0f;

                PdfPCell stationCell3 = new PdfPCell(new Phrase(cobertura + " %", _standardFont));

                stationCell3.BorderWidth = 0f;

                table.AddCell(stationCell);
                table.AddCell(stationCell1);
                table.AddCell(stationCell2);
                table.AddCell(stationCell3);

            }

            doc.Add(table);

            // crear_coseguro runs before crear_resumen because it fills total_co_os, which the
            // summary subtracts.
            crear_coseguro(doc, _standardFont, saltoDeLinea1, xml);

            crear_resumen(doc, _standardFont, saltoDeLinea1, total_receta, total_os,total_co_os);

        }

        /// <summary>
        /// Adds a COSEGURO heading row and a row for each additional coverage item with a non-zero
        /// percentage, adding each item's covered share to total_co_os.
        /// </summary>
        public void crear_coseguro(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1, string xml)
        {
            iTextSharp.text.Font _items = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, 6, iTextSharp.text.Font.NORMAL, new iTextSharp.text.BaseColor(Color.Black));

            // One blank cell with a top border fills the second and fourth columns of the heading
            // row.
            PdfPCell stationCell3 = new PdfPCell(new Phrase("", _standardFont));

            stationCell3.BorderWidth = 0f;
            stationCell3.BorderWidthTop = 0.9f;
            //creamos la table1
            PdfPTable table = new PdfPTable(4);
            float[] widths = new float[] { 40f, 20f, 20f, 20f };
            table.SetWidthPercentage(widths, doc.PageSize);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_LEFT;




            // The heading row is added even when the XML has no additional coverages, so the
            // section then shows only "COSEGURO:".
            PdfPCell stationCell = new PdfPCell(new Phrase("COSEGURO:", _standardFont));
            stationCell.BorderWidth = 0f;
            stationCell.BorderWidthTop = 0.9f;


            PdfPCell stationCell2 = new PdfPCell(new Phrase("", _standardFont));

            stationCell2.BorderWidth = 0f;
            stationCell2.BorderWidthTop = 0.9f;
            

            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);


            XmlDocument doc1 = new XmlDocument();
            doc1.XmlResolver = null;
            doc1.LoadXml(xml);

            // Additional coverage items sit under
            // CoberturasAdicionales/CoberturaAdicional/DetalleReceta; every coverage block
            // matches, so items from several blocks all add to total_co_os.
            XmlNodeList items = doc1.DocumentElement.SelectNodes("/MensajeADESFA/CoberturasAdicionales/CoberturaAdicional/DetalleReceta/Item");

            string nro_item;
            string cod_tro;
            string cantidad;
            string cobertura;
            string imp_uni;
            string alfabeta;
            string descr;

            foreach (XmlNode it in items)
            {
                nro_item = it.SelectSingleNode("NroItem").InnerText;
                cod_tro = it.SelectSingleNode("CodTroquel").InnerText;
                cantidad = it.SelectSingleNode("CantidadSolicitada").InnerText;
                cobertura = it.SelectSingleNode("PorcentajeCobertura").InnerText;
                imp_uni = it.SelectSingleNode("ImporteUnitario").InnerText;
                alfabeta = it.SelectSingleNode("Alfabeta").InnerText;
                descr = it.SelectSingleNode("Descripcion").InnerText; 
                float suma = float.Parse(imp_uni, CultureInfo.InvariantCulture.NumberFormat) * float.Parse(cantidad, CultureInfo.InvariantCulture.NumberFormat);

                string trunc_alf = alfabeta;

                if (descr != "")
                {
                    trunc_alf = descr;
                }
                // Co-insurance shares follow the same item-total-times-percentage rule and feed
                // total_co_os, which the summary uses.
                float imp_os = suma * float.Parse(cobertura, CultureInfo.InvariantCulture.NumberFormat) / 100;
                total_co_os = total_co_os + imp_os;

                // The test compares text, so only a percentage written exactly as "0" hides the
                // row; such an item adds zero to total_co_os anyway, since 0 percent of any suma
                // is 0.
                if (cobertura != "0")
                {
                    PdfPCell stationCell1 = new PdfPCell(new Phrase(nro_item + " Alf: " + trunc_alf + " Cant: " + cantidad, _items));

                    stationCell1.BorderWidth = 0f;

                    PdfPCell stationCell12 = new PdfPCell(new Phrase("$ " + imp_uni, _standardFont));

                    stationCell12.BorderWidth = 0f;


                    PdfPCell stationCell2sum = new PdfPCell(new Phrase("$ " + suma, _standardFont));

                    stationCell2sum.BorderWidth = 0f;

                    PdfPCell stationCell3por = new PdfPCell(new Phrase(cobertura + " %", _standardFont));

                    stationCell3por.BorderWidth = 0f;

                    table.AddCell(stationCell1);
                    table.AddCell(stationCell12);
                    table.AddCell(stationCell2sum);
                   table.AddCell(stationCell3por);


                }

            }

            doc.Add(table);

        }

        /// <summary>
        /// The three total parameters share names with the fields and hide them inside this method;
        /// the values come from crear_medicamentos.
        /// </summary>
        public void crear_resumen(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1, float total_receta, float total_os,float total_co_os)
        {
            PdfPCell stationCell3 = new PdfPCell(new Phrase("", _standardFont));

            stationCell3.BorderWidth = 0f;
            stationCell3.BorderWidthTop = 0.9f;
            //creamos la table1
            PdfPTable table = new PdfPTable(4);
            float[] widths = new float[] { 40f, 20f, 20f, 20f };
            table.SetWidthPercentage(widths, doc.PageSize);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_LEFT;




            PdfPCell stationCell = new PdfPCell(new Phrase("TOTAL RECETA", _standardFont));
            stationCell.BorderWidth = 0f;
            stationCell.BorderWidthTop = 0.9f;


            // Totals pass through Truncate and print as doubles, so trailing zeros are dropped,
            // for example 12.30 shows as 12.3.
            PdfPCell stationCell2 = new PdfPCell(new Phrase("$ " + Truncate(total_receta,2), _standardFont));

            stationCell2.BorderWidth = 0f;
            stationCell2.BorderWidthTop = 0.9f;

            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);


            stationCell = new PdfPCell(new Phrase("A CARGO DEL AFILIADO", _standardFont));
            
            stationCell.BorderWidth = 0f;
          
            // The affiliate pays what neither coverage does: a 300 total with 120 from the insurer
            // and 30 from co-insurance gives 150.
            stationCell2 = new PdfPCell(new Phrase("$ " + Truncate((total_receta - total_os - total_co_os), 2), _standardFont));
            stationCell2.BorderWidth = 0f;

            // The blank cell is used again for the remaining rows with its top border turned off,
            // so only the first summary row has a rule above it.
            stationCell3.BorderWidthTop = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);


            stationCell = new PdfPCell(new Phrase("A CARGO DE OBRA SOCIAL", _standardFont));

            stationCell.BorderWidth = 0f;

            stationCell2 = new PdfPCell(new Phrase("$ " + Truncate(total_os,2), _standardFont));

            stationCell2.BorderWidth = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);

            stationCell = new PdfPCell(new Phrase("A CARGO DE COSEGURO", _standardFont));

            stationCell.BorderWidth = 0f;

            stationCell2 = new PdfPCell(new Phrase("$ " + Truncate(total_co_os, 2), _standardFont));

            stationCell2.BorderWidth = 0f;

            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);

            stationCell = new PdfPCell(new Phrase("COSTO DE LA RECETA", _standardFont));

            stationCell.BorderWidth = 0f;

            // The prescription cost line always shows a fixed zero amount.
            stationCell2 = new PdfPCell(new Phrase("$ 0.00", _standardFont));

            stationCell2.BorderWidth = 0f;


            table.AddCell(stationCell);
            table.AddCell(stationCell3);
            table.AddCell(stationCell2);
            table.AddCell(stationCell3);
            doc.Add(table);
        }

        /// <summary>
        /// Adds signature boxes with labels for name, address, affiliate consent, ID and phone, an
        /// Email box when there is no additional coverage, and then closes the document, so no
        /// section can be added after it.
        /// </summary>
        public void crear_footer(Document doc, iTextSharp.text.Font _standardFont, Paragraph saltoDeLinea1)
        {

            PdfPCell stationCell0 = new PdfPCell(new Phrase("", _standardFont));
            stationCell0.BorderWidth = 0f;

            doc.Add(saltoDeLinea1);


         
            PdfPTable table = new PdfPTable(3);
            // A narrow 10 percent middle column keeps the left and right signature boxes apart.
            float[] widths = new float[] { 45f, 10f, 45f };
            table.SetWidthPercentage(widths, doc.PageSize);
            table.WidthPercentage = 100;
            table.HorizontalAlignment = Element.ALIGN_CENTER;
            PdfPCell stationCell = new PdfPCell(new Phrase("", _standardFont));
            stationCell.BorderWidth = 0f;

            // Each box is a top border drawn as a line to write above, with its label centred
            // under it.
            PdfPCell stationCell2 = new PdfPCell(new Phrase("Apellido y Nombre", _standardFont));
            stationCell2.BorderWidth = 0f;
            stationCell2.BorderWidthTop = 0.9f;
            stationCell2.Bottom = 3.5f;
            stationCell2.FixedHeight = 30;
            stationCell2.HorizontalAlignment = Element.ALIGN_CENTER;

            // The right box of the first row has no border, leaving that space empty.
            PdfPCell stationCell3 = new PdfPCell(new Phrase("", _standardFont));
            stationCell3.BorderWidth = 0f;
            stationCell3.Bottom = 3.5f;
            stationCell3.FixedHeight = 30;

            table.AddCell(stationCell2);
            table.AddCell(stationCell0);
            table.AddCell(stationCell3);



            stationCell2 = new PdfPCell(new Phrase("Domicilio", _standardFont));
            stationCell2.BorderWidth = 0f;
            stationCell2.BorderWidthTop = 0.9f;
            stationCell2.Bottom = 3.5f;
            stationCell2.FixedHeight = 30;
            stationCell2.HorizontalAlignment = Element.ALIGN_CENTER;

            stationCell3 = new PdfPCell(new Phrase("Conforme Afiliado", _standardFont));
            stationCell3.BorderWidth = 0f;
            stationCell3.BorderWidthTop = 0.9f;
            stationCell3.FixedHeight = 30;
            stationCell3.HorizontalAlignment = Element.ALIGN_CENTER;

            table.AddCell(stationCell2);
            table.AddCell(stationCell0);
            table.AddCell(stationCell3);



            stationCell2 = new PdfPCell(new Phrase("DNI", _standardFont));
            stationCell2.BorderWidth = 0f;
            stationCell2.BorderWidthTop = 0.9f;
            stationCell2.Bottom = 3.5f;
            // The DNI box is given a fixed height of 20 points, the other boxes 30.
            stationCell2.FixedHeight = 20;
            stationCell2.HorizontalAlignment = Element.ALIGN_CENTER;

            stationCell3 = new PdfPCell(new Phrase("Telefono", _standardFont));
            stationCell3.BorderWidth = 0f;
            stationCell3.BorderWidthTop = 0.9f;
            stationCell3.Bottom = 3.5f;
            stationCell3.FixedHeight = 30;
            stationCell3.HorizontalAlignment = Element.ALIGN_CENTER;

            table.AddCell(stationCell2);
            table.AddCell(stationCell0);
            table.AddCell(stationCell3);



            doc.Add(table);

            PdfPTable table2 = new PdfPTable(1);
            table2.WidthPercentage = 100;
            table2.HorizontalAlignment = Element.ALIGN_CENTER;

            // The Email box is added only when the constructor found no additional coverages.
            if (coseguro == false)
            {
                PdfPCell stationCell4 = new PdfPCell(new Phrase("Email", _standardFont));
                stationCell4.BorderWidth = 0f;
                stationCell4.BorderWidthTop = 0.9f;
                stationCell4.Bottom = 3.5f;
                stationCell4.HorizontalAlignment = Element.ALIGN_CENTER;
               
                table2.AddCell(stationCell4);
                doc.Add(table2);

            }

            // Closing here finishes the PDF; crear_boucher relies on this being its last section
            // call.
            doc.Close();

        }

        /// <summary>
        /// Drops digits instead of rounding, toward zero. For example, 12.349 with 2 digits gives
        /// 12.34, and -1.239 gives -1.23. The float is cut as it prints, through decimal, so 0.29f
        /// stays 0.29.
        /// </summary>
        public double Truncate(float value, int digits)
        {
            // For 2 digits the multiplier is 100.
            double mult = Math.Pow(10.0, digits);
            // The round-trip string is the float's shortest exact text, and decimal keeps it in
            // base ten; NaN, infinities or values beyond decimal's range make this parse throw.
            decimal impreso = decimal.Parse(value.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
            // Multiplying and dividing in decimal is exact, so 12.349 becomes 1234.9, is cut to
            // 1234 and divided back to 12.34 before the cast to double.
            double result = (double)(Math.Truncate((decimal)mult * impreso) / (decimal)mult);
            return result;
        }

        /// <summary>
        /// Encodes the text as a Code 128 barcode drawn as black bars on white and returns it as a
        /// bitmap for crear_codigos.
        /// </summary>
        public SKBitmap convertir_barcode(string data)
        {
            Barcode128 code128 = new Barcode128();
            code128.Code = data;
            SKBitmap bm = code128.CreateDrawingImage(Color.Black, Color.White);
            return bm;
        }



        /// <summary>
        /// Returns the text of the first nodoHijo element found after the first nodoPadre start
        /// tag, or "" when either is missing; the path argument is not read.
        /// </summary>
        public string buscar_nodo(String path, String respuesta, String nodoPadre, String nodoHijo)
        {
            string nombreNodo = nodoPadre;
            string resultado = "";
            XmlTextReader reader = new XmlTextReader(new StringReader(respuesta));
            // DTDs are skipped and no external resource is resolved while reading; malformed XML
            // still throws from Read.
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == nombreNodo)
                    {
                        // From here on, nombreNodo holds the child name. The reader is closed at
                        // the first match, so a later element with that name is not read.
                        nombreNodo = nodoHijo;
                        // This loop does not stop at the end of the parent, so the match can be an
                        // element with the child name that sits after the parent closes.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.Name == nombreNodo)
                                {

                                    // Moves to the node after the start tag: for
                                    // <Numero>123</Numero> that is the text 123, while an empty
                                    // element yields "".
                                    reader.Read();
                                    resultado += reader.Value;
                                    reader.Close();
                                    // The reader is already closed, so the outer loop's next Read
                                    // returns false and the search ends.
                                    break;
                                }
                            }

                        }

                    }
                }
            }

            // Reached on every path; a search with no match returns "".
            reader.Close();


            return resultado;

        }
    }
}
