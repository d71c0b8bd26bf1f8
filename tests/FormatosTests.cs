/*
 * Tests ServiceFormats on templates stored in w_formatos. It fills {{path}} placeholders and table
 * rows into HTML, renders PDFs at several paper sizes, saves them as files and renders through the
 * XHTML route. A final test drives CustomTableTagProcessor directly through a hand-built XMLWorker
 * pipeline. PDF text is checked in the raw page content streams, not through text extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using domain.files;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;
using Xunit;

namespace tests
{
    public class FormatosTests
    {
        /// <summary>
        /// Inlined into every template as a data: URI image, so each PDF must draw an image.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        /// <summary>
        /// The table id matches the "detalle" data key, and its single body row holds the per-item
        /// placeholder.
        /// </summary>
        const string Tabla = "<table id=\"detalle\"><thead><tr><th>Producto</th></tr></thead><tbody><tr><td>{{producto}}</td></tr></tbody></table>";

        /// <summary>
        /// The data holds a dotted path (cliente.nombre), null values and the characters &amp;,
        /// &lt; and &gt;, which tests both escaping and empty output. The third detail row has a
        /// null producto.
        /// </summary>
        static Dictionary<string, object> Datos()
        {
            return new Dictionary<string, object>
            {
                { "cliente", new Dictionary<string, object> { { "nombre", "Ana" }, { "ruc", null }, { "direccion", "Jr. A & B <Lima>" } } },
                { "detalle", new List<Dictionary<string, object>> {
                    new Dictionary<string, object> { { "producto", "Manzana" } },
                    new Dictionary<string, object> { { "producto", "Pera & Uva <Sur>" } },
                    new Dictionary<string, object> { { "producto", null } } } }
            };
        }

        /// <summary>
        /// Deletes before inserting, so repeated runs leave one template per code. In the
        /// interpolated string {{{{cliente.nombre}}}} yields {{cliente.nombre}} in the SQL.
        /// </summary>
        static string Guardar(string codigo)
        {
            Db.Run($"DELETE FROM w_formatos WHERE C_FORMATO='F-{codigo}'");
            Db.Run($"INSERT INTO w_formatos VALUES ('F-{codigo}','{codigo}','<p>Cliente {{{{cliente.nombre}}}} RUC[{{{{cliente.ruc}}}}]</p><p>Dir {{{{cliente.direccion}}}}</p><img src=\"data:image/png;base64,{Png}\"/>{Tabla}')");
            return codigo;
        }

        /// <summary>
        /// Concatenates the raw content stream of each page as ASCII, so assertions match the
        /// strings inside text operators, not laid-out text.
        /// </summary>
        static string Texto(byte[] pdf)
        {
            var lector = new PdfReader(pdf);
            var texto = new StringBuilder();
            for (int pagina = 1; pagina <= lector.NumberOfPages; pagina++)
            {
                texto.Append(Encoding.ASCII.GetString(lector.GetPageContent(pagina)));
            }
            return texto.ToString();
        }

        [Fact]
        public void GetHtmlFormatLlenaTablasYCampos()
        {
            var formato = ServiceFormats.GetHtmlFormat(Guardar("HTML"), "Factura", Datos());
            Assert.Contains("<title>Factura</title>", formato.html);
            // A null value fills as an empty string, so the brackets close directly.
            Assert.Contains("Cliente Ana RUC[]", formato.html);
            // Body rows repeat per item, and the second gets id "fila-2". Values are HTML-escaped
            // in the output.
            Assert.Contains("<td>Manzana</td></tr><tr id=\"fila-2\"><td>Pera &amp; Uva &lt;Sur&gt;</td>", formato.html);
            Assert.Contains("Dir Jr. A &amp; B &lt;Lima&gt;", formato.html);
            // Nothing is left unfilled, the null third row included.
            Assert.DoesNotContain("{{", formato.html);

            var error = Assert.Throws<Exception>(() => ServiceFormats.GetHtmlFormat("NO-EXISTE"));
            Assert.Equal("El formato que intenta recuperar no existe.", error.Message);
            Assert.Throws<Exception>(() => ServiceFormats.CreateFormatPDF("NO-EXISTE", null, null, "A4"));
        }

        [Fact]
        public void CreateFormatPDFDibujaTextoTablaEImagen()
        {
            var texto = Texto(ServiceFormats.CreateFormatPDF(Guardar("PDF"), "factura.pdf", Datos(), "A4").GetStream().ToArray());
            Assert.Contains("Cliente Ana RUC[]", texto);
            Assert.Contains("Manzana", texto);
            // In the PDF the same value appears unescaped.
            Assert.Contains("Pera & Uva <Sur>", texto);
            Assert.Contains("Dir Jr. A & B <Lima>", texto);
            // Do is the PDF operator that paints an XObject, which proves the image was drawn.
            Assert.Contains(" Do", texto);
        }

        [Fact]
        public void CreateFormatPDFUsaElTipoDePapel()
        {
            var codigo = Guardar("PAPEL");
            // Keys are the paper names passed to the service, "Lether" included. Ticket80 expects
            // 200 by 600 points, and an empty name expects A4.
            var papeles = new Dictionary<string, Rectangle> { { "A3", PageSize.A3 }, { "A2", PageSize.A2 }, { "Lether", PageSize.LETTER }, { "Legal", PageSize.LEGAL }, { "Ticket80", new Rectangle(200, 600) }, { "", PageSize.A4 } };
            foreach (var papel in papeles)
            {
                var tamanio = new PdfReader(ServiceFormats.CreateFormatPDF(codigo, null, Datos(), papel.Key).content).GetPageSize(1);
                Assert.Equal(papel.Value.Width, tamanio.Width);
                Assert.Equal(papel.Value.Height, tamanio.Height);
            }
        }

        [Fact]
        public void CreateFormatPDFGuardaElArchivo()
        {
            // This overload also saves the PDF, so downloading its token must return the same
            // bytes and name.
            var formato = ServiceFormats.CreateFormatPDF(Guardar("GUARDAR"), "guardado.pdf", "obs", "Formatos", Datos(), "A4");
            var bajado = ServiceFiles.Download(formato.token);
            Assert.Equal(formato.content, bajado.content);
            Assert.Equal("guardado.pdf", bajado.nameFile);
        }

        [Fact]
        public void CreateFormatPDFWithFileAmbasFormas()
        {
            var codigo = Guardar("XHTML");
            // Renders through the XHTML path on the Ticket80 size without saving.
            Assert.Contains("Cliente Ana RUC[]", Texto(ServiceFormats.CreateFormatPDFWithFile(codigo, "xhtml.pdf", Datos(), "Ticket80").content));

            var formato = ServiceFormats.CreateFormatPDFWithFile(codigo, "xhtml.pdf", "obs", "Formatos", Datos(), "A4");
            var texto = Texto(ServiceFiles.Download(formato.token).content);
            Assert.Contains("Manzana", texto);
            Assert.Equal(formato.content, ServiceFiles.Download(formato.token).content);
        }

        [Fact]
        public void CustomTableTagProcessorRepiteLaFilaPorItem()
        {
            var salida = new MemoryStream();
            var documento = new Document(PageSize.A4);
            var escritor = PdfWriter.GetInstance(documento, salida);
            documento.Open();
            // The cast allows the default table processor to be swapped for one fed with the data.
            var fabrica = (DefaultTagProcessorFactory)Tags.GetHtmlTagProcessorFactory();
            fabrica.RemoveProcessor("table");
            var datos = Datos();
            fabrica.AddProcessor("table", new CustomTableTagProcessor { RowByAdded = datos });
            // DONTLOOKFORFONTS stops XMLWorker from scanning installed fonts.
            var contexto = new HtmlPipelineContext(new CssAppliersImpl(new XMLWorkerFontProvider(XMLWorkerFontProvider.DONTLOOKFORFONTS)));
            contexto.SetTagFactory(fabrica);
            var css = new StyleAttrCSSResolver(new CssFilesImpl());
            // Pipeline order: CSS resolution, then HTML tag processing, then writing into the
            // document.
            var tuberia = new CssResolverPipeline(css, new HtmlPipeline(contexto, new PdfWriterPipeline(documento, escritor)));
            new XMLParser(new XMLWorker(tuberia, true), Encoding.UTF8).Parse(new StringReader("<html><body>" + Tabla + "</body></html>"));
            documento.Close();

            var texto = Texto(salida.ToArray());
            Assert.Contains("Producto", texto);
            // Manzana must appear, and before Pera, which proves the rows come out in data order.
            Assert.InRange(texto.IndexOf("Manzana"), 0, texto.IndexOf("Pera"));
            Assert.DoesNotContain("{{producto}}", texto);
            // The source data must be left as it was after rendering.
            Assert.Equal("Manzana", ((List<Dictionary<string, object>>)datos["detalle"])[0]["producto"]);
        }
    }
}
