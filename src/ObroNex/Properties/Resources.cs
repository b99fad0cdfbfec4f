using System.Drawing;

namespace ObroNex.Properties
{
    /// <summary>
    /// The plug-in's images. The logo is a blank placeholder image.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap logo
        {
            get { return new Bitmap(32, 32); }
        }
    }
}
