/*
 * Fills HTML tables with repeated data rows after the base table processor has built their
 * PdfPTables. If a table's id has a list of row dictionaries in RowByAdded, its second row is the
 * template: each cell holds a {{key}} placeholder, and one filled copy is inserted per dictionary.
 * Elements that are not tables pass through unchanged. RowByAdded is read as each table tag ends,
 * so it has to be set before the HTML is parsed.
 */
using global.helper;
using HtmlAgilityPack;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.pipeline;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;
using iTextSharp.tool.xml.pipeline.table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace domain.files
{
    public class CustomTableTagProcessor : iTextSharp.tool.xml.html.table.Table
    {
        /// <summary>
        /// Keyed by the table's HTML id. The value is cast with as to List&lt;Dictionary&lt;string,
        /// object&gt;&gt;, one dictionary per output row.
        /// </summary>
        public Dictionary<string, object> RowByAdded { get => rowByAdded; set => rowByAdded = value; }

        Dictionary<string, object> rowByAdded = new Dictionary<string, object>();

        public override IList<IElement> End(IWorkerContext ctx, iTextSharp.tool.xml.Tag tag, IList<IElement> currentContent)
        {

            IList<IElement> retNewElements = base.End(ctx, tag, currentContent);
            var items = new List<IElement>();

            if (Utils.IsConsolePresent())
            {
                Console.WriteLine("Procesando tabla PDFTable");
            }

            foreach (IElement element in retNewElements)
            {
                // Matching on the full type name means only elements whose runtime type is exactly
                // PdfPTable get row expansion.
                if (element.GetType().FullName != "iTextSharp.text.pdf.PdfPTable")
                {
                    items.Add(element);
                }
                else
                {
                    PdfPTable table = (PdfPTable)element;

                    var attributes = tag.Attributes;
                    // Rows are edited on a new PdfPTable built from the base result, and that new
                    // table is what is emitted.
                    PdfPTable originalTableClone = new PdfPTable(table);


                    if (attributes.ContainsKey("id") &&
                        rowByAdded.ContainsKey(attributes["id"].ToString()) &&
                        Utils.IsList(rowByAdded[attributes["id"].ToString()]))
                    {
                        var valores = rowByAdded[attributes["id"].ToString()] as List<Dictionary<string, object>>;
                        // The row at index 1 is the template, so the table needs at least two
                        // rows. It is copied, then removed so the placeholders themselves never
                        // print.
                        PdfPRow newOriginalRow = new PdfPRow(originalTableClone.Rows[1]);
                        originalTableClone.Rows.RemoveAt(1);

                        // Each row is inserted at index 1, ahead of the previous one, so the list
                        // is reversed first. For [A, B, C] the inserts go C, then B, then A, and
                        // the table reads A, B, C.
                        valores = Enumerable.Reverse(valores).ToList();

                        foreach (var fila in valores)
                        {
                            List<PdfPCell> cells = new List<PdfPCell>();
                            foreach (PdfPCell cell in newOriginalRow.GetCells().ToList())
                            {
                                // Only the first chunk of the cell's first element is read.
                                // "{{NOMBRE}}" gives the key "NOMBRE".
                                string template = cell.Column.CompositeElements[0].Chunks[0].ToString().Trim();
                                PdfPCell newCell = new PdfPCell(cell);

                                // A cell with empty template text is copied as it is.
                                if (template.Length > 0)
                                {
                                    string valor = template.Replace("{{", "").Replace("}}", "");

                                    if (fila.ContainsKey(valor))
                                    {
                                        // The phrase is built from the template chunk so the value
                                        // keeps that chunk's font. It is then cleared and given
                                        // the value, and a null value becomes an empty string.
                                        Phrase frase = new Phrase(0, cell.Column.CompositeElements[0].Chunks[0]);
                                        frase.Clear();
                                        frase.Add(fila[valor] != null ? fila[valor].ToString() : "");
                                        newCell.Phrase = frase;
                                    }
                                    else
                                    {
                                        // When the row has no such key, the cell shows the
                                        // original placeholder text.
                                        newCell.Phrase = new Phrase(0, cell.Column.CompositeElements[0].Chunks[0]);
                                    }
                                }

                                cells.Add(newCell);
                            }

                            originalTableClone.Rows.Insert(1, new PdfPRow(cells.ToArray()));

                        }

                    }

                    items.Add(originalTableClone);
                }

            }



            return items;
        }
    }
}
