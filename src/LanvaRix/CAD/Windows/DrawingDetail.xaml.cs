using LanvaRix.CAD.Model;
using ObroNex.Handler;
using ObroNex.utils;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static LanvaRix.CAD.Model.NestData;

namespace LanvaRix.CAD.Windows
{
    /// <summary>
    /// Interaction logic for DrawingDetail.xaml
    /// </summary>
    public partial class DrawingDetail : Window
    {
        Drawing _drawing;
        Dispatcher dispatcher;

        public DrawingDetail(Drawing dw)
        {
            // Captured on the UI thread so the thumbnail task can marshal the image update back to
            // it.
            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            this._drawing = dw;
            InitializeComponent();
            DataContext = _drawing;
            // Rendering runs on a task, so the window shows before the preview is ready.
            DrawingToPngAsync();
        }


        private void LoadDrawingClick(object sender, RoutedEventArgs e)
        {
            this.Close();
            NestMessage nm;
            var executor = new NestDataOperationExector(_drawing, Operation.Load);
            // If a normal load fails and returns a message, that message's Yes action offers a
            // read-only load instead.
            if (!executor.Execute(out nm) && nm != null)
            {
                nm.YesAction = LoadDrawingReadOnly;
                nm.Show();
            }
        }

        private void LoadDrawingReadOnly()
        {
            if (_drawing != null)
            {
                NestMessage nm;
                var executor = new NestDataOperationExector(_drawing, Operation.LoadReadOnly);
                if (!executor.Execute(out nm) && nm != null)
                    nm.Show();
            }
        }

        public void DrawingToPngAsync()
        {
            Task thumbTask = new Task(() =>
            {
                string thumbPath = DrawingUtil.DrawingToPng(_drawing.LocalFilePath, new DrawingFile(_drawing).ThumbPath);
                // The preview is updated only when rendering actually produced a file.
                if(File.Exists(thumbPath))
                {
                    _drawing.ThumbUrl = thumbPath;
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        thumbImg.Source = GetBitmapImage(_drawing.ThumbUrl);
                    }));
                }
            });
            thumbTask.Start();
        }

        /// <summary>
        /// 加载本地图片
        /// </summary>
        /// <param name="imagePath">图片</param>
        public BitmapImage GetBitmapImage(string imagePath)
        {
            // The bytes are copied into memory and the PNG is then deleted. The image decodes from
            // the copy and never holds the file open.
            using (BinaryReader br = new BinaryReader(File.Open(imagePath, FileMode.Open)))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(imagePath);

                byte[] MyData = br.ReadBytes((int)fi.Length);
                br.Close();

                File.Delete(imagePath);

                var bmpImage = new System.Windows.Media.Imaging.BitmapImage();
                bmpImage.BeginInit();
                bmpImage.StreamSource = new MemoryStream(MyData);
                bmpImage.EndInit();
                return bmpImage.Clone();
            }
        }

    }
}
