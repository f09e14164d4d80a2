// Stand-in for ceTe.DynamicPDF's SectionList and Section: page numbering sections of a document, each
// with its numbering style and label prefix. The stand-in writes no page labels, so it keeps none.
namespace ceTe.DynamicPDF
{
    public enum NumberingStyle { NumericAbsolute }

    public enum PdfFormat { Pdf_1_4, Pdf_1_5 }

    public class Section
    {
        public string Prefix { get; set; }
    }

    public class SectionList
    {
        public Section Begin(NumberingStyle numberingStyle)
        {
            return new Section();
        }
    }
}
