// Stand-in for ThoughtWorks.QRCode (not served): the members the plug-in sets and calls.
// The encoding is handed to QRCoder; the modules are drawn black on white, QRCodeScale pixels each.
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; }
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }

        public QRCodeEncoder()
        {
            QRCodeEncodeMode = ENCODE_MODE.BYTE;
            QRCodeScale = 4;
            QRCodeErrorCorrect = ERROR_CORRECTION.M;
        }

        public Bitmap Encode(string content)
        {
            QRCodeGenerator.ECCLevel level = (QRCodeGenerator.ECCLevel)System.Enum.Parse(typeof(QRCodeGenerator.ECCLevel), QRCodeErrorCorrect.ToString());
            // QRCodeEncodeMode is ignored here, and an unset version lets QRCoder pick the size;
            // the library encodes in the chosen mode and defaults to version 7.
            int version = QRCodeVersion > 0 ? QRCodeVersion : -1;
            QRCodeData data;
            using (QRCodeGenerator generator = new QRCodeGenerator())
            {
                data = generator.CreateQrCode(content, level, true, false, QRCodeGenerator.EciMode.Default, version);
            }
            int scale = QRCodeScale > 0 ? QRCodeScale : 1;
            int modules = data.ModuleMatrix.Count;
            Bitmap bitmap = new Bitmap(modules * scale, modules * scale);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                for (int y = 0; y < modules; y++)
                {
                    for (int x = 0; x < modules; x++)
                    {
                        if (data.ModuleMatrix[y][x]) g.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
                    }
                }
            }
            return bitmap;
        }
    }
}
