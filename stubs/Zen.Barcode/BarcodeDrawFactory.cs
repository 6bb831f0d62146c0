// Stand-in for the missing Zen.Barcode library: only the members this back end calls.
// The QR matrix comes from the QRCoder package; the image is drawn with System.Drawing.
using System.Drawing;
using QRCoder;

namespace Zen.Barcode
{
    public class BarcodeMetricsQr
    {
        /// <summary>Pixels per module.</summary>
        public int Scale { get; set; } = 1;
    }

    public class CodeQrBarcodeDraw
    {
        /// <summary>The QR code of the text (with its quiet zone), black modules on white.</summary>
        public Image Draw(string text, BarcodeMetricsQr metrics)
        {
            int scale = metrics?.Scale > 0 ? metrics.Scale : 1;
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
            int size = data.ModuleMatrix.Count;
            var image = new Bitmap(size * scale, size * scale);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        if (data.ModuleMatrix[y][x]) g.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
            }
            return image;
        }
    }

    public static class BarcodeDrawFactory
    {
        public static CodeQrBarcodeDraw CodeQr { get; } = new CodeQrBarcodeDraw();
    }
}
