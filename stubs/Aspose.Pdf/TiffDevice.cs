// Stand-in for Aspose.PDF (stubs/Aspose.Pdf): rendering a document into a multi-page TIFF, with
// PDFium (Docnet.Core) for the pages and LibTiff.NET for the file.
using BitMiracle.LibTiff.Classic;
using PdfStubSupport;

namespace Aspose.Pdf.Devices
{
    public sealed class Resolution
    {
        public Resolution(int value)
            : this(value, value)
        {
        }

        public Resolution(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }

    public class TiffSettings
    {
        public bool SkipBlankPages { get; set; }
    }

    public sealed class TiffDevice
    {
        private readonly Resolution _resolution;
        private readonly TiffSettings _settings;

        public TiffDevice(Resolution resolution, TiffSettings settings)
        {
            _resolution = resolution;
            _settings = settings;
        }

        /// <summary>
        /// Writes every page as an RGB page of the TIFF file at the device resolution.
        /// </summary>
        public void Process(Document document, string outputFileName)
        {
            // A document that was not read from a file throws NotSupportedException in this stub;
            // Aspose.PDF's TiffDevice renders a Document wherever it came from.
            var bytes = document.SourcePath != null ? File.ReadAllBytes(document.SourcePath) : throw new NotSupportedException("Only documents read from a file can be rendered.");
            using var tiff = Tiff.Open(outputFileName, "w") ?? throw new IOException("The TIFF file cannot be written: " + outputFileName);
            var pages = PdfiumRenderer.Render(bytes, _resolution.X);
            for (var index = 0; index < pages.Count; index++)
            {
                var (width, height, rgb) = pages[index];
                if (_settings.SkipBlankPages && rgb.All(p => p == 255))
                    continue;

                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                tiff.SetField(TiffTag.XRESOLUTION, (float)_resolution.X);
                tiff.SetField(TiffTag.YRESOLUTION, (float)_resolution.Y);
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                tiff.SetField(TiffTag.PAGENUMBER, index, pages.Count);
                for (var row = 0; row < height; row++)
                    tiff.WriteScanline(rgb, row * width * 3, row, 0);

                tiff.WriteDirectory();
            }
        }
    }
}
