// Stand-in for iText XML Worker (itextsharp.xmlworker): HTML read with HtmlAgilityPack, each tag turned into iText elements by its tag processor; CSS is kept, not applied
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;
using iTextSharp.tool.xml.pipeline.table;

namespace iTextSharp.tool.xml
{
    public interface IWorkerContext
    {
    }

    public class Tag(string name, IDictionary<string, string> attributes)
    {
        public string Name { get; } = name;
        public IDictionary<string, string> Attributes { get; } = attributes;
    }

    public class XMLWorker
    {
        public AbstractPipeline Pipeline { get; }

        /// <summary>
        /// The parseHtml flag is ignored here; the library uses it to read the input as HTML rather
        /// than as strict XML.
        /// </summary>
        public XMLWorker(AbstractPipeline pipeline, bool parseHtml) => Pipeline = pipeline;
    }

    public class XMLWorkerFontProvider
    {
        public const string DONTLOOKFORFONTS = "\ufffc";

        /// <summary>
        /// The fonts path is ignored and no fonts are registered, whereas the library's provider
        /// registers fonts from that path unless it is DONTLOOKFORFONTS.
        /// </summary>
        public XMLWorkerFontProvider(string fontsPath)
        {
        }
    }

    public class XMLWorkerHelper
    {
        public static XMLWorkerHelper GetInstance() => new();

        /// <summary>
        /// Returns an empty string, while the library's helper supplies its bundled default
        /// stylesheet.
        /// </summary>
        public string GetDefaultCSS() => "";

        public void ParseXHtml(PdfWriter writer, Document doc, TextReader reader)
        {
            var context = new HtmlPipelineContext(new CssAppliersImpl(new XMLWorkerFontProvider(XMLWorkerFontProvider.DONTLOOKFORFONTS)));
            context.SetTagFactory(Tags.GetHtmlTagProcessorFactory());
            new XMLParser(new XMLWorker(new HtmlPipeline(context, new PdfWriterPipeline(doc, writer)), true), Encoding.UTF8).Parse(reader);
        }
    }
}

namespace iTextSharp.tool.xml.parser
{
    public class XMLParser
    {
        readonly AbstractPipeline pipeline;

        public XMLParser(XMLWorker worker, Encoding encoding) => pipeline = worker.Pipeline;

        public void Parse(TextReader reader)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(reader.ReadToEnd());
            pipeline.Add(Walk(doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode));
        }

        IList<IElement> Walk(HtmlNode node)
        {
            if (node is HtmlTextNode textNode)
            {
                var text = Regex.Replace(HtmlEntity.DeEntitize(textNode.Text), @"\s+", " ");
                return string.IsNullOrWhiteSpace(text) ? [] : [new Chunk(text)];
            }
            var content = node.ChildNodes.SelectMany(Walk).ToList();
            if (node.NodeType != HtmlNodeType.Element)
                return content;
            var attributes = new Dictionary<string, string>();
            foreach (var attribute in node.Attributes)
                attributes[attribute.Name] = attribute.DeEntitizeValue;
            return pipeline.Close(new Tag(node.Name, attributes), content);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline
{
    public abstract class AbstractPipeline(AbstractPipeline next)
    {
        public virtual IList<IElement> Close(Tag tag, IList<IElement> content) => next.Close(tag, content);

        public virtual void Add(IList<IElement> elements) => next.Add(elements);
    }
}

namespace iTextSharp.tool.xml.pipeline.html
{
    public class HtmlPipelineContext(CssAppliersImpl cssAppliers) : IWorkerContext
    {
        internal readonly CssAppliersImpl CssAppliers = cssAppliers;
        internal DefaultTagProcessorFactory TagFactory;

        public void SetTagFactory(DefaultTagProcessorFactory factory) => TagFactory = factory;
    }

    public class HtmlPipeline(HtmlPipelineContext context, AbstractPipeline next) : AbstractPipeline(next)
    {
        public override IList<IElement> Close(Tag tag, IList<IElement> content)
        {
            var processor = context.TagFactory.GetProcessor(tag.Name);
            if (processor == null)
                return content;
            processor.cssAppliers = context.CssAppliers;
            return processor.End(context, tag, content);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.css
{
    public class CssResolverPipeline(StyleAttrCSSResolver resolver, AbstractPipeline next) : AbstractPipeline(next)
    {
        public StyleAttrCSSResolver Resolver { get; } = resolver;
    }
}

namespace iTextSharp.tool.xml.pipeline.end
{
    public class PdfWriterPipeline : AbstractPipeline
    {
        readonly Document document;

        public PdfWriterPipeline(Document document, PdfWriter writer) : base(null) => this.document = document;

        public override void Add(IList<IElement> elements)
        {
            foreach (var element in elements)
                document.Add(element);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.table
{
    public class TableRowElement(IEnumerable<PdfPCell> cells) : IElement
    {
        public List<PdfPCell> Cells { get; } = cells.ToList();
        public IList<Chunk> Chunks => [];
        public int Type => Element.ROW;
        public bool IsContent() => false;
        public bool IsNestable() => false;
        public bool Process(IElementListener listener) => false;
    }
}

namespace iTextSharp.tool.xml.css
{
    public class CssFilesImpl
    {
        public List<string> Files { get; } = [];

        public void Add(string css) => Files.Add(css);
    }

    public class StyleAttrCSSResolver(CssFilesImpl cssFiles)
    {
        /// <summary>
        /// Only stores the CSS text, and the charset and persistence flag are ignored; unlike the
        /// library, nothing is parsed or later matched to tags.
        /// </summary>
        public void AddCss(string content, string charset, bool isPersistent) => cssFiles.Add(content);
    }
}

namespace iTextSharp.tool.xml.html
{
    public static class HTML
    {
        public static class Tag
        {
            public const string IMG = "img";
        }

        public static class Attribute
        {
            public const string SRC = "src";
        }
    }

    public class CssAppliersImpl
    {
        public CssAppliersImpl(XMLWorkerFontProvider fontProvider)
        {
        }

        /// <summary>
        /// Returns the element unchanged; the library's appliers set fonts, spacing and other
        /// styles on it from the resolved CSS.
        /// </summary>
        public IElement Apply(IElement element, Tag tag, HtmlPipelineContext context) => element;
    }

    public abstract class AbstractTagProcessor
    {
        internal CssAppliersImpl cssAppliers;

        public abstract IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent);

        protected HtmlPipelineContext GetHtmlPipelineContext(IWorkerContext ctx) => (HtmlPipelineContext)ctx;

        protected CssAppliersImpl GetCssAppliers() => cssAppliers;
    }

    public class DefaultTagProcessorFactory
    {
        readonly Dictionary<string, AbstractTagProcessor> processors = [];

        public void AddProcessor(string tag, AbstractTagProcessor processor) => processors[tag] = processor;

        public void RemoveProcessor(string tag) => processors.Remove(tag);

        public AbstractTagProcessor GetProcessor(string tag) => processors.TryGetValue(tag, out var processor) ? processor : null;
    }

    public static class Tags
    {
        /// <summary>
        /// Registers only these tags; the library's factory also covers tags such as span, a, ul,
        /// ol, b and i, which have no processor here, so HtmlPipeline passes their content through
        /// unchanged.
        /// </summary>
        public static DefaultTagProcessorFactory GetHtmlTagProcessorFactory()
        {
            var factory = new DefaultTagProcessorFactory();
            void Add(string tags, AbstractTagProcessor processor)
            {
                foreach (var tag in tags.Split(' '))
                    factory.AddProcessor(tag, processor);
            }
            Add("body div p h1 h2 h3 h4 h5 h6 li pre blockquote", new ParaGraph());
            Add("head title style script link meta", new DummyTagProcessor());
            Add("br", new Break());
            Add(HTML.Tag.IMG, new Image());
            Add("table", new table.Table());
            Add("tr", new table.TableRow());
            Add("td th", new table.TableData());
            return factory;
        }
    }

    public class ParaGraph : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            var blocks = new List<IElement>();
            Paragraph paragraph = null;
            foreach (var element in currentContent)
            {
                if (element is not (Chunk or Phrase) || element is Paragraph)
                {
                    blocks.Add(element);
                    paragraph = null;
                    continue;
                }
                if (paragraph == null)
                    blocks.Add(paragraph = new Paragraph());
                paragraph.Add(element);
            }
            return blocks;
        }
    }

    public class Break : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent) => [new Chunk("\n")];
    }

    public class DummyTagProcessor : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent) => [];
    }

    public class Image : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent) =>
            [new Chunk(iTextSharp.text.Image.GetInstance(tag.Attributes[HTML.Attribute.SRC]), 0, 0, true)];
    }
}

namespace iTextSharp.tool.xml.html.table
{
    public class Table : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            var rows = currentContent.OfType<TableRowElement>().ToList();
            var table = new PdfPTable(rows.Max(r => r.Cells.Count)) { WidthPercentage = 100 };
            foreach (var row in rows)
            {
                row.Cells.ForEach(table.AddCell);
                table.CompleteRow();
            }
            return [table];
        }
    }

    public class TableRow : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent) =>
            [new TableRowElement(currentContent.OfType<PdfPCell>())];
    }

    public class TableData : ParaGraph
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            var cell = new PdfPCell();
            foreach (var element in base.End(ctx, tag, currentContent.Count > 0 ? currentContent : [new Chunk(" ")]))
                cell.AddElement(element);
            return [cell];
        }
    }
}
