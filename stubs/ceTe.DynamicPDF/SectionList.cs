// Stand-in for ceTe.DynamicPDF's SectionList and Section: page numbering sections of a document, each
// with its numbering style and label prefix. The stand-in keeps them but writes no page labels.
using System.Collections.Generic;

namespace ceTe.DynamicPDF
{
    public enum NumberingStyle { None, Numeric, NumericAbsolute, RomanLowerCase, RomanUpperCase, AlphaLowerCase, AlphaUpperCase }

    public enum PdfFormat { Pdf_1_3, Pdf_1_4, Pdf_1_5, Pdf_1_6, Pdf_1_7 }

    public class Section
    {
        internal Section(NumberingStyle numberingStyle)
        {
            NumberingStyle = numberingStyle;
        }

        public NumberingStyle NumberingStyle { get; }

        public string Prefix { get; set; }
    }

    public class SectionList
    {
        private readonly List<Section> _sections = new List<Section>();

        public int Count => _sections.Count;

        public Section Begin(NumberingStyle numberingStyle)
        {
            var section = new Section(numberingStyle);
            _sections.Add(section);
            return section;
        }
    }
}
