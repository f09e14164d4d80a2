/*
 * Gathers image downsampling, image conversion and font embedding options from a task and writes
 * them as named options on the static XChangeStdPDF.PDFPrinter. Construction only records the
 * values; they take effect when SetDriverSettings is called with an XChangeStdPDF driver. A value
 * of -1 marks an option the task did not set, and such options are skipped so the driver keeps its
 * own setting. Both font options are always written.
 */
using System;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    public class XChangePDFDriverSettings
    {
        public ITaskLogger _log;
        /// <summary>
        /// Each numeric option holds -1 until read from the task. SetDriverSettings skips any
        /// negative value.
        /// </summary>
        int colorDownsampleIfAbove, colorDownsample, colorDownsampleTo;
        int colorConvert ;
        int indexedDownsample;
        int indexedDownsampleTo, indexedDownsampleIfAbove, indexedConvert;
        int monoAndDrawingsConvert;
        int monoAndDrawingsDownsample, monoAndDrawingsDownsampleTo, monoAndDrawingsDownsampleIfAbove;
        int monoAndDrawingsBWThreshold;
        bool fontsEmbedAll;
        bool fontsSubset;

        /// <summary>
        /// Member order matters, because the integer values 0 to 3 are written directly as the
        /// driver's method codes.
        /// </summary>
        public enum DownsampleOptions { None, Linear, Bilinear, Bicubic };
        public enum ConversionOptions { None, ToGrayscale, ToMonochrome, ToBlackAndWhite };

        /// <summary>
        /// Options are read only when the task's "PDF X-Change" flag is true. Otherwise every value
        /// stays at the defaults set by the chained constructor.
        /// </summary>
        public XChangePDFDriverSettings(Task t) : this(t.TaskLogger)
        {
            var hasPDFXChange = t.GetParameterBool("PDF X-Change", false);
            if (!hasPDFXChange)
                return;

            colorDownsample = (int)t.GetParameterEnum<DownsampleOptions>("High Color Images Downsampling", DownsampleOptions.None);
            colorConvert = (int)t.GetParameterEnum<ConversionOptions>("High Color Image Conversion", ConversionOptions.None);
            // Double parameters are truncated to int, so 96.9 becomes 96.
            colorDownsampleTo = (int)t.GetParameterDouble("Set Color Downsampling Pixels per Inch Value", 96);
            colorDownsampleIfAbove = (int)t.GetParameterDouble("When Color Downsampling for Images Above", 128);

            indexedDownsample = (int)t.GetParameterEnum<DownsampleOptions>("Indexed Images Downsampling", DownsampleOptions.None);
            indexedConvert = (int)t.GetParameterEnum<ConversionOptions>("Indexed Image Conversion", ConversionOptions.None);
            indexedDownsampleTo = (int)t.GetParameterDouble("Set Indexed Images Downsampling Pixels per Inch Value", 96);
            indexedDownsampleIfAbove = (int)t.GetParameterDouble("When Indexed Images Downsampling for Images Above", 128);

            monoAndDrawingsDownsample = (int)t.GetParameterEnum<DownsampleOptions>("Monochrome Images Downsampling", DownsampleOptions.None);
            monoAndDrawingsConvert = (int)t.GetParameterEnum<ConversionOptions>("Monochrome Image Conversion" , ConversionOptions.None);
            monoAndDrawingsDownsampleTo = (int)t.GetParameterDouble("Set Monochrome Images Downsampling Pixels per Inch To", 96);
            monoAndDrawingsDownsampleIfAbove = (int)t.GetParameterDouble("When Monochrome Images Downsampling for Images Above", 128);
            // The threshold is sent only when monochrome conversion is ToMonochrome or
            // ToBlackAndWhite.
            monoAndDrawingsBWThreshold = (int)t.GetParameterDouble("Black and White Conversion Threshold", 128);

            fontsEmbedAll = t.GetParameterBool("Embed All Used Fonts", true);
            fontsSubset = t.GetParameterBool("Embed a subset of fonts", false);
        }

        /// <summary>
        /// Sets every numeric option to -1 so nothing numeric reaches the driver. Fonts default to
        /// embedding all used fonts without subsetting.
        /// </summary>
        public XChangePDFDriverSettings(ITaskLogger log)
		{
            _log = log;
            colorDownsampleIfAbove = colorDownsampleTo = -1;
            colorDownsample = colorConvert = -1;
            indexedDownsample = indexedConvert = -1;
            indexedDownsampleTo = indexedDownsampleIfAbove = -1;
            monoAndDrawingsConvert = monoAndDrawingsDownsample = -1;
            monoAndDrawingsDownsampleTo = monoAndDrawingsDownsampleIfAbove = monoAndDrawingsBWThreshold = -1;
            fontsEmbedAll = true;
            fontsSubset = false;
        }
        public bool SetDriverSettings(IPDFDriver driver)
        {
            try
            {
                XChangeStdPDF x = null;
                try
                {
                    // The cast only checks the driver type. All settings are then written to the
                    // static XChangeStdPDF.PDFPrinter, not through this instance.
                    x = (XChangeStdPDF)driver;
                }
                catch (Exception)
                {
                    _log?.Log("Unable to cast X-Change IPrinter interface", false);
                    return false;
                }
                    

                // Without the static printer object there is nothing to configure, so the method
                // returns false without logging.
                if (XChangeStdPDF.PDFPrinter == null)
                {                    
                    return false;
                }

                // These strings use 0 - None, 1 - Linear, 2 - Bilin, 3 - Bicub.
                if (colorDownsample >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Color.Downsample.Method"] = colorDownsample;

                if (colorDownsampleTo >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Color.Downsample.To"] = colorDownsampleTo;

                if (colorDownsampleIfAbove >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Color.Downsample.IfAbove"] = colorDownsampleIfAbove;

                // These strings use 0 - Unchanged, 1 - To grayscale, 2 - To mono, 3 - To black and white.
                if (colorConvert >= 0)
                {
                    XChangeStdPDF.PDFPrinter["Graphics.Color.Convert.Method"] = colorConvert;
                    // Conversion to monochrome or black and white (values 2 and 3) also turns
                    // dithering on. Unchanged and grayscale leave dithering as the driver has it.
                    if (colorConvert > 1)
                    {
                        XChangeStdPDF.PDFPrinter["Graphics.Color.Convert.Dither"] = "1";
                    }
                }
                // These strings use 0 - None, 1 - Linear, 2 - Bilin, 3 - Bicub.
                if (indexedDownsample >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Indexed.Downsample.Method"] = indexedDownsample;

                if (indexedDownsampleTo >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Indexed.Downsample.To"] = indexedDownsampleTo;

                if (indexedDownsampleIfAbove >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.Indexed.Downsample.IfAbove"] = indexedDownsampleIfAbove;

                // These strings use 0 - Unchanged, 1 - To grayscale, 2 - To mono, 3 - To black and white.
                if (indexedConvert >= 0)
                {
                    XChangeStdPDF.PDFPrinter["Graphics.Indexed.Convert.Method"] = indexedConvert;
                    if (indexedConvert > 1)
                    {
                        XChangeStdPDF.PDFPrinter["Graphics.Indexed.Convert.Dither"] = "1";
                    }
                }
                // These strings use 0 - None, 1 - Linear, 2 - Bilin, 3 - Bicub.
                if (monoAndDrawingsDownsample >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.MonoAndDrawings.Downsample.Method"] = monoAndDrawingsDownsample;

                if (monoAndDrawingsDownsampleTo >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.MonoAndDrawings.Downsample.To"] = monoAndDrawingsDownsampleTo;

                if (monoAndDrawingsDownsampleIfAbove >= 0)
                    XChangeStdPDF.PDFPrinter["Graphics.MonoAndDrawings.Downsample.IfAbove"] = monoAndDrawingsDownsampleIfAbove;


                // These strings use 0 - Unchanged, 1 - To grayscale, 2 - To mono, 3 - To black and white.
                if (monoAndDrawingsConvert >= 0)
                {
                    // For monochrome images, values 2 and 3 send the black-and-white threshold
                    // instead of a dither flag.
                    XChangeStdPDF.PDFPrinter["Graphics.MonoAndDrawings.Convert.Method"] = monoAndDrawingsConvert;
                    if (monoAndDrawingsConvert > 1)
                    {
                        XChangeStdPDF.PDFPrinter["Graphics.MonoAndDrawings.Convert.Threshold"] = monoAndDrawingsBWThreshold;
                    }
                }

                // Font options are written on every call, even when the task flag was off, so the
                // defaults override the driver's current font settings.
                XChangeStdPDF.PDFPrinter["Fonts.EmbedAll"] = fontsEmbedAll ? "True" : "False";
                XChangeStdPDF.PDFPrinter["Fonts.Subset"] = fontsSubset ? "True" : "False";
            }
            catch (Exception e)
            {
                // Any failure while writing options is logged and reported as false. Options
                // written before the failure are not undone here.
                _log?.Log("Unable to set X-Change Printing Preferences : " + e.Message, false);
                return false;
            }
            return true;
        }
    }
}
