using LanvaRix.CAD.Model;

namespace ObroNex.utils
{
    public class DrawingUtil
    {
        /// <summary>
        /// Renders the drawing file to a PNG at thumbPath through the converter that Drawing.ConvertToPNG runs;
        /// null when the converter could not run.
        /// </summary>
        public static string DrawingToPng(string drawingPath, string thumbPath)
        {
            var drawing = new Drawing(0, -1, "");
            drawing.LocalFilePath = drawingPath;
            return drawing.ConvertToPNG(thumbPath);
        }
    }
}
