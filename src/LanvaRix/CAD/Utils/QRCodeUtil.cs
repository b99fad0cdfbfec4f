using System.Drawing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ThoughtWorks.QRCode.Codec;

namespace LanvaRix.CAD.Utils
{
    class QRCodeUtil
    {
        /// <summary>
        /// 创建二维码
        /// </summary>
        /// <param name="CodeStr"></param>
        /// <returns></returns>
        public static Bitmap Create(string CodeStr)
        {
            QRCodeEncoder QREncoder = new QRCodeEncoder();
            QREncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            QREncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            // Version 0 lets the encoder choose the smallest version that fits the text at error
            // correction level M.
            QREncoder.QRCodeVersion = 0;
            // Each module is drawn 4 pixels wide.
            QREncoder.QRCodeScale = 4;
            return QREncoder.Encode(CodeStr, Encoding.Default);
        }
    }
}
