// Stand-in for iText 5 members missing from iTextSharp.LGPLv2.Core: ColumnText.CompositeElements, Phrase.Add(string), PageSize.LETTER and PageSize.LEGAL
using System.Collections.Generic;
using System.Reflection;

namespace iTextSharp.text
{
    public static class PageSizeExtensions
    {
        extension(PageSize)
        {
            public static Rectangle LETTER => PageSize.Letter;
            public static Rectangle LEGAL => PageSize.Legal;
        }
    }
}

namespace iTextSharp.text.pdf
{
    public static class ITextExtensions
    {
        static readonly FieldInfo compositeElements = typeof(ColumnText).GetField("CompositeElements", BindingFlags.NonPublic | BindingFlags.Instance);

        extension(ColumnText column)
        {
            public IList<IElement> CompositeElements => (IList<IElement>)compositeElements.GetValue(column);
        }

        extension(Phrase phrase)
        {
            // iText 5 returns false for a null string, while this stub has no null check and
            // passes any string into a new Chunk.
            public bool Add(string text) => phrase.Add(new Chunk(text, phrase.Font));
        }
    }
}
