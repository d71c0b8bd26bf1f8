/*
 * Turns an img tag with an inline base64 data URI into a PDF image for the XMLWorker HTML-to-PDF
 * pipeline. Any other src goes to the base Image processor.
 */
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

namespace domain.files
{
    public class CustomImageTagProcessor : iTextSharp.tool.xml.html.Image
    {
        public override IList<IElement> End(IWorkerContext ctx, iTextSharp.tool.xml.Tag tag, IList<IElement> currentContent)
        {
            string src;
            var attribs = tag.Attributes;

            // A tag with no src, or an empty one, yields an empty list, so nothing is drawn for
            // it.
            if (!attribs.TryGetValue(HTML.Attribute.SRC, out src))
                return new List<IElement>(1);

            if (string.IsNullOrEmpty(src))
                return new List<IElement>(1);

            if (src.StartsWith("data:image/", StringComparison.InvariantCultureIgnoreCase))
            {
                // Everything after the first comma is decoded as base64, so
                // "data:image/png;base64,AAAA" decodes "AAAA". A payload that is not valid base64
                // makes FromBase64String throw.
                var imagedata = Convert.FromBase64String(src.Substring(src.IndexOf(",") + 1));

                var image = iTextSharp.text.Image.GetInstance(imagedata);
                var list = new List<IElement>();
                var htmlPipelineContext = GetHtmlPipelineContext(ctx);
                // The tag's CSS styles the image, the image goes into a Chunk with zero offsets
                // and leading change on, and the CSS styles that chunk again.
                list.Add(GetCssAppliers().Apply(new Chunk((iTextSharp.text.Image)GetCssAppliers().Apply(image, tag, htmlPipelineContext), 0, 0, true), tag, htmlPipelineContext));
                return list;
            }
            else
                return base.End(ctx, tag, currentContent);
        }
    }
}
