/*
 * Encodes a string as a QR code and puts the image into NorleNix.PictureQrcode; if encoding
 * throws, the error is logged and the image is cleared.
 */
using System;
using MessagingToolkit.QRCode.Codec;
using System.Drawing;

namespace NorleNix
{
    public class GeraQRCode
    {
        public static void QrcodeImage(string dadoqrcode)
        {
            try
            {
                QRCodeEncoder encoder = new QRCodeEncoder();
                encoder.QRCodeBackgroundColor = Color.White;
                encoder.QRCodeForegroundColor = Color.Black;
                encoder.CharacterSet = "UTF-8";
                // Byte mode with UTF-8 encodes any text, accented characters included, as raw
                // bytes.
                encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
                // Each QR module is drawn as a 6-pixel square.
                encoder.QRCodeScale = 6;
                encoder.QRCodeVersion = 0;
                // Level Q lets a reader recover roughly a quarter of damaged codewords.
                encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.Q;
                NorleNix.PictureQrcode.Image = encoder.Encode(dadoqrcode);
            }
            catch (Exception e)
            {
                // Line breaks are stripped so each failure is one log line; the previous picture
                // is taken away.
                ClasseLog.RegistraLogTEF.Log("ERRO AO GERAR QRCODE " + e.Message.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""), "NorleNix");
                NorleNix.PictureQrcode.Image = null;
            }
        }
    }
}
