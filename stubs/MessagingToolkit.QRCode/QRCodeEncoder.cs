// Stand-in for the MessagingToolkit.QRCode library (not served by NuGet): only the members that
// NorleNix's GeraQRCode uses. The symbol itself is made by the QRCoder package; this class draws it.
using System;
using System.Drawing;
using QRCoder;

namespace MessagingToolkit.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }

        public Color QRCodeBackgroundColor { get; set; }
        public Color QRCodeForegroundColor { get; set; }
        public string CharacterSet { get; set; }
        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; }
        /// <summary>0 lets the size follow the data.</summary>
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }

        /// <summary>
        /// One module is QRCodeScale pixels wide, with no quiet zone: version 1 at scale 6 is 126
        /// pixels.
        /// </summary>
        public Bitmap Encode(string content)
        {
            const int margem = 4; // QRCoder adds a 4-module quiet zone around the symbol
            bool utf8 = string.Equals(CharacterSet, "UTF-8", StringComparison.OrdinalIgnoreCase);
            using (QRCodeGenerator gerador = new QRCodeGenerator())
            using (QRCodeData dados = gerador.CreateQrCode(content, (QRCodeGenerator.ECCLevel)QRCodeErrorCorrect, utf8, false,
                       QRCodeGenerator.EciMode.Default, QRCodeVersion > 0 ? QRCodeVersion : -1))
            {
                int modulos = dados.ModuleMatrix.Count - 2 * margem;
                Bitmap imagem = new Bitmap(modulos * QRCodeScale, modulos * QRCodeScale);
                using (Graphics g = Graphics.FromImage(imagem))
                using (Brush fundo = new SolidBrush(QRCodeBackgroundColor))
                using (Brush frente = new SolidBrush(QRCodeForegroundColor))
                {
                    g.FillRectangle(fundo, 0, 0, imagem.Width, imagem.Height);
                    for (int y = 0; y < modulos; y++)
                        for (int x = 0; x < modulos; x++)
                            if (dados.ModuleMatrix[y + margem][x + margem])
                                g.FillRectangle(frente, x * QRCodeScale, y * QRCodeScale, QRCodeScale, QRCodeScale);
                }
                return imagem;
            }
        }
    }
}
