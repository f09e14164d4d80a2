using IMAGINiT.ViewAndData;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// A file's thumbnail, or why it could not be had.
    /// </summary>
    internal class ThumbnailResult : ErrorResponse
    {
        public System.Drawing.Image Image { get; set; }
    }
}
