using LanvaRix.CAD.Model;
using System.Windows.Controls;

namespace ObroNex.ui.windows
{
    /// <summary>
    /// The progress of one drawing's upload, shown in a notification.
    /// </summary>
    public partial class UploadProgressBar : UserControl
    {
        public UploadProgressBar(Drawing drawing)
        {
            InitializeComponent();
            NameTbk.Text = $"{drawing.Name}{drawing.Extension}";
        }

        /// <summary>
        /// Percent, 0 to 100.
        /// </summary>
        public int Progress
        {
            get { return (int)UploadPb.Value; }
            set { UploadPb.Value = value; }
        }

        public void Success()
        {
            UploadPb.Value = 100;
            StateTbk.Text = "上传成功！";
        }
    }
}
