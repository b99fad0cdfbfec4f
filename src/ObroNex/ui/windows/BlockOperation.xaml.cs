using LanvaRix.CAD.Model;
using LanvaRix.CAD.Windows;
using ObroNex.Handler;
using ObroNex.Model;
using System;
using System.Windows;

namespace ObroNex.ui.windows
{
    /// <summary>
    /// Names the drawing made of the selected objects and uploads it to the order.
    /// </summary>
    public partial class BlockOperation : Window
    {
        private readonly NestData _job;

        public BlockOperation(NestData job)
        {
            _job = job;
            InitializeComponent();
            NameTbx.Text = job.Name;
        }

        private void OnUploadClick(object sender, RoutedEventArgs e)
        {
            var name = NameTbx.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                NortevanNotification.ShowWarning("不能输入空值！");
                return;
            }
            Close();

            // Like a drawing added in the panel: a temp guid until uploaded, kept under the order's folder path.
            var drawing = new Drawing(0, _job.ID, name, 3);
            drawing.TempGuid = Guid.NewGuid().ToString("N");
            drawing.ParentFullPath = DrawingsPanel.nestViewModelTree.FullPathOfNode(_job.ID);
            NestMessage message;
            if (!new NestDataOperationExector(drawing, NestData.Operation.BlockUpload).Execute(out message) && message != null)
                message.Show();
        }
    }
}
