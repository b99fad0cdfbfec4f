using LanvaRix.CAD.Component;
using LanvaRix.CAD.Utils;
using System;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using LanvaRix.CAD.Model;
using System.ComponentModel;
using System.Threading;
using Image = System.Windows.Controls.Image;
using System.Drawing;

namespace LanvaRix.CAD.Windows
{
    /// <summary>
    /// UserLogin.xaml 的交互逻辑
    /// </summary>
    public partial class UserLogin : System.Windows.Controls.UserControl
    {
        #region fields
        /// <summary>
        /// One worker fetches the request ID and builds the QR image. The other polls for the scan
        /// result once the image is shown.
        /// </summary>
        private BackgroundWorker qrcodeWorker = new BackgroundWorker();
        private BackgroundWorker pollingWorker = new BackgroundWorker();
        /// <summary>
        /// Written by LoadQrCode on a worker thread and read by the polling worker. The QR URL and
        /// the login query share this ID.
        /// </summary>
        private int ReqID;
        private Bitmap QRCodeBitmap;
        public bool ShowQrCode;
        private string LoginResult;
        #endregion

        public UserLogin(bool ShowQrCode = false)
        {
            this.ShowQrCode = ShowQrCode;
            InitializeComponent();
            InitializeBackgroundWorker();
            InitEvent();
            if (ShowQrCode)
            {
                LoginPanel.Visibility = Visibility.Hidden;
                QRCodePanel.Visibility = Visibility.Visible;
                // With ShowQrCode the login button is skipped and the QR code is requested right
                // away.
                qrcodeWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// 创建BackgroundWorker
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            // BackgroundWorker设置
            qrcodeWorker.DoWork += LoadQrCode;
            pollingWorker.DoWork += PollingLoginResult;
            qrcodeWorker.RunWorkerCompleted += LoadQrCodeCompleted;
            pollingWorker.RunWorkerCompleted += PollingCompleted;
        }

        private void InitEvent()
        {
            LoginBtn.Click += ActionLogin;
        }
        
        private void ActionLogin(object sender, RoutedEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Hidden;
            QRCodePanel.Visibility = Visibility.Visible;
            qrcodeWorker.RunWorkerAsync();
        }


        private void LoadQrCode(object sender, DoWorkEventArgs e)
        {
            //生成二维码大概需要几百毫秒，为了不阻塞UI界面，这里做异步处理

            //获取用户登陆ReqId，用于获取Tencent的二维码
            var result = Api.LoginRequest();
            var response = JsonUtil.Parse<NestResponseResult<string>>(result);
            // Data holds the request ID as a string. It is parsed to an int for polling and used
            // unchanged in the QR URL.
            ReqID = Convert.ToInt32(response.Data);

            //引导二维码
            //需要扫描的字符串
            string qrcodeContent = string.Format("{0}/wxauth/authurl.aspx?ID={1}", Config.SaaSServerUrl, response.Data);//指向web server的地址，再由web进行跳转到Tencent扫描页面
            // A regenerated code replaces the one shown before, which is released.
            if (QRCodeBitmap != null) QRCodeBitmap.Dispose();
            QRCodeBitmap = QRCodeUtil.Create(qrcodeContent);
        }

        private void LoadQrCodeCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs on the UI thread, so the Image control can be set here. When the
            // request or the code failed, the error is shown and the login button is offered again.
            if (e.Error != null)
            {
                System.Windows.MessageBox.Show(e.Error.Message);
                LoginPanel.Visibility = Visibility.Visible;
                QRCodePanel.Visibility = Visibility.Hidden;
                return;
            }
            IntPtr ptr = QRCodeBitmap.GetHbitmap();

            //把Bitmap实例转为BitmapSource实例
            BitmapSource bs = Imaging.CreateBitmapSourceFromHBitmap(ptr,
                IntPtr.Zero, System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // The BitmapSource holds its own copy, so the GDI bitmap is released at once.
            DeleteObject(ptr);
            //把BitmapSource实例设置为Image控件的Source源
            QRCodeImg.Source = bs;

            // RunWorkerAsync throws on a busy worker, so a regenerated QR code does not start a
            // second poll.
            if (!pollingWorker.IsBusy)
            {
                pollingWorker.RunWorkerAsync();
            }
        }

        private void PollingLoginResult(object sender, DoWorkEventArgs e)
        {
            ReadUser();
        }

        private void ReadUser()
        {
            try
            {
                // Waits 200 ms per query. An empty result means the code is not scanned yet, and
                // the loop asks again.
                do
                {
                    //继续轮询
                    System.Threading.Thread.Sleep(200);
                    LoginResult = Api.QueryLoginResult(ReqID);
                }
                while (string.IsNullOrEmpty(LoginResult));
                User user = User.ReadUserInfo(LoginResult);
                UserManager.Default.CurrentUser = user;
            }
            catch (Exception ex)
            {
                // On any failure the session is cleared, the error shown, and a new QR code
                // requested through the dispatcher.
                UserManager.Default.Logout();
                System.Windows.MessageBox.Show(ex.Message);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    qrcodeWorker.RunWorkerAsync();
                }));
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private void PollingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The drawings palette opens only when polling produced a logged-in user. It is
            // cleared first so it holds a single drawings tab.
            if (UserManager.Default.CurrentUser.IsLogining)
            {
                UserManager.Default.Save();
                LanvaRixPaletteSet.Default.Clear();
                LanvaRixPaletteSet.Default.Add("图纸", new DrawingsPanel());
                LanvaRixPaletteSet.Default.Show();

            }
        }
    }
}
