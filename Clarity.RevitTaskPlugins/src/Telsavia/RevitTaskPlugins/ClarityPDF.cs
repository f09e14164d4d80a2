using System;
using System.IO;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// The product's own PDF printer, ClarityPDF: a writer of the bioPDF kind whose settings folder is the
    /// "CUSTPDF Writer" folder of the local application data (the folder PDFClarityFileTypeCreator watches).
    /// </summary>
    internal class ClarityPDF : BioPDF
    {
        public ClarityPDF(ITaskLogger taskLog)
            : base("ClarityPDF", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CUSTPDF Writer", "ClarityPDF"), taskLog)
        {
        }
    }
}
