// Plain stand-in for the renderer that Drawing.ConvertToPNG runs as TortaRen/DxfToPng.exe "<drawing>" "<png>"
// (not the real renderer): it draws nothing from the drawing and writes a blank PNG to its second argument.
using System.Drawing;
using System.Drawing.Imaging;

namespace DxfToPng
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) return 1;
            using (var image = new Bitmap(256, 256))
            {
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                }
                image.Save(args[1], ImageFormat.Png);
            }
            return 0;
        }
    }
}
