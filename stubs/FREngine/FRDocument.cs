// Stand-in for ABBYY FineReader Engine (stubs/FREngine): a document of page images. PDF pages are
// rendered with PDFium (Docnet.Core) at 300 dpi, TIFF pages are read with LibTiff.NET at their
// stored resolution, and Export writes the page images into a PDF with PDFsharp.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfStubSupport;

namespace FREngine
{
    public interface IFRPage
    {
        ImageDocument ImageDocument { get; }

        Layout Layout { get; }

        void Flush(bool saveImageToDisk);
    }

    public class FRDocument
    {
        private const int PdfRenderDpi = 300;

        public FRPages Pages { get; } = new FRPages();

        public void AddImageFile(string fileName, PrepareImageMode prepareImageMode, object? pageFilter)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".pdf")
                AddPdf(fileName);
            else if (extension is ".tif" or ".tiff")
                AddTiff(fileName);
            else
                throw new NotSupportedException("Unsupported image file format: " + fileName);
        }

        /// <summary>
        /// Checks the recognition languages. No text is found: this stand-in has no OCR.
        /// </summary>
        public void Recognize(PageProcessingParams pageProcessingParams)
        {
            if (pageProcessingParams.RecognizerParams.TextLanguage == null)
                throw new InvalidOperationException("No recognition language is set.");
        }

        public void Export(string fileName, FileExportFormatEnum format, PDFExportParams exportParams)
        {
            using var document = new PdfDocument();
            foreach (var page in Pages)
                page.ExportTo(document, exportParams);

            var xmp = new XmpPacket();
            if (exportParams.PDFFeatures.EnablePDFUACompliance)
            {
                var catalog = document.Internals.Catalog;
                var markInfo = new PdfDictionary(document);
                markInfo.Elements["/Marked"] = new PdfBoolean(true);
                catalog.Elements["/MarkInfo"] = markInfo;
                var structTreeRoot = new PdfDictionary(document);
                structTreeRoot.Elements["/Type"] = new PdfName("/StructTreeRoot");
                structTreeRoot.Elements["/K"] = new PdfArray(document);
                document.Internals.AddObject(structTreeRoot);
                catalog.Elements["/StructTreeRoot"] = structTreeRoot.Reference;
                var viewerPreferences = new PdfDictionary(document);
                viewerPreferences.Elements["/DisplayDocTitle"] = new PdfBoolean(true);
                catalog.Elements["/ViewerPreferences"] = viewerPreferences;
                xmp.RegisterNamespace("pdfuaid", "http://www.aiim.org/pdfua/ns/id/");
                xmp.Set("pdfuaid:part", "1");
            }

            xmp.Set("dc:format", "application/pdf");
            PdfSaver.Save(document, fileName, xmp);
        }

        public void Close() => Pages.Clear();

        private void AddPdf(string fileName)
        {
            var bytes = File.ReadAllBytes(fileName);
            if (Regex.IsMatch(Encoding.Latin1.GetString(bytes), @"/Encrypt\s*(\d+\s+\d+\s+R|<<)"))
                throw new InvalidOperationException("The PDF file is encrypted and cannot be opened: " + fileName);

            using var source = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            var rendered = PdfiumRenderer.Render(bytes, PdfRenderDpi);
            for (var index = 0; index < rendered.Count; index++)
            {
                var sourcePage = source.Pages[index];
                var rotated = Math.Abs(sourcePage.Rotate) % 180 == 90;
                var width = rotated ? sourcePage.MediaBox.Height : sourcePage.MediaBox.Width;
                var height = rotated ? sourcePage.MediaBox.Width : sourcePage.MediaBox.Height;
                var (pixelWidth, pixelHeight, rgb) = rendered[index];
                Pages.Add(new FRPage(new PageImage(pixelWidth, pixelHeight, rgb, PdfRenderDpi, PdfRenderDpi), width, height));
            }
        }

        private void AddTiff(string fileName)
        {
            using var tiff = Tiff.Open(fileName, "r") ?? throw new InvalidOperationException("The TIFF file cannot be opened: " + fileName);
            do
            {
                var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                var xResolution = (int)Math.Round(tiff.GetField(TiffTag.XRESOLUTION)?[0].ToFloat() ?? 72f);
                var yResolution = (int)Math.Round(tiff.GetField(TiffTag.YRESOLUTION)?[0].ToFloat() ?? xResolution);
                var raster = new int[width * height];
                if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                    throw new InvalidOperationException("The TIFF page cannot be read: " + fileName);

                var rgb = new byte[width * height * 3];
                for (var i = 0; i < raster.Length; i++)
                {
                    rgb[i * 3] = (byte)Tiff.GetR(raster[i]);
                    rgb[i * 3 + 1] = (byte)Tiff.GetG(raster[i]);
                    rgb[i * 3 + 2] = (byte)Tiff.GetB(raster[i]);
                }

                var image = new PageImage(width, height, rgb, Math.Max(1, xResolution), Math.Max(1, yResolution));
                Pages.Add(new FRPage(image, width * 72d / image.XResolution, height * 72d / image.YResolution));
            }
            while (tiff.ReadDirectory());
        }
    }
    public class FRPages : List<FRPage>
    {
        public new IFRPage this[int index] => base[index];
    }

    public class FRPage : IFRPage
    {
        private readonly double _widthPoints;
        private readonly double _heightPoints;

        internal FRPage(PageImage image, double widthPoints, double heightPoints)
        {
            ImageDocument = new ImageDocument(image);
            Layout = new Layout(image.Width, image.Height);
            _widthPoints = widthPoints;
            _heightPoints = heightPoints;
        }

        public ImageDocument ImageDocument { get; }

        public Layout Layout { get; }

        public void Flush(bool saveImageToDisk)
        {
        }

        /// <summary>
        /// One page at the source page size, its image in the colour mode asked for and at the
        /// asked resolution when that is lower than the image's.
        /// </summary>
        internal void ExportTo(PdfDocument document, PDFExportParams exportParams)
        {
            var image = ImageDocument.BlackWhiteImage;
            var resolution = Math.Min(image.XResolution, image.YResolution);
            if (exportParams.Resolution > 0 && exportParams.Resolution < resolution)
                image = image.Scale(exportParams.Resolution / (double)resolution);

            var (data, colorSpace, bitsPerComponent) = exportParams.Colority switch
            {
                PictureColorityModeEnum.PCM_GrayScale => (image.ToGray(), "/DeviceGray", 8),
                PictureColorityModeEnum.PCM_BlackAndWhite or PictureColorityModeEnum.PCM_BlackWhite => (image.ToBlackAndWhite(), "/DeviceGray", 1),
                _ => (image.Rgb, "/DeviceRGB", 8)
            };

            var xObject = new PdfDictionary(document);
            xObject.Elements["/Type"] = new PdfName("/XObject");
            xObject.Elements["/Subtype"] = new PdfName("/Image");
            xObject.Elements["/Width"] = new PdfInteger(image.Width);
            xObject.Elements["/Height"] = new PdfInteger(image.Height);
            xObject.Elements["/ColorSpace"] = new PdfName(colorSpace);
            xObject.Elements["/BitsPerComponent"] = new PdfInteger(bitsPerComponent);
            xObject.Elements["/Filter"] = new PdfName("/FlateDecode");
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
                    zlib.Write(data);
                xObject.CreateStream(compressed.ToArray());
            }

            document.Internals.AddObject(xObject);
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(_widthPoints);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(_heightPoints);
            var xObjects = new PdfDictionary(document);
            xObjects.Elements["/Im0"] = xObject.Reference;
            page.Resources.Elements["/XObject"] = xObjects;
            var artifact = exportParams.PDFFeatures.EnablePDFUACompliance;
            ContentParser.WriteContent(page, FormattableString.Invariant(
                $"{(artifact ? "/Artifact BMC " : string.Empty)}q {_widthPoints:0.###} 0 0 {_heightPoints:0.###} 0 0 cm /Im0 Do Q{(artifact ? " EMC" : string.Empty)}"));
        }
    }

    public class Layout
    {
        internal Layout(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    public class ImageDocument
    {
        internal ImageDocument(PageImage image) => BlackWhiteImage = image;

        public PageImage BlackWhiteImage { get; }

        public void Modify(ImageModification modification)
        {
            foreach (var (region, color) in modification.PaintRegions)
            {
                foreach (var rect in region.Rects)
                    BlackWhiteImage.Fill(rect.Left, rect.Top, rect.Right, rect.Bottom, color);
            }
        }
    }

    /// <summary>
    /// A page image as 8-bit RGB rows from the top.
    /// </summary>
    public class PageImage
    {
        internal PageImage(int width, int height, byte[] rgb, int xResolution, int yResolution)
        {
            Width = width;
            Height = height;
            Rgb = rgb;
            XResolution = xResolution;
            YResolution = yResolution;
        }

        public int Width { get; }

        public int Height { get; }

        public int XResolution { get; }

        public int YResolution { get; }

        internal byte[] Rgb { get; }

        internal void Fill(int left, int top, int right, int bottom, int color)
        {
            left = Math.Clamp(left, 0, Width);
            right = Math.Clamp(right, 0, Width);
            top = Math.Clamp(top, 0, Height);
            bottom = Math.Clamp(bottom, 0, Height);
            for (var y = top; y < bottom; y++)
            {
                for (var x = left; x < right; x++)
                {
                    var offset = (y * Width + x) * 3;
                    Rgb[offset] = (byte)color;
                    Rgb[offset + 1] = (byte)(color >> 8);
                    Rgb[offset + 2] = (byte)(color >> 16);
                }
            }
        }

        internal PageImage Scale(double factor)
        {
            var width = Math.Max(1, (int)Math.Round(Width * factor));
            var height = Math.Max(1, (int)Math.Round(Height * factor));
            var rgb = new byte[width * height * 3];
            for (var y = 0; y < height; y++)
            {
                var sourceTop = y * Height / height;
                var sourceBottom = Math.Max(sourceTop + 1, (y + 1) * Height / height);
                for (var x = 0; x < width; x++)
                {
                    var sourceLeft = x * Width / width;
                    var sourceRight = Math.Max(sourceLeft + 1, (x + 1) * Width / width);
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var sum = 0;
                        for (var sy = sourceTop; sy < sourceBottom; sy++)
                            for (var sx = sourceLeft; sx < sourceRight; sx++)
                                sum += Rgb[(sy * Width + sx) * 3 + channel];
                        rgb[(y * width + x) * 3 + channel] = (byte)(sum / ((sourceBottom - sourceTop) * (sourceRight - sourceLeft)));
                    }
                }
            }

            return new PageImage(width, height, rgb, (int)Math.Round(XResolution * factor), (int)Math.Round(YResolution * factor));
        }

        internal byte[] ToGray()
        {
            var gray = new byte[Width * Height];
            for (var i = 0; i < gray.Length; i++)
                gray[i] = (byte)((Rgb[i * 3] * 299 + Rgb[i * 3 + 1] * 587 + Rgb[i * 3 + 2] * 114) / 1000);
            return gray;
        }

        internal byte[] ToBlackAndWhite()
        {
            var gray = ToGray();
            var stride = (Width + 7) / 8;
            var bits = new byte[stride * Height];
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    if (gray[y * Width + x] >= 128)
                        bits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }

            return bits;
        }
    }
}
