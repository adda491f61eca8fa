// Shared by the stand-ins for ABBYY FineReader Engine and Aspose.PDF (stubs/): renders PDF pages
// with PDFium through Docnet.Core. Not part of either product.
using Docnet.Core;
using Docnet.Core.Models;

namespace PdfStubSupport
{
    internal static class PdfiumRenderer
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Each page as 8-bit RGB rows from the top, on white, at the given resolution.
        /// </summary>
        public static List<(int Width, int Height, byte[] Rgb)> Render(byte[] pdf, int dpi)
        {
            var pages = new List<(int, int, byte[])>();
            lock (Sync)
            {
                using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(dpi / 72d));
                for (var index = 0; index < reader.GetPageCount(); index++)
                {
                    using var page = reader.GetPageReader(index);
                    var bgra = page.GetImage();
                    var rgb = new byte[bgra.Length / 4 * 3];
                    for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3)
                    {
                        var alpha = bgra[i + 3];
                        rgb[j] = (byte)((bgra[i + 2] * alpha + 255 * (255 - alpha)) / 255);
                        rgb[j + 1] = (byte)((bgra[i + 1] * alpha + 255 * (255 - alpha)) / 255);
                        rgb[j + 2] = (byte)((bgra[i] * alpha + 255 * (255 - alpha)) / 255);
                    }

                    pages.Add((page.GetPageWidth(), page.GetPageHeight(), rgb));
                }
            }

            return pages;
        }
    }
}
