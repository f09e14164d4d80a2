/*
 * Bundles the PDF driver, Revit document, application, target folder and host name for a PDF run.
 * The setters are private, so values come only from the nested PDFParamBuilder, whose With methods
 * each store one value and return the builder for chaining before Build copies them into a new
 * PDFParam.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    public class PDFParam
    {
        internal class PDFParamBuilder
        {
            private IPDFDriver _pD;
            private Document _d;
            private Autodesk.Revit.ApplicationServices.Application _a;
            private string _tF;
            private string _hN;
            public PDFParamBuilder WithPDFDriver(IPDFDriver d)
            {
                _pD = d;
                return this;
            }
            public PDFParamBuilder WithDoc(Document d)
            {
                _d = d;
                return this;
            }
            public PDFParamBuilder WithTargetFolder(string t)
            {
                _tF = t;
                return this;
            }
            public PDFParamBuilder WithHostName(string hn)
            {
                _hN = hn;
                return this;
            }
            public PDFParamBuilder WithApp(Autodesk.Revit.ApplicationServices.Application a)
            {
                _a = a;
                return this;
            }
            public PDFParam Build()
            {
                // Any value never supplied through a With method is left null in the result.
                return new PDFParam { PDFDriver = _pD, Doc = _d, App = _a, TargetFolder = _tF, HostName = _hN };
            }

        }



        public IPDFDriver PDFDriver { get; private set; }
        public Document Doc { get; private set; }
        public Autodesk.Revit.ApplicationServices.Application App { get; private set; }
        public string HostName { get; private set; }
        public string TargetFolder { get; private set; }
    }
}
