/*
 * Builds printable documents from stored HTML formats. GetHtmlFormat reads a format row from
 * w_formatos by either of two code columns and merges its CONTENIDO into the default layout. It
 * then fills repeated table rows and dotted placeholders from DataRef. The CreateFormatPDF and
 * CreateFormatPDFWithFile overloads render that HTML to PDF with iText's XML worker, going through
 * a temporary file, and return the bytes. The variants that take FileObs and NameContainer also
 * upload those bytes through ServiceFiles and return the stored token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mime;
using System.Data;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.html;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using iTextSharp.text.xml;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.pipeline.html;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.css;
using data.sql.v1.DB;
using HtmlAgilityPack;
using global.helper;

namespace domain.files
{
    public static class ServiceFormats
    {
        /// <summary>
        /// Returns a FormatResult whose data is the first matching format row and whose html is the
        /// merged page. Substitution runs in three passes, in this order: ConvertHtmlLayout with
        /// DataRef, then list entries expanded into table rows, then dictionary entries replacing
        /// {{key.field}} placeholders. Placeholders with no matching entry stay in the text
        /// unchanged.
        /// </summary>
        public static FormatResult GetHtmlFormat( string CodigoFormato , string NombreFormato = null , Dictionary<string,object> DataRef = null ) {
            try
            {
                FormatResult result = new FormatResult();
                if ( NombreFormato != null ) {
                    result.nombre_archivo = NombreFormato;
                }
                // Recupero informacion del formato
                var DataSrv = new data.sql.v1.Core.DataSQL(new data.sql.v1.Core.DataConfig.Server("") );
                // The code is matched against both c_formato and CODIGO, with single quotes
                // doubled, and a null code becomes an empty string. When several rows match, only
                // the first is used.
                var dataFormat = DataSrv.RunQuery(string.Format("select * from w_formatos where c_formato='{0}' or CODIGO='{0}'", (CodigoFormato ?? "").Replace("'", "''") ), null , CommandType.Text );
                if ( dataFormat.result.rowsCount == 0 ) {
                    throw new Exception("El formato que intenta recuperar no existe.");
                }
                result.data = dataFormat.result.rows[0];

                // Calls to @Html.Raw( in the default layout are rewritten to @Raw( before the
                // layout is handed to ConvertHtmlLayout together with the format content.
                string HtmlTemplate  = Properties.Resources.HtmlTemplateDefault.Replace("@Html.Raw(","@Raw(");
                string HtmlContent   = result.data["CONTENIDO"].ToString();
                var RefData = new Dictionary<string,object>();
                // Title is the file name from NombreFormato when one is given; otherwise it is
                // whatever value FormatResult starts with.
                RefData["Title"]  = result.nombre_archivo;
                result.html = domain.theme.Theme.ConvertHtmlLayout(HtmlContent,HtmlTemplate , RefData , false  , DataRef != null ? DataRef.GetType() : typeof(Dictionary<string,object>) , DataRef );

                if ( DataRef != null ) {
                    #region Tablas Dinamicas
                    foreach ( KeyValuePair<String,Object> item in DataRef ) {
                        // Each list-valued entry is matched to a table whose id equals the entry
                        // key. The page is re-parsed for each such entry and re-serialized
                        // afterwards, even when no table matched.
                        if ( Utils.IsList(item.Value) ) {
				                    // referencia a la tabla
				                    var doc_file = new HtmlAgilityPack.HtmlDocument();
                            doc_file.OptionAutoCloseOnEnd = true;
                            // Empty elements are written in self-closed form, which helps keep the
                            // re-serialized HTML acceptable to the XML-based parser used later for
                            // PDF conversion.
                            doc_file.OptionWriteEmptyNodes = true;
                            doc_file.LoadHtml( result.html );

                            var tabla = doc_file.DocumentNode.SelectSingleNode(string.Format("//table[@id='{0}']",item.Key));
                            if ( tabla != null) {
                                if ( tabla.Descendants("tbody").Any() ) {
                                    var tabla_tbody = tabla.Descendants("tbody").First();
                                    if ( tabla_tbody != null ) {
                                        // The cells of the first body row act as the row template.
                                        // They are captured here, before that row is emptied, so
                                        // they can still be cloned for every data row.
                                        var tabla_tbody_tr_td = tabla_tbody.SelectNodes("tr")[0].SelectNodes("td");
                                        var numeroFila = 0;
                                        // The first body row is emptied next, so the template row
                                        // remains only as an empty tr ahead of the generated rows.
                                        if ( tabla_tbody_tr_td != null) {
                                            // limpio todo el contenido de la tabla
                                            doc_file.DocumentNode.SelectSingleNode(String.Format("//table[@id='{0}']/tbody/tr",item.Key)).RemoveAll();
                                            // Each item must be a List of string-keyed
                                            // dictionaries, one per output row. For two items, the
                                            // table body gains rows with ids fila-1 and fila-2,
                                            // and each row is looked up by that id within this
                                            // table to receive its cells.
                                            foreach ( var fila in item.Value as  List<Dictionary<string,object>> ) {
                                                numeroFila++;
                                                var rowId = string.Format("fila-{0}",numeroFila);
                                                var newFila = doc_file.CreateElement("tr");
                                                newFila.Attributes.Add("id",rowId);
                                                doc_file.DocumentNode.SelectSingleNode(String.Format("//table[@id='{0}']/tbody",item.Key)).AppendChild(newFila);
                                                // Append template td
                                                foreach ( var td in tabla_tbody_tr_td ) {
                                                    var newTD = td.Clone();
                                                    var innerHtml = td.InnerHtml;
                                                    foreach ( var columna in fila ) {
                                                        // Every {{column}} placeholder in the template cell
                                                        // is replaced by the HTML-encoded value of the
                                                        // matching key, or by an empty string when the value
                                                        // is null. For a row {total: 5}, {{total}} becomes
                                                        // 5.
                                                        innerHtml = innerHtml.Replace("{{"+columna.Key+"}}", columna.Value != null ? HtmlAgilityPack.HtmlDocument.HtmlEncode(columna.Value.ToString()) : "");
                                                    }
                                                    newTD.InnerHtml = innerHtml;
                                                    doc_file.DocumentNode.SelectSingleNode(String.Format("//table[@id='{1}']/tbody/tr[@id='{0}']",rowId,item.Key)).AppendChild(newTD);
                                                }
                                           }
                                           
                                         }
                                    }
                                }
                            }
                            // The updated DOM is written back so that the next list entry, and the
                            // dictionary pass after it, start from the expanded HTML.
                            result.html = doc_file.DocumentNode.OuterHtml;
				                }
                    }
                    #endregion
                    foreach ( KeyValuePair<String,Object> item in DataRef ) {
                        // Nested dictionaries fill dotted placeholders: an entry doc with field id
                        // = 7 turns {{doc.id}} into 7, HTML-encoded, and a null field clears its
                        // placeholder.
                        if ( Utils.IsDictionary(item.Value) ) {
                            foreach ( KeyValuePair<String,Object> dic in (item.Value as Dictionary<string,Object>) ) {
                                if ( dic.Value != null ) {
                                    result.html = result.html.Replace( "{{"+item.Key+"."+dic.Key+"}}" , HtmlAgilityPack.HtmlDocument.HtmlEncode(dic.Value.ToString()) );
                                }
                                else {
                                    result.html = result.html.Replace( "{{"+item.Key+"."+dic.Key+"}}" , "" );
                                }
                                
                            }
                        }
                    }
                }
                return result;
            }
            catch ( Exception e )
            {
               // Any failure, including the missing-format case, is rethrown as a new plain
               // Exception carrying only the original message.
               throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Builds the PDF through the four-argument overload, then uploads the bytes under the
        /// result's file name along with FileObs, the format row's C_FORMATO and the NameContainer
        /// container. The upload's token replaces the result's token.
        /// </summary>
        public static FormatResult CreateFormatPDF( string CodigoFormato , string NombreFormato = null , string FileObs = "" ,string NameContainer = "Archivos-Temporal" , Dictionary<string,object> DataRef = null , string TipoPapel = "A4" ) {
          try {
            // DataRef is a dictionary, so this call binds to the overload without FileObs and
            // NameContainer rather than to this method itself.
            FormatResult result = CreateFormatPDF( CodigoFormato , NombreFormato , DataRef , TipoPapel );
            // Guardo Documento
            var file = ServiceFiles.Upload( result.content , result.nombre_archivo ,FileObs , result.data["C_FORMATO"].ToString() , NameContainer );

            result.token = file.token ;
            return result;
          }
          catch(Exception e)
          {
              throw new Exception(e.Message);
          }
        }

        /// <summary>
        /// Renders the merged HTML to PDF, storing the bytes in content and their count in length.
        /// A null or empty TipoPapel is treated as A4.
        /// </summary>
        public static FormatResult CreateFormatPDF( string CodigoFormato , string NombreFormato = null , Dictionary<string,object> DataRef = null , string TipoPapel = "A4" ) {
            try {
                if ( TipoPapel == null ) {
                    TipoPapel = "A4";
                }
                if ( TipoPapel.Length == 0 ) {
                    TipoPapel = "A4";
                }
                // recupero archivo html
                FormatResult result = GetHtmlFormat(CodigoFormato, NombreFormato , DataRef );
                // Genero archivo temporal
                string NameFolderFile = result.NameFileTemporal();
                // The PDF is written to a temporary path from NameFileTemporal and read back once
                // iText has closed the document.
                using ( FileStream fs = new FileStream( NameFolderFile , FileMode.Create ) ) {
                    // The recognised paper names are A4, A3, A2, Lether, Legal and Ticket80,
                    // matched case-sensitively. Any other name keeps this parameterless Document
                    // with iText's defaults. The named standard sizes use 25-point margins.
                    Document doc = new Document();
                    if ( TipoPapel == "A4" )
                    {
                        doc = new Document(PageSize.A4, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "A3" )
                    {
                        doc = new Document(PageSize.A3, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "A2" )
                    {
                        doc = new Document(PageSize.A2, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Lether" )
                    {
                        doc = new Document(PageSize.LETTER, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Legal" )
                    {
                        doc = new Document(PageSize.LEGAL, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Ticket80") {
                      // Ticket80 is a custom page of 200 by 600 points with 5-point margins.
                      doc = new Document(new iTextSharp.text.Rectangle(200, 600)  , 5, 5, 5, 5);
                    }

                    PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                    doc.Open();
                    // HTML => PDF Convert
                    string htmlFormat = result.html;
                    CssFilesImpl cssFiles = new CssFilesImpl();
                    // Styles start from the XML worker's default CSS, then add a padding rule for
                    // code and a hiddenx class that hides its elements.
                    cssFiles.Add(XMLWorkerHelper.GetInstance().GetDefaultCSS());
                    var cssResolver = new StyleAttrCSSResolver(cssFiles);
                    cssResolver.AddCss("code { padding: 2px 4px; }", "utf-8", true);
                    cssResolver.AddCss(".hiddenx { display: none; }", "utf-8", true);

                    if ( DataRef == null ) {
                        DataRef = new Dictionary<string,object>();
                    }
                    DefaultTagProcessorFactory tagProcessorFactory = (DefaultTagProcessorFactory)Tags.GetHtmlTagProcessorFactory();
                    CustomImageTagProcessor imgInicializada = new CustomImageTagProcessor();
                    // Replacing the IMG processor means every img tag in the format is handled by
                    // CustomImageTagProcessor instead of the library default.
                    tagProcessorFactory.RemoveProcessor(HTML.Tag.IMG); // remove the default processor
                    tagProcessorFactory.AddProcessor(HTML.Tag.IMG, imgInicializada); // use my custom processor

                    // DONTLOOKFORFONTS stops the font provider from scanning installed system
                    // fonts.
                    HtmlPipelineContext htmlPipelineContext = new HtmlPipelineContext(new CssAppliersImpl(new XMLWorkerFontProvider(XMLWorkerFontProvider.DONTLOOKFORFONTS)));
                    htmlPipelineContext.SetTagFactory(tagProcessorFactory); // Use the custom tag processor
 
                    PdfWriterPipeline pdfWriterPipeline = new PdfWriterPipeline(doc, writer);
                    HtmlPipeline htmlPipeline = new HtmlPipeline(htmlPipelineContext , pdfWriterPipeline);
                    // Parsed elements flow through CSS resolution, then HTML tag processing, then
                    // the PDF writer that adds them to doc.
                    CssResolverPipeline cssResolverPipeline = new CssResolverPipeline(cssResolver, htmlPipeline);

                    Encoding DefaultEncoding = Encoding.UTF8;
 
                    XMLParser xmlParse = new XMLParser( new XMLWorker(cssResolverPipeline, true) , DefaultEncoding);

                    StringReader sr = new StringReader(htmlFormat);
                    xmlParse.Parse(sr);
                    // Close completes the PDF and, by iText's default, also closes fs, so the file
                    // holds the full document before it is read back.
                    doc.Close();
                    result.content  = File.ReadAllBytes(NameFolderFile);
                    result.length   = result.content.Length;

                    // Eliminar Archivo
                    if ( File.Exists(NameFolderFile) ) {
                        // The parent folder is deleted as well. Directory.Delete without recursion
                        // throws if that folder holds anything else, and the error then surfaces
                        // as a failed conversion.
                        File.Delete(NameFolderFile);
                        Directory.Delete(Path.GetDirectoryName(NameFolderFile));
                    }
                }
                return result;
            }
            catch ( Exception e )
            {
                throw new Exception(e.Message);
            }   

        }

        /// <summary>
        /// Same as the upload overload above, except that the PDF comes from
        /// CreateFormatPDFWithFile.
        /// </summary>
        public static FormatResult CreateFormatPDFWithFile( string CodigoFormato , string NombreFormato = null , string FileObs = "" ,string NameContainer = "Archivos-Temporal" , Dictionary<string,object> DataRef = null , string TipoPapel = "A4" ) {
          try {
            FormatResult result = CreateFormatPDFWithFile( CodigoFormato , NombreFormato , DataRef , TipoPapel );
            // Guardo Documento
            var file = ServiceFiles.Upload( result.content , result.nombre_archivo ,FileObs , result.data["C_FORMATO"].ToString() , NameContainer );

            result.token = file.token ;
            return result;
          }
          catch(Exception e)
          {
              throw new Exception(e.Message);
          }
        }

        /// <summary>
        /// Uses the same lookup, paper handling and temporary-file steps as CreateFormatPDF, but
        /// converts with XMLWorkerHelper.ParseXHtml and its default CSS and tag processors. The
        /// hiddenx and code rules and the custom image processor therefore do not apply here.
        /// </summary>
        public static FormatResult CreateFormatPDFWithFile( string CodigoFormato , string NombreFormato = null , Dictionary<string,object> DataRef = null , string TipoPapel = "A4" ) {

            try {
                if ( TipoPapel == null ) {
                    TipoPapel = "A4";
                }
                if ( TipoPapel.Length == 0 ) {
                    TipoPapel = "A4";
                }
                // recupero archivo html
                FormatResult result = GetHtmlFormat(CodigoFormato, NombreFormato , DataRef );
                // Genero archivo temporal
                string NameFolderFile = result.NameFileTemporal();
                using ( FileStream fs = new FileStream( NameFolderFile , FileMode.Create ) ) {
                    Document doc = new Document();
                    if ( TipoPapel == "A4" )
                    {
                        doc = new Document(PageSize.A4, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "A3" )
                    {
                        doc = new Document(PageSize.A3, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "A2" )
                    {
                        doc = new Document(PageSize.A2, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Lether" )
                    {
                        doc = new Document(PageSize.LETTER, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Legal" )
                    {
                        doc = new Document(PageSize.LEGAL, 25, 25, 25, 25);
                    }
                    if ( TipoPapel == "Ticket80") {
                      // Ticket80 here is 200 by 7000 points, a much taller page than the 600
                      // points used by CreateFormatPDF.
                      doc = new Document(new iTextSharp.text.Rectangle(200, 7000)  , 5, 5, 5, 5);
                    }

                    PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                    doc.Open();
                    // HTML => PDF Convert
                    string htmlFormat = result.html;
                    XMLWorkerHelper htmlWorker = XMLWorkerHelper.GetInstance();
                    htmlWorker.ParseXHtml(writer,doc, new StringReader(htmlFormat));
                    doc.Close();
                    result.content  = File.ReadAllBytes(NameFolderFile);
                    result.length   = result.content.Length;
                    // Eliminar Archivo
                    if ( File.Exists(NameFolderFile) ) {
                        File.Delete(NameFolderFile);
                        Directory.Delete(Path.GetDirectoryName(NameFolderFile));
                    }
                }
                return result;
            }
            catch ( Exception e )
            {
                throw new Exception(e.Message);
            }   

        }
    }
}
