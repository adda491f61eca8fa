// Stand-in for ABBYY FineReader Engine (stubs/FREngine): a document of page images. PDF pages are
// rendered with PDFium (Docnet.Core) at 300 dpi, TIFF pages are read with LibTiff.NET at their
// stored resolution, text is recognized with RapidOcrNet, and Export writes the page images with
// the recognized text over them into a PDF with PDFsharp.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfStubSupport;
using RapidOcrNet;
using SkiaSharp;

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

        /// <summary>
        /// Only .pdf, .tif and .tiff files are accepted, and prepareImageMode and pageFilter are
        /// ignored; FineReader Engine also opens other image formats and applies the page filter.
        /// </summary>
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
        /// Checks the recognition languages, then reads the lines of text on each page image as
        /// it is now, after any painting.
        /// </summary>
        public void Recognize(PageProcessingParams pageProcessingParams)
        {
            // The language is only checked for presence: every page is read with the same Latin
            // RapidOcr model, whereas FineReader Engine recognizes with the languages that were
            // set.
            if (pageProcessingParams.RecognizerParams.TextLanguage == null)
                throw new InvalidOperationException("No recognition language is set.");

            foreach (var page in Pages)
                page.Recognize();
        }

        /// <summary>
        /// Only Colority, Resolution and PDFFeatures.EnablePDFUACompliance take effect here, and
        /// format is ignored; FineReader Engine also applies the other export settings, such as MRC
        /// and picture compression.
        /// </summary>
        public void Export(string fileName, FileExportFormatEnum format, PDFExportParams exportParams)
        {
            using var document = new PdfDocument();
            var font = new Lazy<PdfDictionary>(() => HelveticaFont(document));
            var pages = Pages.Select(p => p.ExportTo(document, exportParams, font)).ToList();

            var xmp = new XmpPacket();
            if (exportParams.PDFFeatures.EnablePDFUACompliance)
            {
                var catalog = document.Internals.Catalog;
                var markInfo = new PdfDictionary(document);
                markInfo.Elements["/Marked"] = new PdfBoolean(true);
                catalog.Elements["/MarkInfo"] = markInfo;
                var structTreeRoot = new PdfDictionary(document);
                structTreeRoot.Elements["/Type"] = new PdfName("/StructTreeRoot");
                document.Internals.AddObject(structTreeRoot);
                AddParagraphElements(document, structTreeRoot, pages);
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

        private static PdfDictionary HelveticaFont(PdfDocument document)
        {
            var font = new PdfDictionary(document);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica");
            font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            document.Internals.AddObject(font);
            return font;
        }

        /// <summary>
        /// A Document element holding a P element for each line of text, in page order, and the
        /// parent tree that leads from each page's marked content back to them.
        /// </summary>
        private static void AddParagraphElements(PdfDocument document, PdfDictionary structTreeRoot, List<(PdfPage Page, int LineCount)> pages)
        {
            var root = new PdfDictionary(document);
            root.Elements["/Type"] = new PdfName("/StructElem");
            root.Elements["/S"] = new PdfName("/Document");
            root.Elements["/P"] = structTreeRoot.Reference;
            document.Internals.AddObject(root);
            var kids = new PdfArray(document);
            var numbers = new PdfArray(document);
            for (var index = 0; index < pages.Count; index++)
            {
                var (page, lineCount) = pages[index];
                var parents = new PdfArray(document);
                for (var mcid = 0; mcid < lineCount; mcid++)
                {
                    var element = new PdfDictionary(document);
                    element.Elements["/Type"] = new PdfName("/StructElem");
                    element.Elements["/S"] = new PdfName("/P");
                    element.Elements["/P"] = root.Reference;
                    element.Elements["/Pg"] = page.Reference;
                    element.Elements["/K"] = new PdfInteger(mcid);
                    document.Internals.AddObject(element);
                    kids.Elements.Add(element.Reference);
                    parents.Elements.Add(element.Reference);
                }

                page.Elements["/StructParents"] = new PdfInteger(index);
                numbers.Elements.Add(new PdfInteger(index));
                numbers.Elements.Add(parents);
            }

            var parentTree = new PdfDictionary(document);
            parentTree.Elements["/Nums"] = numbers;
            root.Elements["/K"] = kids;
            structTreeRoot.Elements["/K"] = root.Reference;
            structTreeRoot.Elements["/ParentTree"] = parentTree;
            structTreeRoot.Elements["/ParentTreeNextKey"] = new PdfInteger(pages.Count);
        }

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
        private static readonly Lazy<RapidOcr> Recognizer = new(() =>
        {
            var models = RapidOcrModelSet.PPOCRv5Latin;
            var recognizer = new RapidOcr();
            recognizer.InitModels(models with
            {
                DetModelPath = Path.Combine(AppContext.BaseDirectory, models.DetModelPath),
                ClsModelPath = Path.Combine(AppContext.BaseDirectory, models.ClsModelPath),
                RecModelPath = Path.Combine(AppContext.BaseDirectory, models.RecModelPath),
                KeysPath = Path.Combine(AppContext.BaseDirectory, models.KeysPath)
            });
            return recognizer;
        });

        private readonly double _widthPoints;
        private readonly double _heightPoints;
        private List<(string Text, double Left, double Top, double Right, double Bottom)> _lines = new();

        internal FRPage(PageImage image, double widthPoints, double heightPoints)
        {
            ImageDocument = new ImageDocument(image);
            Layout = new Layout(image.Width, image.Height);
            _widthPoints = widthPoints;
            _heightPoints = heightPoints;
        }

        public ImageDocument ImageDocument { get; }

        public Layout Layout { get; }

        /// <summary>
        /// This does nothing in this stub; FineReader Engine uses Flush to take the page out of
        /// memory.
        /// </summary>
        public void Flush(bool saveImageToDisk)
        {
        }

        /// <summary>
        /// Keeps each line of text found on the page image, its box as fractions of the image.
        /// </summary>
        internal void Recognize()
        {
            var image = ImageDocument.BlackWhiteImage;
            var rgba = new byte[image.Width * image.Height * 4];
            for (int i = 0, j = 0; i < image.Rgb.Length; i += 3, j += 4)
            {
                rgba[j] = image.Rgb[i];
                rgba[j + 1] = image.Rgb[i + 1];
                rgba[j + 2] = image.Rgb[i + 2];
                rgba[j + 3] = 255;
            }

            using var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
            Marshal.Copy(rgba, 0, bitmap.GetPixels(), rgba.Length);
            OcrResult result;
            lock (Recognizer)
                result = Recognizer.Value.Detect(bitmap, RapidOcrOptions.Default);

            _lines = result.TextBlocks.Where(p => !string.IsNullOrWhiteSpace(p.Text)).Select(p => (p.Text.Trim(),
                p.BoxPoints.Min(q => q.X) / (double)image.Width, p.BoxPoints.Min(q => q.Y) / (double)image.Height,
                p.BoxPoints.Max(q => q.X) / (double)image.Width, p.BoxPoints.Max(q => q.Y) / (double)image.Height)).ToList();
        }

        /// <summary>
        /// One page at the source page size, its image in the colour mode asked for and at the
        /// asked resolution when that is lower than the image's, and each recognized line over
        /// its place as invisible Helvetica text that fills the line's box. With PDF/UA each line
        /// is marked content with its own MCID, counted from 0 on each page.
        /// </summary>
        internal (PdfPage Page, int LineCount) ExportTo(PdfDocument document, PDFExportParams exportParams, Lazy<PdfDictionary> font)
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
            var tagged = exportParams.PDFFeatures.EnablePDFUACompliance;
            var content = new StringBuilder(FormattableString.Invariant(
                $"{(tagged ? "/Artifact BMC " : string.Empty)}q {_widthPoints:0.###} 0 0 {_heightPoints:0.###} 0 0 cm /Im0 Do Q{(tagged ? " EMC" : string.Empty)}"));
            if (_lines.Count > 0)
            {
                var fonts = new PdfDictionary(document);
                fonts.Elements["/F1"] = font.Value.Reference;
                page.Resources.Elements["/Font"] = fonts;
            }

            for (var mcid = 0; mcid < _lines.Count; mcid++)
            {
                var (text, left, top, right, bottom) = _lines[mcid];
                var codes = Encoding.Latin1.GetBytes(text);
                var size = (bottom - top) * _heightPoints * 1000 / (StandardFonts.HelveticaAscent - StandardFonts.HelveticaDescent);
                var naturalWidth = codes.Sum(StandardFonts.HelveticaWidth) * size / 1000;
                var scale = naturalWidth > 0 ? (right - left) * _widthPoints / naturalWidth * 100 : 100;
                content.Append(FormattableString.Invariant(
                    $"\n{(tagged ? $"/P <</MCID {mcid}>> BDC " : string.Empty)}BT 3 Tr /F1 {size:0.###} Tf {scale:0.###} Tz 1 0 0 1 {left * _widthPoints:0.###} {(1 - bottom) * _heightPoints - StandardFonts.HelveticaDescent / 1000 * size:0.###} Tm {ContentParser.Serialize(codes)} Tj ET{(tagged ? " EMC" : string.Empty)}"));
            }

            ContentParser.WriteContent(page, content.ToString());
            return (page, _lines.Count);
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

        /// <summary>
        /// In this stub this is the page's full-colour RGB image, which Modify paints, Recognize
        /// reads and Export writes; in FineReader Engine BlackWhiteImage is the binarized plane of
        /// the page.
        /// </summary>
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
